using System;
using System.IO;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Empower.Module.Logging
{
    public static class Logging
    {
        /// <summary>
        /// Logs to fileName in the folder path, with its environment variables expanded (and its '\' read as the
        /// platform's separator); the folder is made when missing.
        /// </summary>
        public static void ConfigureLogging(string path, string fileName)
        {
            // Environment variables are expanded first, then each '\' becomes the platform
            // separator, so a Windows-style path also works where '/' is the separator.
            string folder = Environment.ExpandEnvironmentVariables(path).Replace('\\', Path.DirectorySeparatorChar);
            // MinimalLock opens the file only for each write, so other processes can open the log
            // between writes.
            var appender = new FileAppender
            {
                File = Path.Combine(folder, fileName),
                Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline"),
                LockingModel = new FileAppender.MinimalLock()
            };
            // Must follow the property settings. Each call adds one more appender to the root
            // logger.
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }
    }
}
