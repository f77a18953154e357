/*
 * At startup, initializes logging, then exits unless the registry reports a .NET Framework version
 * of at least "4.6". It then exits if another process already holds the named mutex, and finally
 * kills running processes whose names contain either given fragment. The version check takes the
 * greatest Version string under the NDP key's "v" subkeys and compares it with the requested one
 * as text. The mutex is kept in a field so that the App holds a reference to it for its lifetime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace ScreenCopy
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Keeps the named mutex created in App_Startup referenced for as long as the App object
        /// lives.
        /// </summary>
        System.Threading.Mutex mutex;
        public App()
        {
            // Subscribed in the constructor so that every startup check runs when the application
            // raises Startup.
            Startup += App_Startup;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            //  日志初始化
            ScLog.LogHelper.InitLog();

            //  检查 .NetFramework 版本
            if (!GetDotNetVersion("4.6"))
            {
                MessageBox.Show("当前缺少运行环境，请安装 .Net Framework 4.6 及以上版本！");
                // Exits before the mutex is created, so a failed version check never claims the
                // single-instance name.
                Environment.Exit(0);
                return;
            }
            bool ret;
            // The mutex is requested as initially owned; ret comes back false when a mutex named
            // "ScreenCopy" already exists, meaning another instance is running.
            mutex = new System.Threading.Mutex(true, "ScreenCopy", out ret);
            if (!ret)
            {
                Environment.Exit(0);
            }

            //  杀死各种进程
            KillExistProcess(new List<string> { "bs_anchor_tool-noconsole", "adb" });
        }

        /// <summary>
        /// Matching is a case-sensitive substring test, so "adb" hits any process whose name
        /// contains "adb"; break stops trying other targets once a process has been killed.
        /// </summary>
        public static void KillExistProcess(List<string> _processList)
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();

            foreach (var pro in processes)
            {
                foreach (var target in _processList)
                {
                    if (pro.ProcessName.Contains(target) && !pro.HasExited)
                    {
                        pro.Kill();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// check .Net FrameWork Version
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        private static Boolean GetDotNetVersion( string version )
        {
            // Opens the registry key for the .NET Framework entry. 
            string tVersion = "0";
            using (Microsoft.Win32.RegistryKey ndpKey =
            Microsoft.Win32.Registry.LocalMachine.
            OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    // Only subkeys whose names start with "v" are read; any other name under NDP
                    // is skipped.
                    if (versionKeyName.StartsWith("v"))
                    {
                        Microsoft.Win32.RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);

                        string name = (string)versionKey.GetValue("Version", "");
                        // string.Compare orders text, not numbers: "4.8.03761" beats "4.6" because
                        // '8' sorts after '6', and "4.0.30319" loses at '0' versus '6'.
                        if (string.Compare(name, tVersion) > 0)
                        {
                            tVersion = name;
                        }

                        // A version key with no Version value of its own (default "") has its
                        // subkeys' Version values compared instead.
                        if (name == "")
                        {
                            string[] subVersionNames = versionKey.GetSubKeyNames();
                            foreach (string subVersionName in subVersionNames)
                            {
                                Microsoft.Win32.RegistryKey subVersionKey = versionKey.OpenSubKey(subVersionName);
                                name = (string)subVersionKey.GetValue("Version", "");
                                subVersionKey.Close();
                                if (string.Compare(name, tVersion) > 0)
                                {
                                    tVersion = name;
                                }
                            }
                        }
                        versionKey.Close();
                    }
                }

                ScLog.LogHelper.dbg(".Net Ver: " + tVersion);
                // If no Version was found, tVersion stays "0", which sorts before "4.6", so the
                // check fails; "4.7.02558" passes.
                if (string.Compare(tVersion, version) < 0)
                    return false;

                return true;
            }
        }
    }
}
