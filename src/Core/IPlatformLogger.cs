namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// The game's logger. LogSensitive is for tokens and other secrets.
    /// </summary>
    public interface IPlatformLogger
    {
        void LogVerbose(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogSensitive(string message);
    }
}
