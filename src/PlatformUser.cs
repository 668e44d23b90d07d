using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolmeNex.Platform.Core;
using Steamworks;

namespace SolmeNex.Platform.Steam
{
    /// <summary>
    /// Wraps the signed-in Steam user: web API auth tickets, the cross-platform token exchange and
    /// Steam achievements. Create it only after SteamAPI has initialized, since the constructor
    /// reads the Steam ID and registers callbacks.
    /// </summary>
    public class PlatformUser : IPlatformUser
    {
        #region Public properties

        public ulong userId => _userId.m_SteamID;
        public string displayName => SteamFriends.GetPersonaName();

        #endregion

        #region Private fields

        private readonly uint appId;
        private readonly CSteamID _userId = CSteamID.Nil;
        private readonly IPlatformLogger logger;
        private readonly HashSet<string> achievementIdDefinitions;
        private readonly GraphAPIClient graphAPIClient;

        /// <summary>
        /// Holds the in-flight ticket request so concurrent callers await one request instead of
        /// cancelling each other's ticket.
        /// </summary>
        private Task<string> getAccessTokenInternalTask;
        private TaskCompletionSource<bool> getTicketForWebApiTcs;
        
        private Task<string> getXPlatformAccessTokenInternalTask;
        private CancellationTokenSource getXPlatformAccessTokenCTS;
        
        private string accessToken;
        private HAuthTicket sessionTicket = HAuthTicket.Invalid;
        private bool achievementsDirty;

        private readonly Callback<GetTicketForWebApiResponse_t> ticketForWebApiCallback;
        private readonly Callback<UserAchievementStored_t> userAchievementStoredCallback;

        #endregion

        #region Constructors

        /// <summary>
        /// The app ID is narrowed to uint here; SteamPlatform rejects larger values before this
        /// runs.
        /// </summary>
        internal PlatformUser(PlatformInitParams initParams)
        {
            appId = (uint)initParams.appId;
            logger = initParams.logger;
            // A null definition set becomes empty, so every UnlockAchievement and
            // IsAchievementUnlockedAsync call then throws ArgumentException.
            achievementIdDefinitions = initParams.achievementIdDefinitions ?? new HashSet<string>();
            graphAPIClient = new GraphAPIClient(initParams.graphApiUrl, $"OC|{initParams.graphAppId}|", initParams.metaApiUserAgentConfigureHeaders);
            _userId = SteamUser.GetSteamID();
            
            // Ticket could be invalidated and returned to the acquirer by a number of events, which cannot all be tracked 
            // ECA (eExternalChange ExternalChange_Account) is an example of an event that could invalidate tokens
            // Any non-trivial application should always be able to handle a valid ticket being invalid when presented to a partner backend server
            ticketForWebApiCallback = Callback<GetTicketForWebApiResponse_t>.Create(OnTicketForWebApiReceived);
            // Both callbacks fire only while SteamAPI.RunCallbacks is pumped, so the ticket wait
            // below depends on Tick being called.
            userAchievementStoredCallback = Callback<UserAchievementStored_t>.Create(OnUserAchievementUpdated);
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            // Cancels any live ticket before the callbacks are released, so no response lands on a
            // disposed object.
            TryInvalidateAuthSession();
            ticketForWebApiCallback.Dispose();
            userAchievementStoredCallback.Dispose();
        }

        #endregion

        #region IPlatformUser implementation

        public async Task<string> GetAccessTokenAsync()
        {
            // A cached hex ticket is reused until TryInvalidateAuthSession clears it.
            if (!string.IsNullOrEmpty(accessToken)) return accessToken;
            // Joins an unfinished request rather than starting a second one, which would cancel
            // the first ticket.
            if (getAccessTokenInternalTask is { IsCompleted: false }) return await getAccessTokenInternalTask;
            getAccessTokenInternalTask = InternalGetAccessTokenAsync();
            return await getAccessTokenInternalTask;
        }

