/*
 * Runs the main window of a screen-mirroring front end: it sizes itself to the work area, lets the
 * user pick a USB or Wi-Fi mode, and swaps pages into two content hosts (Change_Page for setup and
 * error pages, Disp_Page for the shared display page). Two dispatcher timers do the polling: the
 * USB timer asks AdbDeviceFind for a device every second, and the Wi-Fi timer checks the local IP
 * every five seconds. Each mode button stops the other mode's timer. In Wi-Fi mode a loopback TCP
 * listener accepts the mirroring side; received text switches the UI between connected and
 * disconnected layouts, and SendMsg writes quality, mute and quit commands back on the same
 * socket. Shared flags live in GlobalUse.s_scProp, which is also the DataContext. A separate path
 * checks for a newer tool version, downloads it with WebClient and hands the file to
 * LiveUpdate.exe.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScLog;
using AppContainers;
using System.ComponentModel;
using MahApps.Metro.Controls;
using System.Collections.Generic;

namespace ScreenCopy
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Version of the running assembly; it is logged at start-up and passed to
        /// LiveUpdate.QueryToolVer.
        /// </summary>
        private String m_ToolVer = Application.ResourceAssembly.GetName().Version.ToString();
        /// <summary>
        /// Set only by the close button. ReceiveCallBack reads it to decide whether an "exit"
        /// message finishes shutdown or triggers a page reload.
        /// </summary>
        private bool m_bCloseEvent = false;
        /// <summary>
        /// The close handler resets this before sending "x" and then waits up to 4 seconds on it.
        /// ReceiveCallBack sets it when "exit" arrives during shutdown.
        /// </summary>
        private ManualResetEvent m_AppExitDone = new ManualResetEvent(false);

        private WirelessCtrl m_WifiCtrl = new WirelessCtrl();
        /// <summary>
        /// Address produced by GenerateWifiPara. The Wi-Fi timer compares each new reading against
        /// it, and clears it when the network is lost, so the next good reading counts as a change.
        /// </summary>
        private string m_strIp = "";
        /// <summary>
        /// After GenerateWifiPara this is expected to hold three ports. Index 2 is the local
        /// listening port, and all three go to the display page and PageWifi.
        /// </summary>
        private List<int> m_listPort = new List<int>();
        private int m_MaxSize = 2500;
        private int m_BitRate = 25000000;

        /// <summary>
        /// Handlers and intervals are attached in MainWindow_Loaded: 1 s for USB search, 5 s for
        /// Wi-Fi search, and 2 s for the one-shot switch animation.
        /// </summary>
        private DispatcherTimer m_TimerUsbSearch = new DispatcherTimer();
        private DispatcherTimer m_TimerWifiSearch = new DispatcherTimer();
        private DispatcherTimer m_TimerSwitchGif = new DispatcherTimer();

        /// <summary>
        /// Holds the display-menu column width while that column is collapsed to zero, so
        /// Btn_DispMenu_Click can restore it.
        /// </summary>
        private GridLength m_WidthCache = new GridLength();
        private GridLength m_HeightCache = new GridLength();
        /// <summary>
        /// The display page is created once and reused by both modes. m_pageW is rebuilt on every
        /// LoadWifiPage; the other pages are created lazily and kept.
        /// </summary>
        private PageDisp m_pageD = null;
        private PageWifi m_pageW = null;
        private PageWifiNg m_pageWN = null;
        private PageUsb m_pageU = null;
        private PageUsbNg m_pageUN = null;

        /// <summary>
        /// Both sockets are set to null whenever they are closed here; the async callbacks test for
        /// null to notice that their socket has gone away.
        /// </summary>
        private Socket m_SocketServer = null;
        private Socket m_SocketClient = null;
        private object LockObject = new object();
        /// <summary>
        /// A single receive buffer is reused for every BeginReceive. Each callback decodes only the
        /// bytes returned by that read, at most 1024.
        /// </summary>
        private byte[] m_rBuf = new byte[1024];

        /// <summary>
        /// Kept while a download runs so BtnCancelDownload_Click can cancel it.
        /// </summary>
        private WebClient m_WebClient = null;
        private string m_urlUpdateDownload = "";

        /// <summary>
        /// Computed by resetWindowWidthHeight and then applied as the window size.
        /// </summary>
        private double targetWidth;
        private double targetHeight;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            // Bindings in the window resolve against the shared properties object, so flags such
            // as DisplaySuc, CheckAdbNg and FindUpdateSuc can drive what is shown.
            DataContext = GlobalUse.s_scProp;
            // Reads the title bar row height, so it must run after InitializeComponent.
            resetWindowWidthHeight();

            LogHelper.dbg("\r\n\r\n\r\n");
            LogHelper.dbg("************************************************************************************************");
            LogHelper.dbg("Tool Ver: " + m_ToolVer);
            LogHelper.dbg("OS Ver: " + OSystem.GetVer());
            LogHelper.dbg("************************************************************************************************");
            
        }

        /// <summary>
        /// Starts from 1760 by 990 plus the title bar row and shrinks in 16:9 steps of 32 by 18
        /// until both sides are strictly inside the work area. Example with a 1366x728 work area
        /// and a 40-pixel title row: the start is 1760x1030; width fits after 13 steps (1344),
        /// height after 17 steps (1216x724).
        /// </summary>
        private void resetWindowWidthHeight()
        {
            double dScreenWidth = SystemParameters.WorkArea.Width;
            double dScreenHeight = SystemParameters.WorkArea.Height;

            // Caps the number of shrink steps: i runs from iMag down to 2, so there are at most
            // iMag-1 shrinks. If the size still does not fit after that, the last size is kept. In
            // the example, iMag = min(728/9, 1366/16) = min(80, 85) = 80.
            int iMag = Math.Min((int)(dScreenHeight / 9), (int)(dScreenWidth / 16));

            targetWidth = 1760;
            targetHeight = 990 + grdTitleBar.RowDefinitions[0].Height.Value;

            for(int i = iMag; i > 1; i --)
            {
                if (targetWidth < dScreenWidth && targetHeight < dScreenHeight)
                    break;

                targetWidth -= 32;
                targetHeight -= 18;
            }

            Height = targetHeight;
            Width = targetWidth;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Must exist before Btn_PageWifi is checked below, because Btn_PageWifi_Checked calls
            // m_pageD.WifiMode.
            if (m_pageD == null)
            {
                LogHelper.dbg("new pageDisp");
                m_pageD = new PageDisp(false, "25M");
            }
            // The timers are only configured here; the mode buttons' Checked handlers start and
            // stop them.
            m_TimerUsbSearch.Tick += new EventHandler(dispatcherTimer_TickUsbSearch);
            m_TimerUsbSearch.Interval = new TimeSpan(0, 0, 0, 0, 1000);

            m_TimerWifiSearch.Tick += new EventHandler(dispatcherTimer_TickWifiSearch);
            m_TimerWifiSearch.Interval = new TimeSpan(0, 0, 5);

            m_TimerSwitchGif.Tick += new EventHandler(dispatcherTimer_TickSwitchGifDone);
            m_TimerSwitchGif.Interval = new TimeSpan(0, 0, 2);

            ckbSound.IsChecked = true;
            // Setting IsChecked in code does not raise Click, so Click is raised by hand to run
            // ckbSound_Click and apply the unmuted state.
            ckbSound.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Checking the Wi-Fi button runs Btn_PageWifi_Checked, which makes Wi-Fi the start-up
            // mode.
            Btn_PageWifi.IsChecked = true;
            // The update check runs only when the adb environment is usable; otherwise CheckAdbNg
            // is raised for the UI.
            if (CheckAdbEnviroment())
            {
                LiveUpdateCheck();
            }
            else
            {
                GlobalUse.s_scProp.CheckAdbNg = true;
            }
        }

        private bool CheckAdbEnviroment()
        {
            return PublicTools.IsAdbEnviromentOk();
        }

        /// <summary>
        /// async void, so it runs after Loaded returns and its result is used only through side
        /// effects. Code 0 means an update is offered. Code 6405 with "call failed" in the message
        /// is logged as no internet. Any other code is ignored.
        /// </summary>
        private async void LiveUpdateCheck()
        {
            var bsRev = await LiveUpdate.QueryToolVer(m_ToolVer, 1);
            switch (bsRev.Code)
            {
                case 0:
                    GlobalUse.s_scProp.FindUpdateSuc = true;
                    // Stored for BtnUpdateNow_Click and for the completion handler, which derives
                    // the downloaded file name from it.
                    m_urlUpdateDownload = bsRev.Data.FileUrl;
                    TbUpdateDetail.Text = bsRev.Data.Description.Trim();
                    break;

                case 6405:
                    if (bsRev.Message.ToLower().Contains("call failed"))
                    {
                        LogHelper.dbg("Internet connect fail!");
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Runs every second while USB mode is active. Each failure result re-renders its error
        /// page on every tick until a phone appears. Unlisted results change nothing and polling
        /// continues.
        /// </summary>
        private void dispatcherTimer_TickUsbSearch(object sender, EventArgs e)
        {
            LogHelper.dbg("Search OBVATIX SmartPhone begin ......");
            AdbDeviceFind.FindResult enRes = AdbDeviceFind.EnumUsbDevice();
            LogHelper.dbg("EnumUsbDevice: " + enRes);
            switch (enRes)
            {
                case AdbDeviceFind.FindResult.USB_DBG_CLOSED:
                case AdbDeviceFind.FindResult.MISS_ADBDRIVER:
                case AdbDeviceFind.FindResult.FAKE_BS:
                case AdbDeviceFind.FindResult.NO_DEVICE:
                    LoadUsbPageTotal(enRes);
                    break;
                case AdbDeviceFind.FindResult.BS_PHONE:
                    // Polling stops before the display page loads, so later ticks cannot swap
                    // error pages back in.
                    m_TimerUsbSearch.Stop();
                    LoadDispPage("");
                    break;
                default:
                    break;
            }
            LogHelper.dbg("Search OBVATIX SmartPhone end");
        }

        private void dispatcherTimer_TickWifiSearch(object sender, EventArgs e)
        {
            LogHelper.dbg("Wifi Ip Address Update begin ......");
            string sNewIp = "";
            // On failure, the window drops to the disconnected layout and the Wi-Fi error page.
            if (false == WirelessCtrl.GetIpAddress(ref sNewIp))
            {
                LogHelper.err("Get Ip Address fail, Network disconnected!");
                m_strIp = "";

                Dispatcher.Invoke(new Action(DisconnectScreenCopyUpdate));
                Dispatcher.BeginInvoke(new Action(LoadWifiNgPage), null);
            }
            else
            {
                // Reloads only when the address changed and no mirroring session is live, so an IP
                // change never tears down an active session. Because m_strIp was cleared on loss,
                // the first good reading after a loss always triggers a reload.
                if (sNewIp != m_strIp && !GlobalUse.s_scProp.DisplaySuc)
                {
                    LogHelper.dbg("Init wifi para!");
                    Dispatcher.BeginInvoke(new Action(PageReload), null);
                }
            }
            LogHelper.dbg("Wifi Ip Address Update end");
        }

        /// <summary>
        /// Started after a quality or mute command is sent. It clears SwitchGif 2 s later and stops
        /// itself, so it fires once per start.
        /// </summary>
        private void dispatcherTimer_TickSwitchGifDone(object sender, EventArgs e)
        {
            LogHelper.dbg("2s timeout, Switch Gif off");
            GlobalUse.s_scProp.SwitchGif = false;
            m_TimerSwitchGif.Stop();
        }

        /// <summary>
        /// Runs on the UI thread, posted from ReceiveCallBack. It swaps in the display host and
        /// disables both mode buttons so the mode cannot change mid-session.
        /// </summary>
        private void ConnectScreenCopyUpdate()
        {
            LogHelper.dbg("Screen Copy connect！");
            Task.Factory.StartNew(() => { GlobalUse.s_scProp.DisplaySuc = true; });
            Change_Page.Visibility = Visibility.Hidden;
            Disp_Page.Visibility = Visibility.Visible;
            Btn_PageUsb.IsEnabled = false;
            Btn_PageWifi.IsEnabled = false;
            BtnDispSize.Visibility = Visibility.Visible;
            ckbSound.Visibility = Visibility.Hidden;
            Btn_DispMenu.IsChecked = true;
            // Raising Click runs Btn_DispMenu_Click, which toggles the menu column width.
            Btn_DispMenu.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// Reverses ConnectScreenCopyUpdate: it shows the setup host again and re-enables the mode
        /// buttons.
        /// </summary>
        private void DisconnectScreenCopyUpdate()
        {
            LogHelper.dbg("Screen Copy disconnect!");
            Task.Factory.StartNew((() => { GlobalUse.s_scProp.DisplaySuc = false; }));
            Change_Page.Visibility = Visibility.Visible;
            Disp_Page.Visibility = Visibility.Hidden;
            Btn_PageUsb.IsEnabled = true;
            Btn_PageWifi.IsEnabled = true;
            BtnDispSize.Visibility = Visibility.Visible;
            ckbSound.Visibility = Visibility.Hidden;
            Btn_DispMenu.IsChecked = false;
            Btn_DispMenu.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// The two mode buttons act as a pair: checking one unchecks the other. The USB page shows
        /// with flag "true" until the first search tick, one second later.
        /// </summary>
        private void Btn_PageUsb_Checked(object sender, RoutedEventArgs e)
        {
            Btn_PageWifi.IsChecked = false;
            m_pageD.WifiMode(false);

            m_TimerWifiSearch.Stop();
            LoadUsbPage("true");
            m_TimerUsbSearch.Start();
        }

        /// <summary>
        /// Wi-Fi setup runs immediately; the 5 s IP timer only watches for later changes.
        /// </summary>
        private void Btn_PageWifi_Checked(object sender, RoutedEventArgs e)
        {
            Btn_PageUsb.IsChecked = false;
            m_pageD.WifiMode(true);

            m_TimerUsbSearch.Stop();
            InitWifiPage();
            m_TimerWifiSearch.Start();
        }

        private void InitWifiPage()
        {
            // Starts empty so the Count check below reflects only this call.
            m_listPort.Clear();
            if (true == WirelessCtrl.GenerateWifiPara(ref m_strIp, 3, ref m_listPort))
            {
                LogHelper.dbg("Generate Wifi Para Suc!");
                LoadWifiPage();
                LoadDispPage("");
            }
            else
            {
                LogHelper.dbg("Generate Wifi Para Fail!");
                LoadWifiNgPage();
            }

            // The listener and display page are configured whenever three ports came back,
            // whatever GenerateWifiPara returned. Port index 2 becomes the loopback listener.
            if (m_listPort.Count == 3)
            {
                StartServer("127.0.0.1", m_listPort[2]);
                m_pageD.SetWifiPara(m_strIp, m_listPort[0], m_listPort[1], m_listPort[2]);
            }
        }

        /// <summary>
        /// Called from the Wi-Fi timer or from ReceiveCallBack on "exit". It drops the client,
        /// shows the disconnected layout, waits a second, then reruns the current mode's full
        /// setup.
        /// </summary>
        private void PageReload()
        {
            LogHelper.dbg("PageReload!");

            if (m_SocketClient != null)
            {
                m_SocketClient.Close();
                m_SocketClient = null;
            }
            this.Dispatcher.Invoke(new Action(DisconnectScreenCopyUpdate));
            Thread.Sleep(1000);

            // Unchecking and re-checking the active button raises its Checked event again. For
            // Wi-Fi that means new ports and a new listener.
            if (m_pageD.IsWifiMode)
            {
                Btn_PageWifi.IsChecked = false;
                Btn_PageWifi.IsChecked = true;
            }
            else
            {
                Btn_PageUsb.IsChecked = false;
                Btn_PageUsb.IsChecked = true;
            }
        }

        private void LoadDispPage(string _para)
        {
            LogHelper.dbg("Load PageDisp");
            // The shared display page is wrapped in a new Frame on each call.
            Disp_Page.Content = new Frame
            {
                Content = m_pageD
            };
        }

        private void LoadWifiPage()
        {
            // Rebuilt every time so it carries the current address, ports, size and bit rate.
            m_pageW = new PageWifi(m_strIp, m_listPort, m_MaxSize, m_BitRate);

            LogHelper.dbg("Load PageWifi");
            Change_Page.Content = new Frame
            {
                Content = m_pageW
            };
        }

        private void LoadWifiNgPage()
        {
            if (m_pageWN == null)
            {
                LogHelper.dbg("new PageWifiNg");
                m_pageWN = new PageWifiNg();
            }

            LogHelper.dbg("Load PageWifiNg");
            Change_Page.Content = new Frame
            {
                Content = m_pageWN
            };
        }

        private void LoadUsbPage(string _strFlag)
        {
            if (m_pageU == null)
            {
                LogHelper.dbg("new PageUsb");
                m_pageU = new PageUsb();
            }

            LogHelper.dbg("Load PageUsb");
            // The flag is "true" when the USB button is first checked and "false" when a search
            // finds no device.
            m_pageU.DispConnectMessage(_strFlag);
            Change_Page.Content = new Frame
            {
                Content = m_pageU
            };
        }

        private void LoadUsbNgPage(string _strFlag)
        {
            if (m_pageUN == null)
            {
                LogHelper.dbg("new PageUsbNg");
                m_pageUN = new PageUsbNg();
            }

            LogHelper.dbg("Load PageUsbNg " + _strFlag);
            m_pageUN.DispNgMessage(_strFlag);
            Change_Page.Content = new Frame
            {
                Content = m_pageUN
            };
        }

        /// <summary>
        /// Maps each search failure to an error-page message key. NO_DEVICE uses the normal USB
        /// page with flag "false". Other results leave the page unchanged.
        /// </summary>
        private void LoadUsbPageTotal(AdbDeviceFind.FindResult _res)
        {
            switch (_res)
            {
                case AdbDeviceFind.FindResult.USB_DBG_CLOSED:
                    LoadUsbNgPage("UsbDbgClosed");
                    break;
                case AdbDeviceFind.FindResult.MISS_ADBDRIVER:
                    LoadUsbNgPage("ConnectNg");
                    break;
                case AdbDeviceFind.FindResult.FAKE_BS:
                    LoadUsbNgPage("DeviceNoIdentified");
                    break;
                case AdbDeviceFind.FindResult.NO_DEVICE:
                    LoadUsbPage("false");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Counts title-bar presses that arrive before their 300 ms reset timer fires; used for
        /// double-click detection.
        /// </summary>
        int m_TitleBarClicks;
        private void TitleBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Each press starts its own 300 ms timer that zeroes the count. An even count means the
        /// second press beat the reset. Example: presses at 0 and 200 ms give count 2, which
        /// toggles maximize. With presses at 0 and 400 ms, the first timer has already zeroed the
        /// count, so it is only 1.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            m_TitleBarClicks++;
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            timer.Tick += (s, e1) =>
            {
                timer.IsEnabled = false;
                m_TitleBarClicks = 0;
            };
            timer.IsEnabled = true;

            if (m_TitleBarClicks % 2 == 0)
            {
                timer.IsEnabled = false;
                m_TitleBarClicks = 0;
                Btn_Max.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        private void btn_min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// When maximizing during a live session, the menu column is opened first if it is closed.
        /// IsChecked == false excludes the null state.
        /// </summary>
        private void btn_max_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                Btn_Max.IsChecked = false;
            }
            else
            {
                if (GlobalUse.s_scProp.DisplaySuc && Btn_DispMenu.IsChecked == false)
                {
                    Btn_DispMenu.IsChecked = true;
                    Btn_DispMenu.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                WindowState = WindowState.Maximized;
                Btn_Max.IsChecked = true;
            }
        }

        /// <summary>
        /// Shutdown runs in a fixed order. The close flag is set before "x" is sent, so the "exit"
        /// reply is treated as completion rather than a reload. The timers are stopped so no search
        /// or reload interferes. Then the display page exits, the sockets close, the helper and adb
        /// processes are killed by name, and the window closes.
        /// </summary>
        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            m_bCloseEvent = true;
            m_TimerUsbSearch.Stop();
            m_TimerWifiSearch.Stop();
            Thread.Sleep(100);

            m_AppExitDone.Reset();
            SendMsg("x");
            if (GlobalUse.s_scProp.DisplaySuc)
            {
                // Blocks the UI thread for at most 4 s and continues either way. The exit branch
                // of ReceiveCallBack only calls Set and does not touch the dispatcher, so it can
                // finish while this thread waits.
                m_AppExitDone.WaitOne(4000);
            }
            m_pageD.ExitApp();
            if (m_SocketServer != null)
            {
                if (m_SocketClient != null)
                {
                    m_SocketClient.Close();
                }
                m_SocketServer.Close();
                m_SocketServer = null;
            }
            
            App.KillExistProcess(new List<string> { "bs_anchor_tool-noconsole", "adb" });
            Close();
        }

        /// <summary>
        /// Each quality button passes a label and a rate string made of two digits plus "M";
        /// ChangeDispSize relies on those first two characters.
        /// </summary>
        private void BtnDispCQ_Click(object sender, RoutedEventArgs e)
        {
            ChangeDispSize("超清", "25M");
        }

        private void BtnDispGQ_Click(object sender, RoutedEventArgs e)
        {
            ChangeDispSize("高清", "20M");
        }

        private void BtnDispPT_Click(object sender, RoutedEventArgs e)
        {
            ChangeDispSize("普通", "15M");
        }

        private void BtnDispLC_Click(object sender, RoutedEventArgs e)
        {
            ChangeDispSize("流畅", "10M");
        }

        private void ChangeDispSize(string _txt, string _size)
        {
            LogHelper.dbg("Change to " + _txt + " " + _size);
            // The label lives inside the button's template, so it is looked up by name with
            // BtnDispSize as the templated parent. If the template is not found, the label stays
            // unchanged.
            ControlTemplate template = BtnDispSize.FindName("BtnDispSizeTemplate") as ControlTemplate;
            if (template != null)
            {
                TextBlock text = template.FindName("Text", BtnDispSize) as TextBlock;
                text.Text = _txt;
            }

            PopupDispSize.IsOpen = false;
            // The display page is updated even when no session is live.
            m_pageD.ScrSizeSwitch(_size);
            if (GlobalUse.s_scProp.DisplaySuc)
            {
                GlobalUse.s_scProp.SwitchGif = true;
                // Builds the rate command from the first two characters. For "20M" the command is
                // "b" + "20" + "000000" = "b20000000", the same form as m_BitRate's 25000000.
                SendMsg("b" + _size.Substring(0, 2) + "000000");
                m_TimerSwitchGif.Start();
            }
        }

        /// <summary>
        /// Checked means sound on. MuteSwitch receives true when the box is unchecked, and the live
        /// session gets "a1" for mute or "a0" for sound.
        /// </summary>
        private void ckbSound_Click(object sender, RoutedEventArgs e)
        {
            if (ckbSound.IsChecked == true)
            {
                LogHelper.dbg("Not Mute!");
                SoundTip.Source = new BitmapImage(new Uri("/Images/ic_tips_sound close.png", UriKind.Relative));
            }
            else
            {
                LogHelper.dbg("Mute!");
                SoundTip.Source = new BitmapImage(new Uri("/Images/ic_tips_sound.png", UriKind.Relative));
            }

            m_pageD.MuteSwitch(ckbSound.IsChecked == false);
            if (GlobalUse.s_scProp.DisplaySuc)
            {
                GlobalUse.s_scProp.SwitchGif = true;
                SendMsg(ckbSound.IsChecked == false ? "a1" : "a0");
                m_TimerSwitchGif.Start();
            }
        }

        private void Btn_DispMenu_Click(object sender, RoutedEventArgs e)
        {
            // A zero width means the column is collapsed, so the cached width is restored.
            // Otherwise the current width is cached before collapsing.
            if (grdDisp.ColumnDefinitions[0].Width.Equals(new GridLength(0)))
            {
                grdDisp.ColumnDefinitions[0].Width = m_WidthCache;
            }
            else
            {
                m_WidthCache = grdDisp.ColumnDefinitions[0].Width;
                grdDisp.ColumnDefinitions[0].Width = new GridLength(0);
            }
        }

        /// <summary>
        /// Closing the prompt and choosing later both just clear the prompt flag; nothing is
        /// remembered.
        /// </summary>
        private void BtnUpdateClose_Click(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew((() => { GlobalUse.s_scProp.FindUpdateSuc = false; }));
        }

        private void BtnUpdateLater_Click(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew((() => { GlobalUse.s_scProp.FindUpdateSuc = false; }));
        }

        /// <summary>
        /// Hides the prompt, shows the progress panel, and starts downloading the URL stored by
        /// LiveUpdateCheck.
        /// </summary>
        private void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew((() =>
            {
                GlobalUse.s_scProp.FindUpdateSuc = false;
            }));

            Task.Factory.StartNew((() =>
            {
                GlobalUse.s_scProp.DisplayDownloadProgress = true;
            }));
            DownloadUpdateAsync(m_urlUpdateDownload);
        }

        private void BtnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            // CancelAsync makes client_DownloadFileCompleted report Cancelled, and that handler
            // hides the progress panel.
            if (m_WebClient != null)
            {
                LogHelper.dbg("Cancel download!");
                m_WebClient.CancelAsync();
            }
        }

        private void BtnCheckAdbClose_Click(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew((() => {
                GlobalUse.s_scProp.CheckAdbNg = false;
            }));
        }

        private void BtnGotoInstruction_Click(object sender, RoutedEventArgs e)
        {
            // Shell execution opens the instructions address in the default browser.
            Process.Start(new ProcessStartInfo { FileName = "http://screencopy.example/intro" });
        }

        /// <summary>
        /// The file name is the text after the last '/', for example "a/b/setup.exe" gives
        /// "setup.exe". It is saved relative to the current working directory. Errors while
        /// starting the download hide the progress panel; later errors arrive in
        /// client_DownloadFileCompleted.
        /// </summary>
        public void DownloadUpdateAsync(String _url)
        {
            try
            {
                string tmpFile = _url.Substring(_url.LastIndexOf("/") + 1);

                m_WebClient = new WebClient();
                m_WebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                m_WebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                m_WebClient.DownloadFileAsync(new System.Uri(_url), tmpFile);
            }
            catch (Exception ex)
            {
                LogHelper.err(ex.Message);
                Task.Factory.StartNew((() =>
                {
                    GlobalUse.s_scProp.DisplayDownloadProgress = false;
                }));
            }
        }

        /// <summary>
        /// Every outcome hides the progress panel, but LiveUpdate.exe runs only on success. It is
        /// given the same file name, derived from m_urlUpdateDownload, wrapped in quotes with any
        /// inner quotes removed so it stays one argument.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Task.Factory.StartNew((() =>
            {
                GlobalUse.s_scProp.DisplayDownloadProgress = false;
            }));

            if (e.Cancelled)
            {
                LogHelper.dbg("Download Cancel!");
            }
            else if (e.Error != null)
            {
                LogHelper.err("Download fail, " + e.Error.Message);
            }
            else
            {
                LogHelper.dbg("Download Success!");

                LogHelper.dbg("LiveUpdate.exe " + m_urlUpdateDownload.Substring(m_urlUpdateDownload.LastIndexOf("/") + 1));
                Process.Start(new ProcessStartInfo("LiveUpdate.exe", "\"" + m_urlUpdateDownload.Substring(m_urlUpdateDownload.LastIndexOf("/") + 1).Replace("\"", "") + "\"")
                {
                    WindowStyle = ProcessWindowStyle.Minimized,
                    UseShellExecute = true,
                });
            }
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Sizes are shown in units of 1,000,000 bytes with two decimals; for example,
            // 12,345,678 bytes shows as "12.35M".
            double dBytesReceived = e.BytesReceived / 1000000d;
            double dTotalBytesToReceive = e.TotalBytesToReceive / 1000000d;
            LogHelper.dbg(string.Format("Download:{0}% - {1}M / {2}M", e.ProgressPercentage, dBytesReceived.ToString("0.00"), dTotalBytesToReceive.ToString("0.00")));
            // WebClient raises this on the context that started the download (here a UI click), so
            // controls can be set directly.
            PbDownload.Value = e.ProgressPercentage;
            TbDownloadMsg.Text = dBytesReceived.ToString("0.00") + "M / " + dTotalBytesToReceive.ToString("0.00") + "M";
        }

        /// <summary>
        /// Replaces any existing client and listener with a new loopback listener (backlog 10). If
        /// the port is taken, Bind throws and the exception propagates to InitWifiPage's caller.
        /// </summary>
        private void StartServer(string _ip, int _port)
        {
            LogHelper.dbg("Enter StartServer");
            if (m_SocketClient != null)
            {
                LogHelper.dbg("Disconnect Client");
                m_SocketClient.Close();
                m_SocketClient = null;
            }

            if (m_SocketServer != null)
            {
                if (m_SocketServer.Connected)
                {
                    LogHelper.dbg("Disconnect server");
                    m_SocketServer.Shutdown(SocketShutdown.Both);
                }
                // Cleared before Close, so the old listener's AcceptCallBack finds null or the new
                // listener here and returns.
                Socket oldServer = m_SocketServer;
                m_SocketServer = null;
                oldServer.Close();
            }

            m_SocketServer = new Socket(SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(_ip), _port);
            m_SocketServer.Bind(iep);
            LogHelper.dbg("Listen " + _ip + ":" + _port.ToString() + " Success");
            m_SocketServer.Listen(10);
            // The listener itself is passed as state so AcceptCallBack can recognise callbacks
            // from a listener that has since been replaced.
            m_SocketServer.BeginAccept(new AsyncCallback(AcceptCallBack), m_SocketServer);
            LogHelper.dbg("Quit Startserver");
        }

        private void AcceptCallBack(IAsyncResult result)
        {
            LogHelper.dbg("Enter AcceptCallBack");
            try
            {
                // A pending accept on a closed or replaced listener still completes; this check
                // drops such callbacks.
                if (m_SocketServer == null || m_SocketServer != result.AsyncState)
                {
                    LogHelper.dbg("Exit AcceptCallBack, with m_SocketServer == null or replaced");
                    return;
                }

                // The newest accepted connection becomes the one that SendMsg writes to and
                // ReceiveCallBack reads.
                m_SocketClient = m_SocketServer.EndAccept(result);
                LogHelper.dbg(string.Format("Accept client {0}", m_SocketClient));
                m_SocketClient.BeginReceive(m_rBuf, 0, m_rBuf.Length, SocketFlags.None, new AsyncCallback(ReceiveCallBack), m_SocketClient);
                // Re-arming keeps the listener accepting, so the mirroring side can reconnect
                // later.
                m_SocketServer.BeginAccept(new AsyncCallback(AcceptCallBack), m_SocketServer);
                LogHelper.dbg("Quit AcceptCallBack");
            }
            catch (Exception e)
            {
                LogHelper.dbg("Exception in AcceptCallBack, " + e.Message);
                // After any failure both sockets are closed. Nothing accepts again until Wi-Fi
                // setup calls StartServer.
                if(m_SocketServer != null)
                {
                    m_SocketServer.Close();
                    m_SocketServer = null;
                }
                if(m_SocketClient != null)
                {
                    m_SocketClient.Close();
                    m_SocketClient = null;
                }
            }
        }

        private void ReceiveCallBack(IAsyncResult result)
        {
            LogHelper.dbg("Enter ReceiveCallBack");
            try
            {
                if (m_SocketClient == null)
                {
                    LogHelper.dbg("Exit AcceptCallBack, with m_SocketClient == null");
                    return;
                }
                int size = m_SocketClient.EndReceive(result);
                string str = Encoding.UTF8.GetString(m_rBuf, 0, size);

                // A zero-byte read means the peer closed the connection; the client is dropped
                // without posting another read.
                if (0 == size)
                {
                    m_SocketClient.Close();
                    m_SocketClient = null;
                    return;
                }

                LogHelper.dbg("Socket Receive: " + str);
                // Runs on a pool thread, so UI work is posted through the dispatcher. Either
                // exactly "DISP" or any text containing "ok" in any case counts as connected, and
                // that test comes first, so "exit ok" is treated as a connect.
                if (str == "DISP" || str.ToLower().Contains("ok"))
                {
                    Dispatcher.BeginInvoke(new Action(ConnectScreenCopyUpdate), null);
                }
                else if (str.ToLower().Contains("exit"))
                {
                    LogHelper.dbg("Receive exit, so client will exit!");
                    // During shutdown this releases the waiting close handler. Otherwise
                    // PageReload runs synchronously, so this thread blocks through its one-second
                    // pause.
                    if (m_bCloseEvent)
                    {
                        m_AppExitDone.Set();
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(PageReload));
                    }
                    // No further read is posted after exit.
                    return;
                }

                // Posts the next read so messages keep arriving on this client.
                m_SocketClient.BeginReceive(m_rBuf, 0, m_rBuf.Length, SocketFlags.None, new AsyncCallback(ReceiveCallBack), m_SocketClient);
                LogHelper.dbg("Quit ReceiveCallBack");
            }
            catch (Exception e)
            {
                LogHelper.dbg("Exception in ReceiveCallBack, " + e.Message);
                if (m_SocketClient != null)
                {
                    m_SocketClient.Close();
                    m_SocketClient = null;
                }
            }
        }

        /// <summary>
        /// Drops the message with a warning when the mirroring side is not running or no client is
        /// connected. BeginSend has no callback, so this returns before the bytes are sent.
        /// Messages sent here are "x" for quit, "a0"/"a1" for sound, and "b" plus a rate.
        /// </summary>
        private void SendMsg(string _msg)
        {
            if(false == GlobalUse.s_scProp.BsServerExist)
            {
                LogHelper.war("Bs Server not exist!");
                return;
            }

            if (m_SocketClient == null)
            {
                LogHelper.war(string.Format("m_SocketClient({0}) is null!", m_SocketClient));
                return;
            }
            byte[] sbuf = Encoding.UTF8.GetBytes(_msg);
            LogHelper.dbg(string.Format("Send {0}: {1}", m_SocketClient, _msg));
            m_SocketClient.BeginSend(sbuf, 0, sbuf.Length, SocketFlags.None, null, m_SocketClient);
            LogHelper.dbg("Quit SendMsg");
        }
    }
}
