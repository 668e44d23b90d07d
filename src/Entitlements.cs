using SolmeNex.Platform.Core;

namespace SolmeNex.Platform.Steam
{
    /// <summary>
    /// Steam entitlements. Ownership of the app itself is checked when SteamAPI initializes.
    /// </summary>
    internal class Entitlements : IPlatformEntitlements
    {
        internal Entitlements(PlatformInitParams initParams)
        {
        }
    }
}
