/*
 * Shows why a USB connection failed. DispNgMessage sets the image, headline, colour and help text
 * for one of three failure codes. Only in the "ConnectNg" state is the help text enabled and
 * underlined, so clicking it opens a tips popup and sets the shared WatchingUsbNgDetail flag. The
 * popup's close button hides it and clears the flag again. The four link and button handlers all
 * open the same intro page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenCopy
{
    /// <summary>
    /// PageUsbNg.xaml 的交互逻辑
    /// </summary>
    public partial class PageUsbNg : Page
    {
        public PageUsbNg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF raises no mouse events on disabled elements, so this fires only after
        /// DispNgMessage("ConnectNg") has enabled the text.
        /// </summary>
        private void DeviceNoIdentifiedText_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PopupNoConnectTips.IsOpen = true;
            // The flag is written on a thread-pool task, not the UI thread, so it may change after
            // the popup is already shown.
            Task.Factory.StartNew(() =>
            {
                AppContainers.GlobalUse.s_scProp.WatchingUsbNgDetail = true;
            });
        }


        /// <summary>
        /// Usb 连接失败
        /// </summary>
        public void DispNgMessage(string _strFlag)
        {
            // The match is exact and case-sensitive, unlike PageUsb; an unknown code leaves the
            // page unchanged.
            switch (_strFlag)
            {
                case "ConnectNg":
                    UsbNgImg.Source = new BitmapImage(new Uri(@"/Images/img_usb 02.png", UriKind.Relative));

                    UsbConnectNgText.Text = "投屏连接失败";
                    // Green headline here; both other states use red (255, 30, 30).
                    UsbConnectNgText.Foreground = new SolidColorBrush(Color.FromRgb(0, 236, 0));

                    UseBsPhoneText.Text = "我已连接，但设备未被识别";
                    UseBsPhoneText.TextDecorations = TextDecorations.Underline;
                    UseBsPhoneText.IsEnabled = true;
                    break;
                case "DeviceNoIdentified":
                    UsbNgImg.Source = new BitmapImage(new Uri(@"/Images/img_usb 03.png", UriKind.Relative));

                    UsbConnectNgText.Text = "设备不匹配";
                    UsbConnectNgText.Foreground = new SolidColorBrush(Color.FromRgb(255, 30, 30));

                    UseBsPhoneText.Text = "请使用海豚游戏手机";
                    // Setting null removes the underline that an earlier "ConnectNg" call may have
                    // set.
                    UseBsPhoneText.TextDecorations = null;
                    UseBsPhoneText.IsEnabled = false;
                    break;
                case "UsbDbgClosed":
                    UsbNgImg.Source = new BitmapImage(new Uri(@"/Images/img_usb 04.png", UriKind.Relative));

                    UsbConnectNgText.Text = "未检测到设备！";
                    UsbConnectNgText.Foreground = new SolidColorBrush(Color.FromRgb(255, 30, 30));

                    UseBsPhoneText.Text = "请打开手机USB调试功能";
                    UseBsPhoneText.TextDecorations = null;
                    UseBsPhoneText.IsEnabled = false;
                    break;
            }
        }


        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            PopupNoConnectTips.IsOpen = false;

            // Mirrors the open handler: clears the shared flag on a background task after the
            // popup is hidden.
            Task.Factory.StartNew(() =>
            {
                AppContainers.GlobalUse.s_scProp.WatchingUsbNgDetail = false;
            });
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "http://screencopy.obvatix.com/intro";
            process.Start();
        }

        /// <summary>
        /// Opens the same intro page as Hyperlink_Click; the two handlers below do the same.
        /// </summary>
        private void Btn_ChngUsb_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "http://screencopy.obvatix.com/intro";
            process.Start();
        }

        private void Btn_PcTooLow_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "http://screencopy.obvatix.com/intro";
            process.Start();
        }

        private void Btn_AppTooLow_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "http://screencopy.obvatix.com/intro";
            process.Start();
        }
    }
}
