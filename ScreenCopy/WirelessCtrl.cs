/*
 * Chooses network parameters for a wireless link: a set of free local ports and the local IPv4
 * address that reaches a gateway. GenerateWifiPara first calls GetFirstAvailablePort, which tests
 * ports upward from 1024 through PortIsAvailable and GetUsedPorts. It then calls GetIpAddress,
 * which takes the host's DNS addresses and keeps the first one GetIp confirms on an adapter with a
 * pingable gateway in the same subnet. Port selection records its picks in a static list that
 * GetUsedPorts also reads, so every run shares that state.
 */
using ScLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace ScreenCopy
{
    class WirelessCtrl
    {
        /// <summary>
        /// Ports picked by the current GetFirstAvailablePort run, which GetUsedPorts counts as taken.
        /// Shared static state, cleared at the start of each run.
        /// </summary>
        static List<int> m_listPort = new List<int>();
        //-------------------------------
        // _strIp - 返回本地连接的IP
        // _strPort - 返回新的可用端口
        // return - false - 无可用端口或无此网卡
        //-------------------------------
        public static bool GenerateWifiPara(ref String _strIp, int _iPortCnt, ref List<int> _listPort)
        {
            // Ports are picked before the address, so a failed address lookup still leaves
            // _listPort filled by the port step.
            try
            {
                if (!GetFirstAvailablePort(_iPortCnt, ref _listPort))
                {
                    LogHelper.err(String.Format(@"Get {0} AvailablePort fail!", _iPortCnt));
                    return false;
                }

                if (!GetIpAddress(ref _strIp))
                {
                    LogHelper.err(@"Get Ip Address fail!");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Exceptions from either step, such as DNS lookup errors, are turned into a false
                // result.
                LogHelper.err(@"Exception in GenerateWifiPara, " + e.Message);
                return false;
            }
        }

        // 不要用System.NetworkInformation.GetNetworkParams函数，它返回NULL, 以为它需要进程的IP权限, 从而只获取了默认网关的信息
        private static bool CheckIPMaskGateway(String mask, String gateway, string ip)
        {
            try
            {
                String[] subMask = mask.Split(new char[] { '.' });
                String[] subGateway = gateway.Split(new char[] { '.' });
                String[] subIp = ip.Split(new char[] { '.' });
                // The loop length comes from the mask; a gateway or ip with fewer parts, or any
                // non-numeric part, throws and ends in the catch as false.
                for (int i = 0; i < subMask.Length; i++)
                {
                    if ((int.Parse(subGateway[i]) & int.Parse(subMask[i])) != (int.Parse(subIp[i]) & int.Parse(subMask[i])))
                    {
                        LogHelper.dbg(@"Check IP[" + ip + @"] Mask[" + mask + @"] GateWay[" + gateway + @"] FAIL" );
                        return false;
                    }
                }

                LogHelper.dbg(@"Check IP[" + ip + @"] Mask[" + mask + @"] GateWay[" + gateway + @"] PASS");
                // Got it!
                return true;
            }
            catch (System.Exception e)
            {
                LogHelper.err(e.Message);
                return false;
            }
        }

        /// <summary>
        /// True only when strCheckIp is an IPv4 address of an adapter whose gateway answers a ping
        /// and lies in the same subnet as that address.
        /// </summary>
        private static bool GetIp(String strCheckIp)
        {
            // 测试：网卡连接名称="Wireless Networkl Connection", 需要遍历所有网卡并和udp指定的IP网卡匹配，才能找到
            String gateway = "";
            String ip = "";
            String mask = "";

            // 搜索当前机器的所有物理/逻辑网卡
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // IP属性
                IPInterfaceProperties adpterProperties = adapter.GetIPProperties();

                // 获取网卡出口IP
                foreach (GatewayIPAddressInformation gatewayItem in adpterProperties.GatewayAddresses)
                {
                    // Only gateways answering a ping within 1000 ms lead to the address check, so
                    // hosts with many adapters or unreachable gateways wait here.
                    if (IsPingIP(gatewayItem.Address.ToString()))
                    {
                        gateway = gatewayItem.Address.ToString();
                        LogHelper.dbg(@"Check Gateway: " + gateway);

                        // 获取IP单播地址
                        foreach (UnicastIPAddressInformation ipAddressInfo in adpterProperties.UnicastAddresses)
                        {
                            // Every unicast address is logged, but only an IPv4 one equal to the
                            // candidate goes on to the subnet check.
                            LogHelper.dbg(string.Format("Raw Ip: {0} {1}", ipAddressInfo.Address.ToString(), ipAddressInfo.Address.AddressFamily));
                            // 找到匹配的IP
                            if (ipAddressInfo.Address.AddressFamily == AddressFamily.InterNetwork && strCheckIp == ipAddressInfo.Address.ToString())
                            {
                                ip = ipAddressInfo.Address.ToString();
                                mask = ipAddressInfo.IPv4Mask.ToString();

                                LogHelper.dbg(@"Check IP[" + ip + @"] Mask[" + mask + @"] GateWay[" + gateway + @"]...");
                                // 匹配PING出口可达的IP，并且能过掩码提取网段比较的IP，证明就是对的IP
                                if (CheckIPMaskGateway(mask, gateway, ip))
                                {
                                    return true; 
                                }
                            }
                        }
                    }
                }

                // Once the candidate was found on an adapter but failed the subnet check, the
                // search stops and later adapters are not tried.
                if (ip.Length > 0)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// One ping with a 1000 ms timeout. True only for a Success reply; false when Send throws.
        /// </summary>
        public static bool IsPingIP(String strIP)
        {
            try
            {
                // ping IP
                using (Ping objPingSender = new Ping())
                {
                    // 执行ping操作，指定超时时间1000ms
                    PingReply PingReplyInfo = objPingSender.Send(strIP, 1000);
                    return PingReplyInfo.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool GetIpAddress(ref String _strIp)
        {
             // Search With DNS
            LogHelper.dbg("Search Ip in localhost.AddressList ...");
            // Cleared first so a failed search leaves an empty string for the caller.
            _strIp = ""; // 初始化
            // Addresses come from resolving the host's own name; the first IPv4 one that GetIp
            // confirms wins, in the order DNS returns them.
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                LogHelper.dbg(string.Format("Ip: {0} {1}", ip.ToString(), ip.AddressFamily));
                if (ip.AddressFamily == AddressFamily.InterNetwork && GetIp(ip.ToString()))
                {
                    _strIp = ip.ToString();
                    LogHelper.dbg(@"IP: " + _strIp + @" is bingo!");
                    return true;
                }
            }

            // Unknow err
            LogHelper.err("Can not find Ip!");
            return false;
        }

        //------------------------------
        // 通过PING域名方式判断IP或域名是否可达
        //------------------------------
        private static bool PingIpOrDomainName(string strIpOrDName)
        {
            // Single ping with a 120 ms timeout, an empty payload and DontFragment set; any
            // exception, such as an unresolvable name, counts as unreachable.
            try
            {
                Ping objPingSender = new Ping();
                PingOptions objPinOptions = new PingOptions();
                objPinOptions.DontFragment = true;
                string data = "";
                byte[] buffer = Encoding.UTF8.GetBytes(data);
                int intTimeout = 120;
                PingReply objPinReply = objPingSender.Send(strIpOrDName, intTimeout, buffer, objPinOptions);
                return objPinReply.Status == IPStatus.Success;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        //是否联网可以使用以下方法来判断: 
        private static bool GetNetWorkStatus(string ip)
        {
            // Loopback names skip the ping and only ask whether any network connection is
            // available.
            if (ip == "." || ip == "127.0.0.1" || ip == "localhost")
                return NetworkInterface.GetIsNetworkAvailable();
            int idx = ip.IndexOf('\\');
            if (idx > 0)
                ip = ip.Substring(0, idx);
            Ping ping = new Ping();
            PingOptions pingOptions = new PingOptions();
            pingOptions.DontFragment = true;
            string data = "lzltest";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            int timeout = 500;
            // 500 ms timeout with a fixed ASCII payload; unlike the other ping helpers there is no
            // catch, so a failing Send throws to the caller.
            PingReply reply = ping.Send(ip, timeout, buffer, pingOptions);
            return reply.Status == IPStatus.Success;
        }

        //-------------------------
        // 扫描一个范围区间内的未被占有的端口
        //-------------------------
        public static bool GetFirstAvailablePort(int _count, ref List<int> _listPort)
        {
            // Cleared each run so ports picked by an earlier run are no longer counted as used.
            m_listPort.Clear();
            int iCnt = 0;

            int endPort = 50000;
            int startPort = 1024;
            LogHelper.dbg(@"Search port from " + startPort + @" to " + endPort);
            // Scans 1024 to 49999, and each candidate re-reads the system port tables through
            // PortIsAvailable. Example: with _count 2, 1024 in use and 1025 and 1026 free, the
            // result is [1025, 1026]. A _count of 0 or less never equals iCnt, so the whole range
            // is scanned and false returned.
            for (int i = startPort; i < endPort; i++)
            {
                if (PortIsAvailable(i))
                {
                    m_listPort.Add(i);
                    LogHelper.dbg(string.Format("Port:{0} is available!", i));
                    if (++iCnt == _count)
                    {
                        // A copy, so the caller's list is not emptied when the next run clears the
                        // static list.
                        _listPort = new List<int>(m_listPort);
                        return true;
                    }
                }
            }
            // Finding fewer free ports than requested returns false and leaves _listPort
            // unchanged, while the picks stay in m_listPort until the next run.
            return false;
        }

        //--------------------------------------
        // 获取本地计算机已被使用的端口
        // 本机可用端口即为：startPort 至 endPort 中 不在 arrayUsedPort 数组中的端口

        // 使用 IPGlobalProperties
        // C# 可以通过 IPGlobalProperties.GetActiveTcpConnections() 方法获取本机已被使用的 TCP 端口，通过 IPGlobalProperties.GetActiveUdpListeners() 方法获取本机已被使用的 UDP 端口，并且以一个数组返回。（IPGlobalProperties 类位于 System.Net.NetworkInformation 命名空间中）
        //--------------------------------------
        public static IList GetUsedPorts()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

            // Gets the IPv4 or IPv6 Transmission Control Protocol (TCP)listners.
            //获取tcp终结点
            //接收传入连接请求所使用的指定TCP(传输控制协议)地址信息对象数组
            IPEndPoint[] ipEndPointsTCP = ipGlobalProperties.GetActiveTcpListeners();

            //Gets the IPv4 or IPv6 Transmission Control Protocol (TCP) User Datagram Protocol(UDP).
            //获取UDP终结点
            //数组
            IPEndPoint[] ipEndPointsUDP = ipGlobalProperties.GetActiveUdpListeners();

            // Gets information about active TCP connections.
            //当前活动的TCP连接
            TcpConnectionInformation[] ipEndPointsConnection = ipGlobalProperties.GetActiveTcpConnections();

            // TCP listeners, UDP listeners and the local ends of active TCP connections are merged
            // with duplicates kept; protocol and address are not told apart, so a port used only
            // by UDP also counts as taken.
            IList allPorts = new ArrayList();
            foreach (IPEndPoint p in ipEndPointsTCP)
            {
                allPorts.Add(p.Port);
            }
            foreach (IPEndPoint u in ipEndPointsUDP)
            {
                allPorts.Add(u.Port);
            }
            foreach (TcpConnectionInformation c in ipEndPointsConnection)
            {
                allPorts.Add(c.LocalEndPoint.Port);
            }

            // 把用户也加上
            foreach (int pt in m_listPort)
            {
                // Ports already picked in the current run are added so they count as used.
                allPorts.Add(pt);
            }

            return allPorts;
        }

        /// <summary>
        /// 检查端口是否可用
        /// </summary>
        /// <param name="port">端口号</param>
        public static bool PortIsAvailable(int port)
        {
            bool isAvailable = true;

            // Evaluate current system tcp connections. This is the same information provided
            // by the netstat command line application, just in .Net strongly-typed object
            // form.  We will look through the list, and if our port we would like to use
            // in our TcpClient is occupied, we will set isAvailable to false.
            //遍历所有已监听的TCP端口和正连接的活动TCP端口
            foreach (object o in GetUsedPorts())
            {
                // Items are boxed ints from GetUsedPorts, so the cast unboxes them; the first
                // match ends the scan.
                if ((int)o == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            return isAvailable;
        }
    }
}
