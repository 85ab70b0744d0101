/*
 * Sets up log4net in code on the root logger of the default repository. Configure attaches a
 * console appender, sets the root level and publishes the process id as the global "pid" property
 * that the shared pattern prints. AddFileAppenders and AddAppender attach further outputs. Each
 * public method marks the repository as configured, and throws InvalidOperationException when the
 * repository is not a log4net Hierarchy. File output goes to a text log, named after the entry
 * assembly, that rolls by date and by size.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using System.Reflection;
using System.IO;

namespace ClickShare.Helpers
{
    public static class Logger
    {
        private enum LogType
        {
            Text,
            Json
        }

        /// <summary>
        /// Prints the date day-first with ten-thousandths of a second, then the "pid" global
        /// property, the level, the logger name, any exception and the message.
        /// </summary>
        private const string Pattern = "%date{dd.MM.yyyy HH:mm:ss.ffff} [%property{pid}] %level %logger%exception - %message%newline";

        public static void Configure(Level level)
        {
            if (LogManager.GetRepository() is log4net.Repository.Hierarchy.Hierarchy repository)
            {
                repository.Root.AddAppender(GetConsoleAppender());
                repository.Root.Level = level;
                repository.Configured = true;
            }
            else
                throw new InvalidOperationException("The log manager repository can't be found!");

            // The pattern's %property{pid} is looked up when each event is rendered, so setting it
            // after the console appender is attached still puts the id on every line.
            log4net.GlobalContext.Properties["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        public static void AddFileAppenders(string path = null)
        {
            if (LogManager.GetRepository() is log4net.Repository.Hierarchy.Hierarchy repository)
            {
                repository.Root.AddAppender(GetLogFileAppender(path));
                repository.Configured = true;
            }
            else
                throw new InvalidOperationException("The log manager repository can't be found!");
        }

        public static void AddAppender(log4net.Appender.IAppender appender)
        {
            if (LogManager.GetRepository() is log4net.Repository.Hierarchy.Hierarchy repository)
            {
                repository.Root.AddAppender(appender);
                repository.Configured = true;
            }
            else
                throw new InvalidOperationException("The log manager repository can't be found!");
        }

        private static FileAppender GetLogFileAppender(string path = null)
        {
            var fullpath = GetLogPath(path, LogType.Text);
            PatternLayout defaultPatternLayout = GetDefaultPatternLayout( Pattern);
            // Composite rolling starts a new file when the yyyyMMdd date changes or the file
            // passes 10MB, and keeps at most 30 backups. PreserveLogFileNameExtension puts the
            // roll suffix before ".log" instead of after it.
            RollingFileAppender rollingFileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = fullpath,
                Layout = defaultPatternLayout,
                MaximumFileSize = "10MB",
                MaxSizeRollBackups = 30,
                ImmediateFlush = true,
                RollingStyle = RollingFileAppender.RollingMode.Composite,
                DatePattern = "yyyyMMdd",
                PreserveLogFileNameExtension = true
            };
            // log4net applies these property settings and opens the file only in ActivateOptions,
            // so it must run before the appender is returned and attached.
            rollingFileAppender.ActivateOptions();
            return rollingFileAppender;
        }

        private static IAppender GetConsoleAppender()
        {
            var defaultPatternLayout = GetDefaultPatternLayout(Pattern);

            var consoleAppender = new ConsoleAppender();
            consoleAppender.Layout = defaultPatternLayout;
            consoleAppender.ActivateOptions();
            return consoleAppender;
        }

        private static PatternLayout GetDefaultPatternLayout(string pattern)
        {
            var defaultPatternLayout = new PatternLayout
            {
                ConversionPattern = pattern,
            };
            defaultPatternLayout.ActivateOptions();

            return defaultPatternLayout;
        }

        /// <summary>
        /// With a null or empty base and an entry assembly App.exe, the result is
        /// ".\Logs\Text\App.exe.log", which is relative to the current working directory. With a
        /// base path, fixed subfolders are placed under it. GetLogFileAppender passes LogType.Text,
        /// so that path ends in ".log".
        /// </summary>
        private static string GetLogPath(string basePath, LogType type)
        {
            var extension = type == LogType.Json ? "json" : "log";
            var fileName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            if (string.IsNullOrEmpty(basePath))
            {
                return Path.Combine(@".\Logs", "Text", $"{fileName}.{extension}");
            }
            return Path.Combine(basePath, @"Melvorix\Beam Client\Logs", "Text", $"{fileName}.{extension}");
        }
    }
}
