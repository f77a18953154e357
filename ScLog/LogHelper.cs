/*
 * Routes debug, warning and error text to one shared static log4net logger, whose output follows
 * the settings InitLog loads from log4net.config.
 */
namespace ScLog
{
    using System.IO;
    using System.Reflection;
    using log4net;
    using log4net.Config;

    public static class LogHelper
    {
        /// <summary>
        /// The logger is named after LogHelper itself, so every entry carries that name rather than
        /// the caller's.
        /// </summary>
        static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void InitLog()
        {
            // A：初始化 log4net 的配置文件
            XmlConfigurator.ConfigureAndWatch(new FileInfo("log4net.config"));
        }
        public static void dbg(string message)
        {
            log.Debug(message);
        }
        public static void war(string message)
        {
            log.Warn(message);
        }
        public static void err(string message)
        {
            log.Error(message);
        }
    }
}
