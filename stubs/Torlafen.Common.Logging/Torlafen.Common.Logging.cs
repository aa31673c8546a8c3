// Stand-in for the maker's Torlafen.Common.Logging library: the trace interface the view models
// write to, the exception-message helper, and one ITrace over a TraceSource for callers.
namespace Torlafen.Common.Logging
{
    using System;
    using System.Diagnostics;

    public interface ITrace
    {
        TraceSource TraceSource { get; }
        void Info(string message);
        void Warning(string message);
        void Verbose(string message);
        void Error(string message);
    }

    public static class ExceptionMessage
    {
        /// <summary>Gives the message followed by the exception's type and text.</summary>
        public static string Handled(this Exception exception, string message)
            => $"{message} [{exception?.GetType().Name}: {exception?.Message}]";
    }

    /// <summary>An <see cref="ITrace"/> that writes to a <see cref="System.Diagnostics.TraceSource"/>.</summary>
    public class TraceSourceTrace : ITrace
    {
        public TraceSourceTrace(TraceSource traceSource)
        {
            TraceSource = traceSource;
        }

        public TraceSource TraceSource { get; }

        public void Info(string message) => TraceSource.TraceEvent(TraceEventType.Information, 0, message);

        public void Warning(string message) => TraceSource.TraceEvent(TraceEventType.Warning, 0, message);

        public void Verbose(string message) => TraceSource.TraceEvent(TraceEventType.Verbose, 0, message);

        public void Error(string message) => TraceSource.TraceEvent(TraceEventType.Error, 0, message);
    }
}
