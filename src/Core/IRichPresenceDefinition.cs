namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// A destination (activity) that the game offers.
    /// </summary>
    public interface IRichPresenceDefinition
    {
        string id { get; }
        string activity { get; }
    }
}
