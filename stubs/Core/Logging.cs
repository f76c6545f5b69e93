// Stand-in for the Welririx.Core framework (not the real one): named loggers writing to appenders.
using System;
using System.Collections.Generic;
using System.IO;
using Welririx.Core.Logging.Appender;
using Welririx.Core.Logging.Layout;

namespace Welririx.Core.Logging
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }

    public interface ILog
    {
        object Logger { get; }
        void Warn(string message);
        void Error(string message);
    }

    public static class LogService
    {
        private static readonly Dictionary<string, ILog> _loggers = new Dictionary<string, ILog>();

        /// <summary>One logger per name, created on first use.</summary>
        public static ILog GetLogger(string loggerName)
        {
            lock (_loggers)
            {
                ILog log;
                if (!_loggers.TryGetValue(loggerName, out log))
                {
                    log = new Logger.DefaultLogger(loggerName);
                    _loggers[loggerName] = log;
                }
                return log;
            }
        }
    }

    public class Logger
    {
        public class DefaultLogger : ILog
        {
            private readonly List<IAppender> _appenders = new List<IAppender>();

            public DefaultLogger(string name)
            {
                Name = name;
                LogLevel = LogLevel.Warn;
            }

            public string Name { get; private set; }
            public LogLevel LogLevel { get; set; }
            public object Logger { get { return this; } }

            public void AddAppender(IAppender appender)
            {
                lock (_appenders) _appenders.Add(appender);
            }

            public void Warn(string message) { Write(LogLevel.Warn, message); }
            public void Error(string message) { Write(LogLevel.Error, message); }

            private void Write(LogLevel level, string message)
            {
                if (level < LogLevel) return;
                lock (_appenders)
                {
                    foreach (var appender in _appenders) appender.Append(Name, level, message);
                }
            }
        }
    }
}

namespace Welririx.Core.Logging.Layout
{
    public interface ILayout
    {
        string Format(string loggerName, LogLevel level, string message);
    }

    /// <summary>One line per message: time, level, logger and text.</summary>
    public class ResultLayout : ILayout
    {
        public string Format(string loggerName, LogLevel level, string message)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}]{3}", DateTime.Now, level.ToString().ToUpperInvariant(), loggerName, message);
        }
    }
}

namespace Welririx.Core.Logging.Appender
{
    public interface IAppender
    {
        void Append(string loggerName, LogLevel level, string message);
    }

    /// <summary>Appends to FileName; with RollingMode.Date a file last written on an earlier day is
    /// first renamed with that day's date.</summary>
    public class RollingFileAppender : IAppender
    {
        public enum RollingMode
        {
            None,
            Date
        }

        public string FileName { get; set; }
        public RollingMode RollingStyle { get; set; }
        public ILayout Layout { get; set; }

        public void Append(string loggerName, LogLevel level, string message)
        {
            var file = new FileInfo(FileName);
            if (RollingStyle == RollingMode.Date && file.Exists && file.LastWriteTime.Date < DateTime.Today)
            {
                file.MoveTo(FileName + "." + file.LastWriteTime.ToString("yyyyMMdd"));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
            File.AppendAllText(FileName, (Layout == null ? message : Layout.Format(loggerName, level, message)) + Environment.NewLine);
        }
    }
}
