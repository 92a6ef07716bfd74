/*
 * Formats an exception and its InnerException chain into one string for logging, outermost first,
 * each with its type, message and stack trace.
 */
using System;
using System.Text;

namespace Brimerel.Xcalibur.Service.Module.ViExtension
{
    public static class ExceptionExtensions
    {
        public static string ToMessageAndCompleteStacktrace(this Exception exception)
        {
            Exception current = exception;

            var error = new StringBuilder();
            // Only InnerException is followed, so for an AggregateException just its first inner
            // exception is listed; a null argument gives an empty string.
            while (current != null)
            {
                error.AppendLine();
                error.AppendLine("Exception type: " + current.GetType().FullName);
                error.AppendLine("Message       : " + current.Message);
                error.AppendLine("Stacktrace:");
                error.AppendLine(current.StackTrace);
                current = current.InnerException;
            }

            return error.ToString();
        }
    }
}
