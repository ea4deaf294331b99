/*
 * Wraps an ILogger so that each Log call is written to an in-memory buffer and also forwarded to
 * the wrapped logger. GetLog returns the buffered text. After Dispose, GetLog returns an empty
 * string.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Text;

namespace Elvavex.Common
{
    public class PartialLogger<T> : ILogger<T>, IDisposable
    {
        private ILogger<T> logger;
        private StringBuilder sb;

        public PartialLogger(ILogger<T> logger)
        {
            this.logger = logger;
            sb = new StringBuilder();
        }

        public IDisposable BeginScope<TState>(TState state) => logger.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => logger.IsEnabled(logLevel);
        
        public void Log<TState>(LogLevel logLevel,
                                EventId eventId,
                                TState state,
                                Exception exception,
                                Func<TState, Exception, string> formatter)
        {
            // If no formatter is given, a fallback builds a line with the time, level, state text
            // and exception message. The inner logger then receives this same formatter.
            if(formatter == null)
                formatter = (s, e) => $"{DateTime.Now:HH:mm:ss} [{logLevel.ToString()}] {state.ToString()} {exception?.Message}";
            // The entry is buffered first, then forwarded.
            sb.AppendLine(formatter.Invoke(state, exception));
            logger.Log<TState>(logLevel, eventId, state, exception, formatter);
        }

        public void Dispose()
        {
            sb.Clear();
            sb = null;
        }

        /// <summary>
        /// The null check covers the state after Dispose.
        /// </summary>
        public string GetLog() => sb?.ToString() ?? String.Empty;
    }
}
