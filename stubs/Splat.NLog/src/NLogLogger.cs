// Stand-in for Splat.NLog (not served): a Splat ILogger that writes through an NLog logger.
// Only what the app uses: the constructor over an NLog.Logger and Splat's ILogger members.
using System;
using System.ComponentModel;

namespace Splat
{
    public sealed class NLogLogger : ILogger
    {
        private readonly NLog.Logger logger;

        public NLogLogger(NLog.Logger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The lowest level NLog has switched on for this logger.
        /// </summary>
        public LogLevel Level
        {
            get
            {
                if (logger.IsDebugEnabled) return LogLevel.Debug;
                if (logger.IsInfoEnabled) return LogLevel.Info;
                if (logger.IsWarnEnabled) return LogLevel.Warn;
                if (logger.IsErrorEnabled) return LogLevel.Error;
                return LogLevel.Fatal;
            }
        }

        public void Write([Localizable(false)] string message, LogLevel logLevel)
        {
            logger.Log(ToNLog(logLevel), message);
        }

        public void Write(Exception exception, [Localizable(false)] string message, LogLevel logLevel)
        {
            logger.Log(ToNLog(logLevel), exception, message);
        }

        public void Write([Localizable(false)] string message, [Localizable(false)] Type type, LogLevel logLevel)
        {
            NLog.LogManager.GetLogger(type.FullName).Log(ToNLog(logLevel), message);
        }

        public void Write(Exception exception, [Localizable(false)] string message, [Localizable(false)] Type type, LogLevel logLevel)
        {
            NLog.LogManager.GetLogger(type.FullName).Log(ToNLog(logLevel), exception, message);
        }

        private static NLog.LogLevel ToNLog(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug: return NLog.LogLevel.Debug;
                case LogLevel.Info: return NLog.LogLevel.Info;
                case LogLevel.Warn: return NLog.LogLevel.Warn;
                case LogLevel.Error: return NLog.LogLevel.Error;
                default: return NLog.LogLevel.Fatal;
            }
        }
    }
}
