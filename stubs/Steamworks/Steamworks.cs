// Stand-in for the Steam client and its Steamworks.NET wrapper: no registry serves Steamworks.NET
// and no Steam client runs here. It holds only the members SolmeNex.Platform.Steam calls, keeps the
// signed-in user's state in memory, and lets tests set that state through SteamStandIn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Steamworks
{
    /// <summary>
    /// The stand-in's state: the signed-in user, the apps the account owns, the queued callbacks.
    /// Tests set it here and call Reset between tests.
    /// </summary>
    public static class SteamStandIn
    {
        public static ulong steamId;
        public static string personaName;
        public static string uiLanguage;
        public static int appBuildId;
        /// <summary>
        /// The result that the next web API ticket responses carry.
        /// </summary>
        public static EResult ticketResult;
        /// <summary>
        /// The achievements that the app defines on Steam.
        /// </summary>
        public static HashSet<string> achievementDefinitions;
        public static bool isRunning { get; internal set; }
        public static IReadOnlyDictionary<string, string> richPresence => richPresenceKeys;
        public static IReadOnlyDictionary<HAuthTicket, byte[]> webApiTickets => liveTickets;

        internal static uint appId;
        internal static string launchQuery;
        internal static SteamAPIWarningMessageHook_t warningHook;
        internal static Dictionary<string, string> richPresenceKeys;
        internal static Dictionary<HAuthTicket, byte[]> liveTickets;
        internal static uint lastTicket;
        internal static HashSet<string> unlockedAchievements;
        internal static List<string> unstoredAchievements;
        internal static List<ICallback> handlers;
        internal static List<object> queue;
        private static HashSet<uint> ownedAppIds;

        static SteamStandIn() => Reset();

        public static void Reset()
        {
            steamId = 76561197960287930;
            personaName = "Player";
            uiLanguage = "english";
            appBuildId = 1;
            ticketResult = EResult.k_EResultOK;
            achievementDefinitions = new HashSet<string>();
            isRunning = false;
            appId = 0;
            launchQuery = "";
            warningHook = null;
            richPresenceKeys = new Dictionary<string, string>();
            liveTickets = new Dictionary<HAuthTicket, byte[]>();
            unlockedAchievements = new HashSet<string>();
            unstoredAchievements = new List<string>();
            handlers = new List<ICallback>();
            queue = new List<object>();
            ownedAppIds = new HashSet<uint>();
        }

        /// <summary>
        /// Steam is an app store: the account owns no app until a test says so.
        /// </summary>
        public static void SetAppOwned(uint ownedAppId) => ownedAppIds.Add(ownedAppId);

        internal static bool Owns(uint ownedAppId) => ownedAppIds.Contains(ownedAppId);

        /// <summary>
        /// Sets the launch query, such as "id=lobby&amp;joinKey=abc". While the game runs this is a
        /// steam://run link arriving, so NewUrlLaunchParameters_t is queued.
        /// </summary>
        public static void SetLaunchQuery(string query)
        {
            launchQuery = query;
            if (isRunning) Post(new NewUrlLaunchParameters_t());
        }

        internal static void Post(object result)
        {
            lock (queue) queue.Add(result);
        }

        internal static bool Refuse(string text)
        {
            warningHook?.Invoke(1, new StringBuilder(text));
            return false;
        }
    }

    internal interface ICallback
    {
        void Deliver(object result);
    }

    public sealed class Callback<T> : ICallback, IDisposable where T : struct
    {
        private readonly Action<T> func;

        private Callback(Action<T> func) => this.func = func;

        public static Callback<T> Create(Action<T> func)
        {
            var callback = new Callback<T>(func);
            SteamStandIn.handlers.Add(callback);
            return callback;
        }

        void ICallback.Deliver(object result)
        {
            if (result is T value) func(value);
        }

        public void Dispose() => SteamStandIn.handlers.Remove(this);
    }

    public delegate void SteamAPIWarningMessageHook_t(int nSeverity, StringBuilder pchDebugText);

    public static class SteamAPI
    {
        private const string AppIdFile = "steam_appid.txt";

        /// <summary>
        /// A game started outside Steam has Steam relaunch it, unless steam_appid.txt names the app.
        /// </summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => !File.Exists(AppIdFile);

        public static ESteamAPIInitResult InitEx(out string pOutErrMsg)
        {
            uint.TryParse(File.Exists(AppIdFile) ? File.ReadAllText(AppIdFile).Trim() : "", out var appId);
            if (!SteamStandIn.Owns(appId))
            {
                pOutErrMsg = $"The signed-in account does not own app {appId}";
                return ESteamAPIInitResult.k_ESteamAPIInitResult_FailedGeneric;
            }
            SteamStandIn.appId = appId;
            SteamStandIn.isRunning = true;
            pOutErrMsg = "";
            return ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
        }

        public static void Shutdown()
        {
            SteamStandIn.isRunning = false;
            lock (SteamStandIn.queue) SteamStandIn.queue.Clear();
        }

        /// <summary>
        /// Delivers the queued results, in order, to the live handlers of their type.
        /// </summary>
        public static void RunCallbacks()
        {
            object[] results;
            lock (SteamStandIn.queue)
            {
                results = SteamStandIn.queue.ToArray();
                SteamStandIn.queue.Clear();
            }
            foreach (var result in results)
                foreach (var handler in SteamStandIn.handlers.ToList())
                    handler.Deliver(result);
        }
    }

    public static class SteamClient
    {
        public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t pFunction) => SteamStandIn.warningHook = pFunction;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamStandIn.steamId);

        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            var ticket = new HAuthTicket(++SteamStandIn.lastTicket);
            var ok = SteamStandIn.ticketResult == EResult.k_EResultOK;
            var bytes = new byte[ok ? 16 : 0];
            RandomNumberGenerator.Fill(bytes);
            SteamStandIn.liveTickets[ticket] = bytes;
            SteamStandIn.Post(new GetTicketForWebApiResponse_t { m_hAuthTicket = ticket, m_eResult = SteamStandIn.ticketResult, m_rgubTicket = bytes });
            return ticket;
        }

        /// <summary>
        /// Ends the handle; a response still queued for it is delivered late all the same.
        /// </summary>
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) => SteamStandIn.liveTickets.Remove(hAuthTicket);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamStandIn.personaName;

        /// <summary>
        /// Keeps Steam's limits: a key of up to 64 characters, a value of up to 256, 30 keys.
        /// </summary>
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            var keys = SteamStandIn.richPresenceKeys;
            if (pchKey.Length > 64 || pchValue.Length > 256 || (keys.Count >= 30 && !keys.ContainsKey(pchKey)))
                return SteamStandIn.Refuse($"SetRichPresence refused key {pchKey}");
            keys[pchKey] = pchValue;
            return true;
        }

        public static void ClearRichPresence() => SteamStandIn.richPresenceKeys.Clear();
    }

    public static class SteamApps
    {
        public static int GetAppBuildId() => SteamStandIn.appBuildId;

        public static string GetLaunchQueryParam(string pchKey)
        {
            foreach (var pair in SteamStandIn.launchQuery.Split('&'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0] == pchKey) return Uri.UnescapeDataString(parts[1]);
            }
            return "";
        }
    }

    public static class SteamUtils
    {
        public static string GetSteamUILanguage() => SteamStandIn.uiLanguage;
    }

    public static class SteamUserStats
    {
        public static bool SetAchievement(string pchName)
        {
            if (!SteamStandIn.achievementDefinitions.Contains(pchName))
                return SteamStandIn.Refuse($"SetAchievement: the app defines no achievement {pchName}");
            SteamStandIn.unlockedAchievements.Add(pchName);
            SteamStandIn.unstoredAchievements.Add(pchName);
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = SteamStandIn.unlockedAchievements.Contains(pchName);
            return SteamStandIn.achievementDefinitions.Contains(pchName)
                || SteamStandIn.Refuse($"GetAchievement: the app defines no achievement {pchName}");
        }

        /// <summary>
        /// Sends the achievements set since the last store; each is acknowledged by a callback.
        /// </summary>
        public static bool StoreStats()
        {
            foreach (var name in SteamStandIn.unstoredAchievements)
                SteamStandIn.Post(new UserAchievementStored_t { m_nGameID = SteamStandIn.appId, m_rgchAchievementName = name });
            SteamStandIn.unstoredAchievements.Clear();
            return true;
        }
    }

    /// <summary>
    /// There is no native binary to mismatch, so both checks pass.
    /// </summary>
    public static class Packsize
    {
        public static bool Test() => true;
    }

    public static class DllCheck
    {
        public static bool Test() => true;
    }

    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;

        public HAuthTicket(uint value) => m_HAuthTicket = value;

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.Equals(y);
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => !x.Equals(y);
    }

    public struct AppId_t
    {
        public uint m_AppId;

        public static explicit operator AppId_t(uint value) => new AppId_t { m_AppId = value };
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    public enum ESteamAPIInitResult
    {
        k_ESteamAPIInitResult_OK = 0,
        k_ESteamAPIInitResult_FailedGeneric = 1,
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public byte[] m_rgubTicket;
    }

    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public bool m_bGroupAchievement;
        public string m_rgchAchievementName;
        public uint m_nCurProgress;
        public uint m_nMaxProgress;
    }

    public struct NewUrlLaunchParameters_t
    {
    }
}
