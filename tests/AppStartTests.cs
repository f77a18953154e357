/*
 * Checks that the compiled WPF resources of the ScreenCopy assembly hold mainwindow.baml under its
 * bare name, with no folder prefix.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using ScreenCopy;
using Xunit;

namespace Tests
{
    public class AppStartTests
    {
        [Fact]
        public void StartupUriPageLiesAtTheRootOfTheResources()
        {
            List<string> keys = new List<string>();
            // WirelessCtrl is used only to reach the ScreenCopy assembly.
            using (Stream stream = typeof(WirelessCtrl).Assembly.GetManifestResourceStream("ScreenCopy.g.resources"))
            using (ResourceReader reader = new ResourceReader(stream))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    keys.Add((string)entry.Key);
                }
            }
            Assert.Contains("mainwindow.baml", keys);
        }
    }
}
