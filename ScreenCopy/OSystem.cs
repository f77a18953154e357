/*
 * Maps the running Windows version to a display name: GetVer builds a "Major.Minor" key from
 * Environment.OSVersion, matches it against the version constants, stores the name in a static
 * field and returns it joined with the full OS version string.
 */
using System;

namespace ScreenCopy
{
    public class OSystem
    {
        private const String Windows2000 = "5.0";

        private const String WindowsXP = "5.1";

        private const String Windows2003 = "5.2";

        private const String Windows2008 = "6.0";

        private const String Windows7 = "6.1";

        private const String Windows8OrWindows81 = "6.2";

        private const String Windows10 = "10.0";


        /// <summary>
        /// Shared static name; GetVer overwrites it on every call, so a value set earlier through
        /// setOSystemName does not survive a GetVer call.
        /// </summary>
        static String OSystemName;

        static String OSystemVerNum;

        public static void setOSystemName(String oSystemName)
        {
            OSystemName = oSystemName;
        }

        public static String GetVer()
        {
            OSystemVerNum = Environment.OSVersion.ToString();

            // The key is built by string concatenation, so version 10.0 gives "10.0" and 6.1 gives
            // "6.1", matching the constants exactly; 6.3 falls to the default.
            switch (Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor)
            {
                case Windows2000:
                    setOSystemName("Windows2000");
                    break;
                case WindowsXP:
                    setOSystemName("WindowsXP");
                    break;
                case Windows2003:
                    setOSystemName("Windows2003");
                    break;
                case Windows2008:
                    setOSystemName("Windows2008");
                    break;
                case Windows7:
                    setOSystemName("Windows7");
                    break;
                case Windows8OrWindows81:
                    setOSystemName("Windows8.OrWindows8.1");
                    break;
                case Windows10:
                    setOSystemName("Windows10");
                    break;
                default:
                    // Unmatched versions keep their numbers in the name, e.g. 6.3 gives "Unknow
                    // Version: 6.3".
                    setOSystemName("Unknow Version: "+ Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor);
                    break;
            }

            // The result has the form name(full version text), e.g. "Windows7(" followed by the
            // OSVersion string and ")".
            return OSystemName + "(" + OSystemVerNum + ")";
        }
    }
}
