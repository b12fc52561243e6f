/*
 * Passes log4net warnings to code subscribed to the static OnWarning event. Each warning arrives
 * as the rendered message, a line break, and the most specific exception message, or an empty
 * string when there is no exception.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using System;

namespace _3DML.Api
{
    public class _3DMLLoggerAppender : AppenderSkeleton
    {
        /// <summary>
        /// Handler for warning messages
        /// </summary>
        public static event Action<string> OnWarning = delegate { };

        protected override void Append(LoggingEvent loggingEvent)
        {
            try
            {
                string message = loggingEvent.RenderedMessage;
                string exceptionMessage = GetExceptionMessage(loggingEvent);

                // Only the Warn level itself is forwarded; Error and every other level are dropped
                // here.
                if (loggingEvent.Level == Level.Warn)
                {
                    OnWarning(message + Environment.NewLine + exceptionMessage);
                }

            }
            catch (Exception ex)
            {
                // Exceptions from subscribers are reported to log4net's error handler, so
                // appending never throws into the logging call.
                ErrorHandler.Error("An error occurred while adding new server message.", ex);
            }
        }


        private static string GetExceptionMessage(LoggingEvent loggingEvent)
        {
            string exceptionMessage = string.Empty;
            if (loggingEvent.ExceptionObject != null)
            {
                exceptionMessage = loggingEvent.ExceptionObject.Message;
                // An inner exception's message replaces the outer one. For example, an outer "load
                // failed" that wraps "file locked" yields "file locked".
                if (loggingEvent.ExceptionObject.InnerException != null)
                    exceptionMessage = loggingEvent.ExceptionObject.InnerException.Message;
            }
            return exceptionMessage;
        }

    }
}
