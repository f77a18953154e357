/*
 * Page code-behind that only loads its XAML layout, with no logic of its own.
 */
using System.Windows.Controls;

namespace ScreenCopy
{
    /// <summary>
    /// PageWifiNg.xaml 的交互逻辑
    /// </summary>
    public partial class PageWifiNg : Page
    {
        public PageWifiNg()
        {
            InitializeComponent();
        }
    }
}
