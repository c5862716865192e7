using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ErrorHandler.Models;

namespace MyServices
{
    /// <summary>
    /// Knows each error code that the loggers report and how it is handled.
    /// </summary>
    internal class ErrorAgent
    {
        private static Dictionary<uint, ErrorInfo> errorInfos = new Dictionary<uint, ErrorInfo>
        {
            { 0xC0000001u, new ErrorInfo { Code = 0xC0000001u, Name = "Error", Behavior = ErrorBehavior.Throw } },
            { 0xC0000007u, new ErrorInfo { Code = 0xC0000007u, Name = "Warning", Behavior = ErrorBehavior.Log } }
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ErrorInfo GetErrorInfo(uint errorCode)
        {
            return errorInfos[errorCode];
        }
    }
}
