using System;
using Steamworks;

namespace SolmeNex.Platform.Steam
{
    internal static class Helpers
    {
        /// <summary>
        /// Sets a rich presence key, throwing when Steam refuses it (such as a key or value over
        /// Steam's length limits).
        /// </summary>
        public static void SetRichPresenceKeyChecked(string key, string value)
        {
            if (!SteamFriends.SetRichPresence(key, value))
            {
                throw new ArgumentException($"Steam refused rich presence key \"{key}\" with value \"{value}\"");
            }
        }
    }
}
