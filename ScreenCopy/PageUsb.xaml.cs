/*
 * Shows USB casting status: DispConnectMessage switches the caption and image between the
 * connected and not-connected states, and the link opens the intro page through the shell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ScreenCopy
{
    /// <summary>
    /// PageUsb.xaml 的交互逻辑
    /// </summary>
    public partial class PageUsb : Page
    {
        public PageUsb()
        {
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            // A URL given as FileName is opened by its shell association, which Process uses by
            // default on .NET Framework.
            process.StartInfo.FileName = "http://screencopy.obvatix.com/intro";
            process.Start();
        }

        /// <summary>
        /// Usb 连接中
        /// </summary>
        public void DispConnectMessage(string _strFlag)
        {
            // Lower-casing lets "True" from bool.ToString() match; any other value leaves the
            // display as it was.
            switch (_strFlag.ToLower())
            {
                case "true":
                    UsbConnectDispingText.Text = "连接投屏中...";
                    // The relative URI is resolved against the application's own resources.
                    UsbImg.Source = new BitmapImage(new Uri(@"/Images/img_usb 01-g.png", UriKind.Relative));
                    break;
                case "false":
                    UsbConnectDispingText.Text = "未连接任何设备！";
                    UsbImg.Source = new BitmapImage(new Uri(@"/Images/img_usb 01.png", UriKind.Relative));
                    break;
            }
        }
    }
}
