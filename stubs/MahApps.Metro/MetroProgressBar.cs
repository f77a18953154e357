// Stand-in for MahApps.Metro, which is not served: only the MetroProgressBar that MainWindow.xaml
// uses, a plain ProgressBar, under the library's XML namespace.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroProgressBar : ProgressBar
    {
    }
}
