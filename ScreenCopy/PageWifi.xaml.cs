using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;
using ScLog;

namespace ScreenCopy
{
    /// <summary>
    /// PageWifi.xaml 的交互逻辑
    /// </summary>
    public partial class PageWifi : Page
    {
        private List<int> m_listPort;
        private string m_localIp;
        private int m_MaxSize;
        private int m_BitRate;

        public PageWifi(string _strIp, List<int> _listPort, int _maxsize, int _bitrate)
        {
            m_localIp = _strIp;
            // Copied so later changes to the caller's list do not alter the code.
            m_listPort = new List<int>(_listPort);
            m_MaxSize = _maxsize;
            m_BitRate = _bitrate;
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(PageWifi_Loaded);
        }

        /// <summary>
        /// 初始化 界面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PageWifi_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unmuted payload needs two ports; an index error ends up in the catch below.
                UpdateQrcodeImg(false);
                ScanCodeText.Visibility = Visibility.Visible;
                RecheckText.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                LogHelper.err(ex.Message);
            }
        }

        /// <summary>
        /// Muted needs at least one port and leaves out a_port; unmuted needs two. Fewer throws, as
        /// this is outside the try.
        /// </summary>
        public bool UpdateQrcodeImg(bool _mute)
        {
            bool bRet = false;
            if (_mute)
            {
                bRet = GenerateQrcodeImg(
                    "ip=" + m_localIp +
                    "&port=" + m_listPort[0] +
                    "&max_size=" + m_MaxSize +
                    "&bit_rate=" + m_BitRate);
            }
            else
            {
                bRet = GenerateQrcodeImg(
                    "ip=" + m_localIp +
                    "&port=" + m_listPort[0] +
                    "&a_port=" + m_listPort[1] +
                    "&max_size=" + m_MaxSize +
                    "&bit_rate=" + m_BitRate);
            }
            return bRet;
        }

        private bool GenerateQrcodeImg(string _strMsg)
        {
            try
            {
                LogHelper.dbg("Generate Qrcode: " + _strMsg);
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(_strMsg, QRCodeGenerator.ECCLevel.Q);
                QRCode qrcode = new QRCode(qrCodeData);
                // Twenty pixels per QR module.
                Bitmap map = qrcode.GetGraphic(20);
                MemoryStream ms = new MemoryStream();
                map.Save(ms, ImageFormat.Bmp);
                // GetBuffer returns the whole internal array, which can be longer than the written
                // bitmap; it stays readable after Close.
                byte[] bytes = ms.GetBuffer();
                ms.Close();
                map.Dispose();
                qrcode.Dispose();
                qrCodeData.Dispose();
                qrGenerator.Dispose();
                System.Windows.Media.Imaging.BitmapImage bitMap = new System.Windows.Media.Imaging.BitmapImage();
                bitMap.BeginInit();
                bitMap.StreamSource = new MemoryStream(bytes);
                bitMap.EndInit();
                this.WifiQrcodeImg.Source = bitMap;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.err("Exception in GenerateQrcodeImg, " + ex.Message);
                // On failure the previous image is left in place.
                return false;
            }
        }

        public void SetDisplayRecheckFlag()
        {
            // Replaces the code with a tip image until UpdateQrcodeImg runs again.
            WifiQrcodeImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Images/img_tips.png", UriKind.Relative));
            ScanCodeText.Visibility = Visibility.Hidden;
            RecheckText.Visibility = Visibility.Visible;
        }
    }
}
