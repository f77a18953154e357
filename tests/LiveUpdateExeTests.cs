/*
 * Runs the built LiveUpdate.exe under mono in a fresh temporary folder for each test, seeded with
 * old copies of a.txt and sub/b.txt. Each test then checks the folder contents and
 * Log/UpdateLog.log. The cases are a valid zip, a file that is not a zip, and an argument that is
 * missing or names no file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;
using Xunit;

namespace Tests
{
    /// <summary>
    /// LiveUpdate.exe run as its users run it here, in a scratch folder holding it, DotNetZip.dll
    /// and the files of the old version.
    /// </summary>
    public class LiveUpdateExeTests : IDisposable
    {
        private static readonly string s_built = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The GUID gives each test instance its own folder, so tests never see each other's files.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "LiveUpdateExe" + Guid.NewGuid().ToString("N"));

        public LiveUpdateExeTests()
        {
            Directory.CreateDirectory(Path.Combine(m_folder, "sub"));
            File.Copy(Path.Combine(s_built, "LiveUpdate.exe"), Path.Combine(m_folder, "LiveUpdate.exe"));
            File.Copy(Path.Combine(s_built, "DotNetZip.dll"), Path.Combine(m_folder, "DotNetZip.dll"));
            File.WriteAllText(Path.Combine(m_folder, "a.txt"), "old");
            File.WriteAllText(Path.Combine(m_folder, "sub", "b.txt"), "old");
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        private string Run(string _arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "LiveUpdate.exe " + _arguments)
            {
                WorkingDirectory = m_folder,
                UseShellExecute = false
            };
            // MONO_IOMAP=all lets mono map Windows-style paths, which ignore case and use
            // backslashes, onto this file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // The test fails if the updater is still running after 60 s. The log is read only
                // once the process has exited.
                Assert.True(process.WaitForExit(60000));
            }
            return File.ReadAllText(Path.Combine(m_folder, "Log", "UpdateLog.log"));
        }

        private string Read(string _file)
        {
            return File.ReadAllText(Path.Combine(m_folder, _file));
        }

        [Fact]
        public void GoodZipReplacesTheOldVersionAndStartsIt()
        {
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("a.txt", "new");
                // The empty directory path puts ScreenCopy.exe at the zip root, giving the updater
                // a program to start.
                zip.AddFile(Path.Combine(s_built, "ScreenCopy.exe"), "");
                zip.Save(Path.Combine(m_folder, "update.zip"));
            }

            string log = Run("update.zip");

            Assert.Equal("new", Read("a.txt"));
            Assert.True(File.Exists(Path.Combine(m_folder, "ScreenCopy.exe")));
            // b.txt is not in the zip, so its absence shows that the old version was replaced
            // rather than merged.
            Assert.False(File.Exists(Path.Combine(m_folder, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(m_folder, "update.zip")));
            Assert.False(File.Exists(Path.Combine(m_folder, "SC_old.zip")));
            Assert.Contains("Start process ScreenCopy", log);
            Assert.DoesNotContain("ReExtract", log);
        }

        [Fact]
        public void BrokenZipLeavesTheOldVersion()
        {
            File.WriteAllText(Path.Combine(m_folder, "update.zip"), "not a zip");

            string log = Run("update.zip");

            Assert.Equal("old", Read("a.txt"));
            Assert.Equal("old", Read(Path.Combine("sub", "b.txt")));
            // When extraction fails, the updater puts the saved old version back from SC_old.zip.
            Assert.Contains("ReExtract SC_old.zip", log);
        }

        [Theory]
        [InlineData("", "args.length = 0!")]
        [InlineData("missing.zip", "missing.zip not exist!")]
        public void NothingToUnpackOnlyWritesTheLog(string _arguments, string _line)
        {
            string log = Run(_arguments);

            // The named message must be the only line in the log, and no file may have changed.
            Assert.EndsWith(_line, log.Trim());
            Assert.Single(log.Trim().Split('\n'));
            Assert.Equal("old", Read("a.txt"));
            Assert.Equal("old", Read(Path.Combine("sub", "b.txt")));
        }
    }
}
