/*
 * Routes warning and error reports from static helpers into the MyServices error-handling layer
 * through one shared ErrorReporter. The static Warn methods and the stack-trace loggers forward to
 * that shared reporter. Its overloads pack their strings into an argument array and pass a fixed
 * numeric code to ReportWarning or ReportError. Those methods look up the ErrorInfo for the code
 * and pass it on only when its Behavior is not None.
 */
using System;
using System.Runtime.CompilerServices;

namespace ErrorLogging
{
    internal class Logger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize()
        {
        }

        /// <summary>
        /// Declares no fields of its own, so the single static instance at the bottom of Logger can
        /// serve every static entry point.
        /// </summary>
        public class ErrorReporter : MyServices.ErrorAgent
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public virtual void WriteWarning(string message, string details)
            {
                // Forwards a null exception so that warnings with and without an exception take
                // the same path.
                WriteWarning(message, details, null);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public virtual void WriteWarning(string message, string details, Exception exception)
            {
                // Message comes before details in the array; the detailed variant keeps this order
                // and appends context and extra.
                ReportWarning(3221225479u, exception, new object[2] { message, details });
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public virtual void WriteError(string message, string details)
            {
                WriteError(message, details, null);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public virtual void WriteError(string message, string details, Exception exception)
            {
                // Errors use a different fixed code from warnings and are dispatched through
                // ReportError instead of ReportWarning.
                ReportError(3221225473u, exception, new object[2] { message, details });
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void WriteWarningDetailed(string message, string details, string context, string extra)
            {
                WriteWarningDetailedException(message, details, context, extra, null);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void WriteWarningDetailedException(string message, string details, string context, string extra, Exception exception)
            {
                // Shares the warning code with WriteWarning; only the argument count differs, four
                // here instead of two.
                ReportWarning(3221225479u, exception, new object[4] { message, details, context, extra });
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected internal void ReportWarning(uint errorCode, Exception exception, params object[] args)
            {
                ErrorHandler.Models.ErrorInfo info = MyServices.ErrorAgent.GetErrorInfo(errorCode);
                // When the looked-up behavior is None, the report is dropped and nothing further
                // happens.
                if (info.Behavior != ErrorHandler.Models.ErrorBehavior.None)
                {
                    MyServices.ErrorService.ThrowError(info, args, exception);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected internal void ReportError(uint errorCode, Exception exception, params object[] args)
            {
                ErrorHandler.Models.ErrorInfo info = MyServices.ErrorAgent.GetErrorInfo(errorCode);
                if (info.Behavior != ErrorHandler.Models.ErrorBehavior.None)
                {
                    // Unlike ReportWarning, this hands the info to ThrowInternalError rather than
                    // ThrowError.
                    MyServices.ErrorService.ThrowInternalError(info, args, exception);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string message, string details)
        {
            reporter.WriteWarning(message, details);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WarnWithException(string message, string details, Exception exception)
        {
            reporter.WriteWarning(message, details, exception);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WarnDetailed(string message, string details, string context, string extra)
        {
            reporter.WriteWarningDetailed(message, details, context, extra);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WarnDetailedWithException(string message, string details, string context, string extra, Exception exception)
        {
            reporter.WriteWarningDetailedException(message, details, context, extra, exception);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogStackTrace()
        {
            // Skipping one frame leaves this method out, so the trace starts at the caller; true
            // asks for file and line data where available.
            string stackTrace = new System.Diagnostics.StackTrace(1, true).ToString().Trim();
            // Local time in the current culture's default format, passed in the details slot.
            string time = DateTime.Now.ToString();
            reporter.WriteError(stackTrace, time, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogExceptionStack(Exception exception)
        {
            string stackTrace = new System.Diagnostics.StackTrace(1, true).ToString().Trim();
            string time = DateTime.Now.ToString();
            // The trace is taken from this call site, not from the exception's own stack.
            reporter.WriteError(stackTrace, time, exception);
        }

        /// <summary>
        /// Created by the static initializer before any static member of Logger runs, and shared by
        /// every call.
        /// </summary>
        private static ErrorReporter reporter = new ErrorReporter();
    }
}
