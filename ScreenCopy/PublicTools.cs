/*
 * Runs external commands, chiefly adb.exe from the application folder, and reads their output.
 * ExecCommand starts a hidden process with stdout and stderr redirected, logs both and returns the
 * exit code. IsObvatixPhone and IsAdbEnviromentOk build on it to read the phone's manufacturer
 * property and to check that adb runs.
 */
using System;
using System.Diagnostics;
using System.Windows;
using ScLog;

namespace ScreenCopy
{
    class PublicTools
    {
        public static int ExecCommand(String strWorkDir, String strFile, String strArg, out String strStdOut, out String strStdError)
        {
            LogHelper.dbg("WorkDir: " + strWorkDir);
            LogHelper.dbg("FileName: " + strFile);
            LogHelper.dbg("Arguments: " + strArg);

            // Set before the try so callers see empty strings when starting the process throws.
            strStdError = "";
            strStdOut = "";

            try
            {
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = strFile,
                        Arguments = strArg,
                        WorkingDirectory = strWorkDir,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };

                p.Start();
                // Waits at most 1000 ms; the ReadToEnd calls below then block until the process
                // closes its streams, so a slower command still yields its full output.
                p.WaitForExit(1000);

                strStdOut = p.StandardOutput.ReadToEnd();
                LogHelper.dbg(strStdOut);

                strStdError = p.StandardError.ReadToEnd();
                if (strStdError != "")
                {
                    LogHelper.err(strStdError);
                }

                return p.ExitCode;
            }
            catch (Exception ex)
            {
                LogHelper.err(ex.Message);
                // Any exception, such as a missing executable, is reported as exit code 1 with
                // empty outputs.
                return 1;
            }
        }


        public static bool IsObvatixPhone(ref String _msg)
        {
            String strStdOut = "";
            String strErrOut = "";

            // The exit code is ignored; only the output text decides the result.
            ExecCommand(AppDomain.CurrentDomain.BaseDirectory, @"adb.exe", @" shell getprop ro.product.manufacturer", out strStdOut, out strErrOut);

            // The message passed back is stdout when there is any, else stderr, so a caller can
            // inspect adb's error text.
            _msg = strStdOut == "" ? strErrOut : strStdOut;

            // Case-insensitive, so "Obvatix" and "OBVATIX" both pass; an empty stdout always
            // fails.
            if (!strStdOut.ToLower().Contains("obvatix"))
            {
                return false;
            }

            return true;
        }

        public static bool IsAdbEnviromentOk()
        {
            String strStdOut = "";
            String strErrOut = "";

            var iRet = ExecCommand(AppDomain.CurrentDomain.BaseDirectory, @"adb.exe", @" version", out strStdOut, out strErrOut);
            // Both conditions are required; a zero exit code without the banner text, or the
            // banner with a non-zero code, returns false.
            if (iRet == 0 && strStdOut.ToLower().Contains("android debug bridge version"))
            {
                return true;
            }

            return false;
        }
    }
}
