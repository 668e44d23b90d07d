namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// The user's current destination, its state text and party.
    /// </summary>
    public class RichPresenceRuntimeInstance
    {
        public IRichPresenceDefinition definition { get; set; }
        public string state { get; set; }
        public RichPresencePartyInfo partyInfo { get; set; }
    }

    public class RichPresencePartyInfo
    {
        public string groupId { get; set; }
        public int currentUsers { get; set; }
        public string joinKey { get; set; }
    }
}
