/*
 * Routes Microsoft.Extensions.Logging output to ConEx. Every category gets a new stateless
 * ConsoleLogger, which formats the message with the caller's formatter and picks a ConEx method by
 * level. Any exception is printed after the message.
 */
using IxvoNo.Internal.CommandLine;
using Microsoft.Extensions.Logging;

namespace IxvoNo.Internal.LogProviders;

/// <summary>Loggers that write through <see cref="ConEx"/>, coloured by level.</summary>
public class ConsoleLogProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ConsoleLogger();

    public void Dispose()
    {
    }

    class ConsoleLogger : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level but None is enabled here, so Trace and Debug messages are printed too.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            string message = formatter(state, exception);
            switch (logLevel)
            {
                // Error and Critical go to Error. Trace, Debug and Information fall through to
                // Info.
                case >= LogLevel.Error:
                    ConEx.Error(message);
                    break;
                case LogLevel.Warning:
                    ConEx.Warn(message);
                    break;
                default:
                    ConEx.Info(message);
                    break;
            }

            if (exception is not null) ConEx.Exception(exception);
        }
    }
}
