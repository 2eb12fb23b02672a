using System;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;

namespace TorlaRex.Core.Logging
{
    /// <summary>
    /// Writes log messages as timestamped lines to a daily file in one folder.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _directory;
        private readonly LogLevel _minimumLevel;
        private readonly object _gate = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLoggerProvider" /> class.
        /// </summary>
        /// <param name="directory">The folder of the log files; created when missing.</param>
        /// <param name="minimumLevel">The lowest level that is written.</param>
        public FileLoggerProvider(string directory, LogLevel minimumLevel)
        {
            _directory = directory;
            _minimumLevel = minimumLevel;
        }

        /// <inheritdoc />
        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        /// <inheritdoc />
        public void Dispose()
        {
        }

        /// <summary>
        /// Appends one line to today's log file.
        /// </summary>
        /// <param name="level">The level of the message.</param>
        /// <param name="category">The category of the logger.</param>
        /// <param name="message">The formatted message.</param>
        /// <param name="exception">The exception, if any.</param>
        private void Write(LogLevel level, string category, string message, Exception? exception)
        {
            // One timestamp feeds both the line and the file name, so a message written just
            // before midnight lands in the file of the day its line shows.
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + level + "] " + category + ": " + message
                + (exception is null ? string.Empty : Environment.NewLine + exception)
                + Environment.NewLine;
            // One file per local day, named "torlarex-" plus eight date digits and ".log"; every
            // logger of this provider appends to it.
            string filePath = Path.Combine(_directory, "torlarex-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            // Serialises appends from all categories and threads, so lines never interleave within
            // the file.
            lock (_gate)
            {
                try
                {
                    // Runs on every write, so a log folder deleted while the reader runs is
                    // recreated. It does nothing when the folder exists.
                    Directory.CreateDirectory(_directory);
                    File.AppendAllText(filePath, line);
                }
                catch (IOException)
                {
                    // Logging must never break the reader.
                }
            }
        }

        /// <summary>
        /// The logger of one category.
        /// </summary>
        private sealed class FileLogger : ILogger
        {
            private readonly FileLoggerProvider _provider;
            private readonly string _category;

            public FileLogger(FileLoggerProvider provider, string category)
            {
                _provider = provider;
                _category = category;
            }

            /// <summary>
            /// Scopes are not supported; a null scope is allowed by the interface.
            /// </summary>
            public IDisposable? BeginScope<TState>(TState state)
                where TState : notnull => null;

            /// <summary>
            /// None is the highest level and would pass any minimum, so it is excluded explicitly.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _provider._minimumLevel;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (IsEnabled(logLevel))
                {
                    _provider.Write(logLevel, _category, formatter(state, exception), exception);
                }
            }
        }
    }
}
