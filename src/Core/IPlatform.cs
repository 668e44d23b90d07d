using System;

namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// A store platform that the game runs on, behind one platform-neutral surface.
    /// </summary>
    public interface IPlatform : IDisposable
    {
        string displayName { get; }
        string key { get; }
        Vendor vendor { get; }
        IPlatformUser user { get; }
        IPlatformEntitlements entitlements { get; }

        /// <summary>
        /// Raised when the platform asks the game to go to a destination, with its join key.
        /// </summary>
        event Action<IRichPresenceDefinition, string> destinationRequestedEvent;

        void Tick(float deltaTime);
        string GetAppVersion();
        void SetRichPresenceStatus(RichPresenceRuntimeInstance status);
        void ClearRichPresenceStatus();
        (IRichPresenceDefinition destination, string joinKey) GetDestination();
    }
}
