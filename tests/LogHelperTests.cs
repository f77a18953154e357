/*
 * Sets the current directory to the test's base folder and initializes LogHelper. It then logs one
 * tagged line at each of three levels and checks that Log/ScreenCopy.log holds each line with its
 * level name.
 */
using System;
using System.IO;
using ScLog;
using Xunit;

namespace Tests
{
    public class LogHelperTests
    {
        [Fact]
        public void ShippedConfigSendsEveryLevelToTheLogFile()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(folder);
            LogHelper.InitLog();
            // A fresh mark ensures lines left in the file by earlier runs can't satisfy the
            // assertions.
            string mark = Guid.NewGuid().ToString("N");

            LogHelper.dbg("dbg " + mark);
            LogHelper.war("war " + mark);
            LogHelper.err("err " + mark);

            string text;
            // FileShare.ReadWrite lets the file open while the logger still holds it for writing.
            using (FileStream fs = new FileStream(Path.Combine(folder, "Log", "ScreenCopy.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                text = new StreamReader(fs).ReadToEnd();
            }
            string[] lines = text.Split('\n');
            Assert.Contains(lines, l => l.Contains("DEBUG") && l.Contains("dbg " + mark));
            Assert.Contains(lines, l => l.Contains("WARN") && l.Contains("war " + mark));
            Assert.Contains(lines, l => l.Contains("ERROR") && l.Contains("err " + mark));
        }
    }
}
