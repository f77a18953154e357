using System.Windows;
using System.Windows.Controls;
using AppContainers;
using ScLog;
using System.Threading.Tasks;

namespace ScreenCopy
{
    /// <summary>
    /// PageDisp.xaml 的交互逻辑
    /// </summary>
    public partial class PageDisp : Page
    {
        private bool m_bWifiMode;
        private string m_strIp;
        private int m_iVPort;
        private int m_iAPort;
        private int m_iCPort;
        private bool m_bMute;
        private string m_ScrSize;

        public bool IsWifiMode { get { return m_bWifiMode; } }
        
        /// <summary>
        /// Wi-Fi mode starts off until SetWifiPara or WifiMode turns it on.
        /// </summary>
        public PageDisp(bool _mute, string _size)
        {
            InitializeComponent();
            this.m_bMute = _mute;
            this.m_ScrSize = _size;
            this.Loaded += new RoutedEventHandler(PageDisp_Loaded);
        }

        private void PageDisp_Loaded(object sender, RoutedEventArgs e)
        {
            // 更新emded控件的位置信息
            this.UpdateDispPage(true);
        }

        /// <summary>
        /// A forced call always launches; otherwise it launches only when DisplaySuc is set or in
        /// Wi-Fi mode.
        /// </summary>
        public void UpdateDispPage(bool _bForced)
        {
            string strPara = "";
            if (m_bWifiMode)
            {
                strPara += ("-w " + m_strIp + "_" + m_iVPort.ToString() + "_" + m_iAPort.ToString());
            }
            strPara += (" -u " + m_iCPort.ToString());
            if (m_bMute)
            {
                strPara += " -a";
            }
            strPara += (" -b " + m_ScrSize);
            LogHelper.dbg("forced: " + _bForced.ToString());
            LogHelper.dbg("para: " + strPara);
            if (_bForced)
            {
                LogHelper.dbg("EXE Cold Start!");
                ctnApp.StartAndEmbedProcess(@"bs_anchor_tool-noconsole.exe", strPara);
                return;
            }
            if (GlobalUse.s_scProp.DisplaySuc)
            {
                LogHelper.dbg("EXE Hot Start with DisplaySuc!");
                // SwitchGif is set on a worker thread and not awaited before launching.
                Task.Factory.StartNew(delegate { GlobalUse.s_scProp.SwitchGif = true; });
                ctnApp.StartAndEmbedProcess(@"bs_anchor_tool-noconsole.exe", strPara);
            }
            else if (m_bWifiMode)
            {
                LogHelper.dbg("EXE Hot Start in WiFi without DisplaySuc!");
                ctnApp.StartAndEmbedProcess(@"bs_anchor_tool-noconsole.exe", strPara);
            }
        }

        /// <summary>
        /// Takes effect only at the next UpdateDispPage.
        /// </summary>
        public void MuteSwitch(bool _bIsMute)
        {
            this.m_bMute = _bIsMute;
        }

        public void ScrSizeSwitch(string _strSize)
        {
            this.m_ScrSize = _strSize;
        }

        /// <summary>
        /// Turns Wi-Fi mode on; WifiMode(false) later keeps these values stored.
        /// </summary>
        public void SetWifiPara(string _strIp, int _Vport, int _Aport, int _Cport)
        {
            this.WifiMode(true);
            this.m_strIp = _strIp;
            this.m_iAPort = _Aport;
            this.m_iVPort = _Vport;
            this.m_iCPort = _Cport;
        }

        public void WifiMode(bool _bmode)
        {
            this.m_bWifiMode = _bmode;
        }

        public void ExitApp()
        {
            ctnApp.ExitApp();
        }
    }
}
