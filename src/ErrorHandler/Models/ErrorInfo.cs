namespace ErrorHandler.Models
{
    /// <summary>
    /// How a reported error code is handled.
    /// </summary>
    internal enum ErrorBehavior
    {
        None,
        Log,
        Throw
    }

    /// <summary>
    /// What an error code is and how it is handled.
    /// </summary>
    internal class ErrorInfo
    {
        public uint Code;
        public string Name;
        public ErrorBehavior Behavior;
    }
}