        private async Task<string> InternalGetAccessTokenAsync()
        {
            // Cancels any earlier ticket first, because it also clears the TaskCompletionSource
            // and the cached token.
            TryInvalidateAuthSession();
            getTicketForWebApiTcs = new TaskCompletionSource<bool>();
            logger.LogVerbose("Attempting to get Auth Ticket (Access Token)...");
            // There are four main use cases for GetAuthTicketForWebApi (2 of them use "identity" on the server): 
            // - Provide player authentication for external sites or services (like Twitter or community forums)
            // - Perform transactions with your own In-Game Currency or Items via a standard Web API
            // - Player authentication and items - for example, if your in-game items for Team Fortress 2 could be traded between users or be purchased from within your game, you can use this to authenticate your backend and also see which items the user has
            // - Player authentication and profile - e.g. you want to authenticate your backend and need to find out which group of players a user is currently playing with
            sessionTicket = SteamUser.GetAuthTicketForWebApi("oculus-xplat-backend");
            // If the callback never fires within 20 seconds, the ticket is cancelled and a
            // TimeoutException is thrown.
            var timeout = Task.Delay(TimeSpan.FromSeconds(20));
            if (await Task.WhenAny(getTicketForWebApiTcs.Task, timeout) == timeout)
            {
                // Timed out
                TryInvalidateAuthSession();
                throw new TimeoutException("Request to get Access Token timed out");
            }

            // The callback completes the wait on failure results too, leaving accessToken null, so
            // that case is reported here.
            if (accessToken == null)
            {
                throw new Exception("Auth token could not be fetched due to an unknown reason.");
            }

            return accessToken;
        }

        private bool TryInvalidateAuthSession()
        {
            // Returns false when no ticket is held, so calling it repeatedly is harmless.
            if (sessionTicket == HAuthTicket.Invalid) return false;
            // Nulling the source first means a late callback for the cancelled ticket completes
            // nothing.
            getTicketForWebApiTcs = null;
            SteamUser.CancelAuthTicket(sessionTicket);
            sessionTicket = HAuthTicket.Invalid;
            accessToken = null;
            return true;
        }

        /// <summary>
        /// A successful result stays cached for the life of this object unless skipCache is set;
        /// faulted or cancelled tasks are dropped so the next call retries.
        /// </summary>
        public async Task<string> GetXPlatformAccessTokenAsync(bool skipCache = false)
        {
            // Discard the cache if requested
            if (skipCache) getXPlatformAccessTokenInternalTask = null;
            
            // Discard the cache if it was faulted, we want to allow retries
            if (getXPlatformAccessTokenInternalTask is { IsCompleted: true, IsCompletedSuccessfully: false })
                getXPlatformAccessTokenInternalTask = null;
            
            // Create the task if there isn't one
            if (getXPlatformAccessTokenInternalTask == null) getXPlatformAccessTokenInternalTask = GetXPlatformAccessTokenInternalAsync();
            
            // Return the task
            return await getXPlatformAccessTokenInternalTask;
        }
        
        /// <summary>
        /// Needs the Steam ticket first, so a ticket failure or timeout surfaces here as the same
        /// exception.
        /// </summary>
        private async Task<string> GetXPlatformAccessTokenInternalAsync()
        {
            // Get an access token from Steam to get a Oculus user Access Token
            if (string.IsNullOrEmpty(accessToken)) accessToken = await GetAccessTokenAsync();

            try
            {
                getXPlatformAccessTokenCTS = new CancellationTokenSource();
                var postTask = graphAPIClient.PostLoggedOut<GetXPlatformAccessTokenRequest, GetXPlatformAccessTokenResponse>(
                    endpoint: "xplatform_steam_access_token",
                    content: new GetXPlatformAccessTokenRequest(accessToken, userId, displayName),
                    options: new GraphAPIClient.PostOptions
                    {
                        MinWaitTimeForRetryMs = 1000,
                        MaxRetries = 3,
                        WithExponentialBackoff = true
                    },
                    cancellationToken: getXPlatformAccessTokenCTS.Token);
            
                // The 20 second overall limit covers all retries. With a 1000 ms minimum,
                // exponential backoff waits roughly 1 s, 2 s and 4 s across three retries before
                // the request time itself is added.
                var timeout = Task.Delay(TimeSpan.FromSeconds(20));
            
                if (await Task.WhenAny(postTask, timeout) == timeout)
                {
                    // Cancels the abandoned post so its retries stop after the timeout is thrown.
                    getXPlatformAccessTokenCTS.Cancel();
                    throw new TimeoutException("Request to get XPlatform Access Token timed out");
                }

                // Safe to read Result here because WhenAny returned the post task, so it has
                // already completed; a fault rethrows wrapped in AggregateException.
                var xPlatformAccessToken = postTask.Result.accessToken;
            
                logger.LogSensitive($"XPlatform Access token is {xPlatformAccessToken}");
                
                if (string.IsNullOrEmpty(xPlatformAccessToken))
                    throw new Exception("Fetched XPlatform Access Token but it was empty");
                
                return xPlatformAccessToken;
            }
            catch (Exception e)
            {
                // Logs only the message and rethrows, so the cached task faults and the next call
                // retries.
                logger.LogError(e.Message);
                throw;
            }
        }
        
