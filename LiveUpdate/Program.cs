/*
 * Replaces the program files in the working directory with the contents of the zip named by the
 * first argument. It first ends running processes that could hold those files, then zips the
 * current files into SC_old.zip as a backup. Next it deletes them, extracts the new zip and starts
 * ScreenCopy.exe. If any of those steps throws, the backup is extracted again. Main opens the
 * shared log writer before anything else and closes it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace LiveUpdate
{
    class Program
    {
        /// <summary>
        /// Shared with WriteLog; until Main opens them they stay null and WriteLog writes nothing.
        /// </summary>
        static FileStream fs = null;
        static StreamWriter sw = null;
        static string logFile = @".\Log\UpdateLog.log";
        /// <summary>
        /// args[0] zip file name
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                if (!Directory.Exists("Log"))
                {
                    Directory.CreateDirectory("Log");
                }
                fs = new FileStream(logFile, FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(fs);

                if (args.Length == 0)
                {
                    WriteLog("args.length = 0!");
                    return;
                }

                string zipNewFile = args[0];
                if (!File.Exists(zipNewFile))
                {
                    WriteLog(zipNewFile + " not exist!");
                    return;
                }

                // Matched by substring of the process name, so any process whose name contains one
                // of these is killed.
                List<string> killList = new List<string>() { "ScreenCopy", "bs_anchor_tool-noconsole", "adb" };
                KillExistProcess(killList);

                // Appending a backslash makes GetDirectoryName return the current directory itself
                // rather than its parent.
                DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(Directory.GetCurrentDirectory() + "\\"));
                // Excludes the updater, its zip library, every zip and every log, so they are
                // neither backed up nor deleted.
                List<FileInfo> fileList = dir.GetFiles("*.*", SearchOption.AllDirectories).Where(f => f.Name != zipNewFile
                    && !f.Name.StartsWith("LiveUpdate") 
                    && !f.Name.EndsWith(".zip") 
                    && !f.Name.StartsWith("DotNetZip")
                    && !f.Name.EndsWith(".log")).ToList();

                File.Delete("SC_old.zip");

                using (ZipFile zip = new ZipFile())
                {
                    foreach (FileInfo fi in fileList)
                    {
                        WriteLog("Add file " + fi.FullName);
                        // Stripping the current directory makes each entry path relative, so
                        // extracting to .\ puts files back where they were.
                        zip.AddFile(fi.FullName.Replace(Directory.GetCurrentDirectory(), "."));
                    }
                    zip.Save("SC_old.zip");
                }

                // Only steps after the backup exists are in here, so a failure can roll back from
                // SC_old.zip.
                try
                {
                    foreach (FileInfo fi in fileList)
                    {
                        WriteLog("delete file " + fi.FullName);
                        File.Delete(fi.FullName);
                    }
                    using (ZipFile zip = ZipFile.Read(zipNewFile))
                    {
                        WriteLog("Extract zip " + zipNewFile);
                        zip.ExtractAll(@".\", ExtractExistingFileAction.OverwriteSilently);
                    }
                    ProcessStartInfo proc = new ProcessStartInfo("ScreenCopy.exe", "");
                    proc.UseShellExecute = true;
                    proc.WindowStyle = ProcessWindowStyle.Normal;
                    WriteLog("Start process ScreenCopy");
                    Process.Start(proc);
                }
                catch (Exception ex)
                {
                    WriteLog(ex.Message);
                    WriteLog("ReExtract SC_old.zip");
                    using (ZipFile zip = ZipFile.Read("SC_old.zip"))
                    {
                        zip.ExtractAll(@".\", ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                // Reached after success or rollback; if the rollback itself throws, the outer
                // catch skips these deletes and the backup remains.
                WriteLog("delete SC_old.zip " + zipNewFile);
                File.Delete("SC_old.zip");
                File.Delete(zipNewFile);
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
            finally
            {
                if (sw != null)
                {
                    // Closing the writer flushes buffered log lines before the stream is closed.
                    sw.Close();
                }

                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        public static void WriteLog(string _log)
        {
            if (sw != null)
            {
                sw.WriteLine(DateTime.Now.ToString() + ": " + _log);
            }
        }

        public static void KillExistProcess(List<string> _processList)
        {
            Process[] pList = Process.GetProcesses();
            foreach (Process p in pList)
            {
                foreach (string str in _processList)
                {
                    if (p.ProcessName.Contains(str))
                    {
                        // A process that has already exited is skipped, and the loop goes on to
                        // the next name.
                        if (!p.HasExited)
                        {
                            WriteLog("kill " + p.ProcessName);
                            p.Kill();
                            // Waiting ensures the process has ended and released its files before
                            // they are deleted.
                            p.WaitForExit();
                            // Stops checking other names once this process has been killed, so it
                            // is not killed twice.
                            break;
                        }
                    }
                }
            }
        }
    }
}
