namespace SafeGuard.Core.Utilities.Logging
{
    /// <summary>
    /// The levels that the library's log lines are written at.
    /// </summary>
    public enum Loglevel
    {
        Info,
        Information,
        Medium,
        Error,
        ERROR
    }
}
