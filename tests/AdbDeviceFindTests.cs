/*
 * Tests AdbDeviceFind.EnumUsbDevice and PublicTools.IsAdbEnviromentOk by setting process
 * environment variables before each call. Dispose restores those variables after every test and
 * deletes the temporary device file. Because the environment is shared by the whole process, this
 * relies on the assembly-wide switch in ScPropertyTests that turns off parallel test runs.
 */
using System;
using System.IO;
using ScreenCopy;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Devices are attached through the NativeUsbLib stand-in's file, and the adb stand-in answers
    /// from the test output's adb folder, put on PATH or left off it.
    /// </summary>
    public class AdbDeviceFindTests : IDisposable
    {
        /// <summary>
        /// PATH is captured once, so each Attach builds PATH from the original value and never from
        /// a PATH already prefixed by an earlier test.
        /// </summary>
        private static readonly string s_path = Environment.GetEnvironmentVariable("PATH");
        private static readonly string s_adbFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb");
        private readonly string m_devicesFile = Path.GetTempFileName();

        private void Attach(string _devices, string _phoneManufacturer, bool _adbFound)
        {
            File.WriteAllText(m_devicesFile, _devices);
            Environment.SetEnvironmentVariable("NATIVEUSBLIB_DEVICES", _devices == null ? null : m_devicesFile);
            Environment.SetEnvironmentVariable("ADB_STUB_MANUFACTURER", _phoneManufacturer);
            Environment.SetEnvironmentVariable("PATH", _adbFound ? s_adbFolder + Path.PathSeparator + s_path : s_path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NATIVEUSBLIB_DEVICES", null);
            Environment.SetEnvironmentVariable("ADB_STUB_MANUFACTURER", null);
            Environment.SetEnvironmentVariable("PATH", s_path);
            File.Delete(m_devicesFile);
        }

        /// <summary>
        /// Each row gives a device line (manufacturer, description, product), the manufacturer adb
        /// reports (null for none), whether adb is on PATH, and the expected result. For example,
        /// the second row has an ADB interface on USB but no phone reported by adb, and expects
        /// NO_DEVICE.
        /// </summary>
        [Theory]
        [InlineData("Obvatix,Android ADB Interface,Phone", "obvatix", true, AdbDeviceFind.FindResult.BS_PHONE)]
        [InlineData("Obvatix,Android ADB Interface,Phone", null, true, AdbDeviceFind.FindResult.NO_DEVICE)]
        [InlineData("Obvatix,Android ADB Interface,Phone", "obvatix", false, AdbDeviceFind.FindResult.MISS_ADBDRIVER)]
        [InlineData("Obvatix,USB Mass Storage Device,Phone", "obvatix", true, AdbDeviceFind.FindResult.USB_DBG_CLOSED)]
        [InlineData("Obvatix,,Phone", "obvatix", true, AdbDeviceFind.FindResult.MISS_ADBDRIVER)]
        [InlineData("Xiaomi,Android Phone,Mi", "xiaomi", true, AdbDeviceFind.FindResult.FAKE_BS)]
        [InlineData(null, null, true, AdbDeviceFind.FindResult.NO_DEVICE)]
        public void EnumUsbDeviceJudgesWhatIsAttached(string _devices, string _phoneManufacturer, bool _adbFound, AdbDeviceFind.FindResult _expected)
        {
            Attach(_devices, _phoneManufacturer, _adbFound);

            Assert.Equal(_expected, AdbDeviceFind.EnumUsbDevice());
        }

        [Fact]
        public void AdbEnvironmentIsOkOnlyWhereAdbAnswers()
        {
            // No devices are needed here; only PATH differs between the two checks.
            Attach(null, null, true);
            Assert.True(PublicTools.IsAdbEnviromentOk());

            Attach(null, null, false);
            Assert.False(PublicTools.IsAdbEnviromentOk());
        }
    }
}
