// Stand-in for LaunchDarkly.Logging and its Microsoft.Extensions.Logging adapter (not served by
// NuGet here), written from the FeatureFlag part's calls.
using System;
using Microsoft.Extensions.Logging;

namespace LaunchDarkly.Logging
{
    public interface ILogAdapter
    {
        Logger Logger(string name);
    }

    public sealed class Logger
    {
        private readonly Action<string> _info;
        private readonly Action<string> _warn;

        internal Logger(Action<string> info, Action<string> warn)
        {
            _info = info;
            _warn = warn;
        }

        public void Info(string message) => _info(message);

        public void Warn(string message) => _warn(message);
    }

    public static class Logs
    {
        /// <summary>
        /// Writes to the standard error stream, so a program's own output stays its own.
        /// </summary>
        public static ILogAdapter ToConsole { get; } = new ConsoleAdapter();

        private sealed class ConsoleAdapter : ILogAdapter
        {
            public Logger Logger(string name) => new Logger(
                message => Console.Error.WriteLine($"[{name}] INFO: {message}"),
                message => Console.Error.WriteLine($"[{name}] WARN: {message}"));
        }
    }

    public static class LdMicrosoftLogging
    {
        /// <summary>
        /// Hands every log line on to the given Microsoft.Extensions.Logging factory.
        /// </summary>
        public static ILogAdapter Adapter(this ILoggerFactory loggerFactory) => new MicrosoftLoggingAdapter(loggerFactory);

        private sealed class MicrosoftLoggingAdapter : ILogAdapter
        {
            private readonly ILoggerFactory _loggerFactory;

            public MicrosoftLoggingAdapter(ILoggerFactory loggerFactory)
            {
                _loggerFactory = loggerFactory;
            }

            public Logger Logger(string name)
            {
                var logger = _loggerFactory.CreateLogger(name);
                return new Logger(message => logger.LogInformation(message), message => logger.LogWarning(message));
            }
        }
    }
}
