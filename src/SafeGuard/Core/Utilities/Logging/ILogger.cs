namespace SafeGuard.Core.Utilities.Logging
{
    /// <summary>
    /// The log that a caller hands in; every method that takes one accepts null and then logs
    /// nothing, so the library itself holds no implementation.
    /// </summary>
    public interface ILogger
    {
        void Write(Loglevel level, string component, string method, string message);
        void Write(Loglevel level, string message);
    }
}
