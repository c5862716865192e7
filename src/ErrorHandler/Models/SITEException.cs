using System;
using System.Runtime.CompilerServices;

namespace ErrorHandler.Models
{
    /// <summary>
    /// An error that has been reported and is handed on to the caller.
    /// </summary>
    public class SITEException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SITEException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
