using System;
using System.Globalization;
using System.Threading;

namespace Evritra.VantageService.Utilities.ExceptionUtil
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception's type, message and stack, with those of its inner exceptions.
        /// </summary>
        public static string GetStackTrace(this Exception exception)
        {
            return exception?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// The exception's message as the runtime words it for the given culture.
        /// </summary>
        public static string GetTranslatedExceptionMessage(this Exception exception, string culture)
        {
            var current = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                return exception?.Message;
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = current;
            }
        }
    }
}
