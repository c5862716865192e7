/*
 * Formats a reported error, writes it to standard error with any exception appended, and throws
 * SITEException only when the error's behaviour is Throw; otherwise the call returns after
 * logging.
 */
using System;
using System.Runtime.CompilerServices;
using ErrorHandler.Models;

namespace MyServices
{
    /// <summary>
    /// Writes reported errors to standard error, and throws those whose behaviour says so.
    /// </summary>
    internal class ErrorService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ThrowError(ErrorInfo info, object[] args, Exception exception)
        {
            // For Name "Warning", Code 0xC0000007 and args {"disk", 3}, this gives "Warning
            // 0xC0000007: disk | 3".
            string message = string.Format("{0} 0x{1:X8}: {2}", info.Name, info.Code, string.Join(" | ", args));
            Console.Error.WriteLine(exception == null ? message : message + Environment.NewLine + exception);
            if (info.Behavior == ErrorBehavior.Throw)
            {
                // The original exception is kept as the inner exception.
                throw new SITEException(message, exception);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ThrowInternalError(ErrorInfo info, object[] args, Exception exception)
        {
            // Forwards unchanged, so logging and throwing follow the same rules.
            ThrowError(info, args, exception);
        }
    }
}