        public string GetLocale()
        {
            return SteamLocalizationHelper.GetLocale();
        }

        /// <summary>
        /// Steam exposes no age category here, so this always reports Unknown.
        /// </summary>
        public Task<UserAgeCategory> GetAgeCategoryAsync()
        {
            return Task.FromResult(UserAgeCategory.Unknown);
        }

        public IReadOnlyCollection<string> GetAllAchievementIds()
        {
            return achievementIdDefinitions;
        }

        public void UnlockAchievement(string achievementId)
        {
            if (!achievementIdDefinitions.Any(x => x == achievementId))
            {
                throw new ArgumentException($"Achievement definitions did not contain achievement with ID {achievementId}");
            }

            // Marks dirty only when Steam accepted the change locally; nothing reaches the server
            // until FlushAchievements.
            if (SteamUserStats.SetAchievement(achievementId))
            {
                achievementsDirty = true;
            }
        }

        public void FlushAchievements()
        {
            if (!achievementsDirty)
            {
                return;
            }
            // Keeps the dirty flag when StoreStats fails so the next flush retries. Server results
            // arrive later through OnUserAchievementUpdated.
            if (SteamUserStats.StoreStats())
            {
                achievementsDirty = false;
            }
        }

        public Task<bool> IsAchievementUnlockedAsync(string achievementId)
        {
            if (!achievementIdDefinitions.Any(x => x == achievementId))
            {
                throw new ArgumentException($"Achievement definitions did not contain achievement with ID {achievementId}");
            }

            // Reports false both when the lookup fails and when the achievement is locked.
            return Task.FromResult(SteamUserStats.GetAchievement(achievementId, out var achieved) && achieved);
        }

        public Task<IReadOnlyCollection<string>> GetUnlockedAchievementIdsAsync()
        {
            var unlockedAchievementIds = new HashSet<string>();

            foreach (var id in achievementIdDefinitions)
            {
                // Skips ids that Steam cannot look up instead of failing the whole list.
                if (SteamUserStats.GetAchievement(id, out var achieved))
                {
                    if (achieved)
                    {
                        unlockedAchievementIds.Add(id);
                    }
                }
            }

            return Task.FromResult((IReadOnlyCollection<string>)unlockedAchievementIds);
        }

        #endregion
        
        #region Steamworks API callbacks

        private void OnTicketForWebApiReceived(GetTicketForWebApiResponse_t resp)
        {
            logger.LogVerbose($"GetTicketForWebApiResponse_t: {resp.m_eResult}");
            // A late response for a cancelled ticket is dropped, so it is neither cached nor ends a
            // newer wait.
            if (resp.m_hAuthTicket != sessionTicket) return;
            if (resp.m_eResult == EResult.k_EResultOK)
            {
                // Hex-encodes the ticket bytes without separators, e.g. {0x1A, 0x2B} becomes
                // "1A2B".
                accessToken = BitConverter.ToString(resp.m_rgubTicket, 0, resp.m_rgubTicket.Length).Replace("-", "");
            }
            // Completes the wait for both success and failure.
            getTicketForWebApiTcs?.TrySetResult(resp.m_eResult == EResult.k_EResultOK);
            logger.LogSensitive($"Access token is {accessToken}");
        }
        
        /// <summary>
        /// The achievements data was stored in the server, or there was an error storing it.
        /// </summary>
        private void OnUserAchievementUpdated(UserAchievementStored_t param)
        {
            // ignore if it's not for our app id
            if (param.m_nGameID != appId)
                return;
            logger.LogVerbose($"UserAchievementStored_t: {param.m_rgchAchievementName}: {param.m_nCurProgress}/{param.m_nMaxProgress} (is group achievement: {param.m_bGroupAchievement})");
        }

        #endregion
    }
}
