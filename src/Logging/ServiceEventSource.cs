/*
 * Publishes the service's informational, warning and error messages as ETW events through one
 * shared EventSource instance, passing each message through TruncateStringForLogging before
 * writing.
 */
using System.Diagnostics.Tracing;
using RennoVan.Extensions;
using System.IO;
using System.Runtime.CompilerServices;

namespace RennoVan.Logging
{
    [EventSource(Name = "Obnotro-RennoVan-Service")]
    public sealed class ServiceEventSource : EventSource
    {
        /// <summary>
        /// The single instance every caller uses; the private constructor keeps it the only one.
        /// </summary>
        public static readonly ServiceEventSource Log = new ServiceEventSource();

        private ServiceEventSource()
        { }

        [Event(1, Message = "Information='{0}'", Level = EventLevel.Informational, Channel = EventChannel.Operational)]
        public void Information(string message)
        {
            WriteEvent(1, message.TruncateStringForLogging());
        }

        [Event(2, Message = "Warning='{0}'", Level = EventLevel.Warning, Channel = EventChannel.Operational)]
        public void Warning(string message)
        {
            WriteEvent(2, message.TruncateStringForLogging());
        }

        /// <summary>
        /// The compiler fills file, lineNumber and method at each call site; only the file name
        /// without its directory is written, and the WriteEvent arguments follow the order of the
        /// Message placeholders.
        /// </summary>
        [Event(3, Message = "File='{0}' Method='{1}' LineNumber='{2}' Exception='{3}'", Level = EventLevel.Error, Channel = EventChannel.Operational)]
        public void Error(string message, [CallerFilePath] string file = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string method = null)
        {
            string tmpFile = Path.GetFileName(file);
            WriteEvent(3, tmpFile, method, lineNumber, message.TruncateStringForLogging());
        }
    }
}
