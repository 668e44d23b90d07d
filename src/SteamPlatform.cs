using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using SolmeNex.Platform.Core;
using Steamworks;

namespace SolmeNex.Platform.Steam
{
    /// <summary>
    /// Steam implementation of IPlatform. Initialize it once, call Tick every frame, and dispose it
    /// to shut down SteamAPI.
    /// </summary>
    public class SteamPlatform : IPlatform, IPlatformInternal
    {
        #region Public Properties

        // IPlatform properties

        public string displayName => "Steam";
        public string key => "steam";
        public Vendor vendor => Vendor.Steam;
        public IPlatformUser user => _user;
        public IPlatformEntitlements entitlements => _entitlements;

        // IPlatform events
        public event Action<IRichPresenceDefinition, string> destinationRequestedEvent;

        #endregion
        
        #region Private Fields

        public bool isInitialized { get; private set;  }
        private ulong appId;
        private IPlatformLogger logger;

        private PlatformUser _user;
        private Entitlements _entitlements;


        // Rich presence fields

        // The collection of all possible Rich Presence destinations (activities) that this Program offers.
        private IReadOnlyList<IRichPresenceDefinition> destinations;
        
        // The last destination that was requested, used to track whether a new destination has been requested.
        private string lastKnownDestinationId;

        // Native delegates

        protected Callback<NewUrlLaunchParameters_t> launchParametersUpdatedCallback;
        protected SteamAPIWarningMessageHook_t steamAPIWarningMessageHook;

        #endregion

        Task IPlatformInternal.InitializeAsync(PlatformInitParams initParams)
        {
            appId = initParams.appId;
            logger = initParams.logger;
            
            logger.LogVerbose("Running preflight checks");
            // Steam app IDs are 32-bit; larger values cannot be cast losslessly to AppId_t.
            if (appId > uint.MaxValue)
            {
                throw new ArgumentException("Supplied an appId larger than size uint. This is incompatible with Steam.");
            }

            if (string.IsNullOrEmpty(initParams.graphApiUrl))
            {
                throw new ArgumentException("Graph API URL is required for any non-oculus platform");
            }

            if (initParams.graphAppId == null)
            {
                throw new ArgumentException("Graph App ID is required for any non-oculus platform");
            }

            // Runs after argument validation but before any native calls, so a second init never
            // touches SteamAPI.
            if (isInitialized)
            {
                throw new InvalidOperationException("Platform is already initialized.");
            }

            // Check if the Steamworks.NET wrapper is of correct version for this application.
            if (!Packsize.Test())
            {
                throw new PlatformInitFailedException(
                    "Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.");
            }

            // Check if Steamworks.NET can find the right version of the steam_api.dll and version is expected by this application.
            if (!DllCheck.Test())
            {
                throw new PlatformInitFailedException(
                    "DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.");
            }

            // Steam Achievements are only possible in the editor if steam_appid.txt file exists.
            // In standalone builds (especially in strict DRM scenarios), this file should be deleted before shipping.
            // Steamworks Tos: https://partner.steamgames.com/doc/sdk/uploading
            EnsureAppIdFileExistsEditor();
            EnsureAppIdFileDeletedStandalone();
            
            try
            {
                logger.LogVerbose("Checking Steam client");
                // When this returns true Steam relaunches the game, so this process must stop
                // instead of continuing init.
                if (SteamAPI.RestartAppIfNecessary((AppId_t)initParams.appId))
                {
                    throw new PlatformRequiresAppRestartException(
                        "If Steam is not running or the game wasn't started through Steam, SteamAPI_RestartAppIfNecessary starts the Steam client and also launches this game again if the User owns it. This can act as a rudimentary form of DRM.");
                }

                // Initializes the Steamworks API.
                logger.LogVerbose("Initializing SteamAPI");
                // Must succeed before the user, entitlements and callbacks below are created,
                // because they call into Steam.
                if (SteamAPI.InitEx(out var message) != ESteamAPIInitResult.k_ESteamAPIInitResult_OK)
                {
                    throw new PlatformInitFailedException($"SteamAPI Init failed with the following message: {message}. Ensure that the Steam client is running and that you own a license for the app id on your active steam account.");
                }

                // Set up our callback to recieve warning messages from Steam.
                // You must launch with "-debug_steamapi" in the launch args to recieve warnings.
                if (steamAPIWarningMessageHook != null)
                {
                    logger.LogWarning("Steam API Warning Message Hook was already set, overriding it.");
                }
                // Stored in a field so the delegate passed to native code is not garbage
                // collected.
                steamAPIWarningMessageHook = OnSteamApiDebugText;
                SteamClient.SetWarningMessageHook(steamAPIWarningMessageHook);
            }
            catch (DllNotFoundException e)
            { // We catch this exception here, as it will be the first occurrence of it.
                throw new PlatformInitFailedException("Could not load [lib]steam_api.dll/so/dylib", e);
            }

            logger.LogVerbose("Initializing User");
            _user = new PlatformUser(initParams);
            
            logger.LogVerbose("Initializing Entitlements");
            _entitlements = new Entitlements(initParams);

            // Set before destinations are registered, so a destination event raised during init
            // sees an initialized platform.
            isInitialized = true;

            if (initParams.destinationDefinitions != null)
            {
                destinations = initParams.destinationDefinitions;
                logger.LogVerbose($"Registered {destinations?.Count ?? 0} destinations.");
                
                // Handles a destination passed on the initial launch, since that launch raises no
                // URL callback.
                OnLaunchParametersUpdated(default);
                launchParametersUpdatedCallback = Callback<NewUrlLaunchParameters_t>.Create(OnLaunchParametersUpdated);
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// A second call does nothing because isInitialized is cleared.
        /// </summary>
        public void Dispose()
        {
            if (!isInitialized) return;
            
            // Always set the user as offline before disposing
            ClearRichPresenceStatus();
              
            _user?.Dispose();
            _user = null;
            launchParametersUpdatedCallback?.Dispose();
                
            isInitialized = false;

            // Shuts down the Steamworks API.
            SteamAPI.Shutdown();
        }

        public void Tick(float deltaTime)
        {
            if (!isInitialized)
            {
                throw new InvalidOperationException("Platform is not initialized.");
            }
            // Pumps all Steamworks callbacks; without it auth tickets and destination requests
            // never arrive.
            SteamAPI.RunCallbacks();
        }

        public string GetAppVersion()
        {
            return SteamApps.GetAppBuildId().ToString();
        }

        public void SetRichPresenceStatus(RichPresenceRuntimeInstance status)
        {
            // Clears first so party and connect keys from a previous status do not linger.
            SteamFriends.ClearRichPresence();
            
            var richPresenceString = $"{status.state}: {status.definition.activity}";
            
            Helpers.SetRichPresenceKeyChecked("status", richPresenceString);
            logger.LogVerbose($"Rich Presence set to \"{richPresenceString}\"");
            
            // Special rich presence keys suggested by Steam:
            // https://partner.steamgames.com/doc/features/enhancedrichpresence#special_keys
            
            // Used by Steam to fill "{0}" in localization strings
            Helpers.SetRichPresenceKeyChecked("steam_display", "#PreLocalizedKey");
            // If steam_display is "#PreLocalizedKey", use this value directly without additional localization
            Helpers.SetRichPresenceKeyChecked("pre_localized", richPresenceString);

            if (status.partyInfo is { } partyInfo)
            {
                // Steam only groups players when the size is greater than 1, so solo parties set
                // no group keys.
                if (partyInfo.groupId != null && partyInfo.currentUsers > 1)
                {
                    // Identifier of your group/party, players sharing it are grouped together by Steam
                    Helpers.SetRichPresenceKeyChecked("steam_player_group", partyInfo.groupId);
                    
                    // Number of players in your group/party (must be greater than 1 to show up)
                    // Needed for "Join game" Steam UI to appear
                    Helpers.SetRichPresenceKeyChecked("steam_player_group_size", partyInfo.currentUsers.ToString());
                }
                
                // The actual parameter string that will be passed on game invite or clicking the "Play game" in Steam
                if (partyInfo.joinKey != null)
                {
                    // Uses the same key names that GetDestination reads back from the launch
                    // query.
                    Helpers.SetRichPresenceKeyChecked("connect", $"id={status.definition.id};joinKey={partyInfo.joinKey}");
                }
            }
        }

        public void ClearRichPresenceStatus()
        {
            SteamFriends.ClearRichPresence();
        }

        /// <summary>
        /// Gets the rich presence request destination from platform, if any is present. 
        /// </summary>
        public (IRichPresenceDefinition destination, string joinKey) GetDestination()
        {
            // Returns nulls for no id or an unknown id; destinations must be registered, or the
            // lookup throws.
            var requestedDestinationId = SteamApps.GetLaunchQueryParam("id");
            if (string.IsNullOrWhiteSpace(requestedDestinationId))
            {
                return (null, null);
            }

            var destination = destinations.Where(x => x.id == requestedDestinationId).FirstOrDefault();
            if (destination == null)
            {
                return (null, null);
            }

            var joinKey = SteamApps.GetLaunchQueryParam("joinKey");

            return (destination, joinKey);
        }

        #region Hacky preprocessor directives
        
        [Conditional("UNITY_EDITOR")]
        private void EnsureAppIdFileExistsEditor()
        {
            if (appId == 0)
            {
                throw new ArgumentNullException("App ID is not set. Please set the app ID before initializing the Steam platform.");
            }
            File.WriteAllText(Environment.CurrentDirectory + "/steam_appid.txt", appId.ToString());
        }

        /// <summary>
        /// Compiled in only for standalone builds; elsewhere the call is removed entirely.
        /// </summary>
        [Conditional("UNITY_STANDALONE")]
        private void EnsureAppIdFileDeletedStandalone()
        {
            string path = Environment.CurrentDirectory + "/steam_appid.txt";

            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                throw new PlatformPotentialPiracyException("Could not delete steam_appid.txt file. This file should not exist in standalone builds.", e);
            }
        }
        
        #endregion

        #region Steamworks API callbacks
        
        private void OnLaunchParametersUpdated(NewUrlLaunchParameters_t param)
        {
            var destinationId = SteamApps.GetLaunchQueryParam("id");
            if (string.IsNullOrWhiteSpace(destinationId))
                return;
            // Steam keeps reporting the same query params, so repeats would re-raise the same
            // request.
            if (destinationId.Equals(lastKnownDestinationId))
                return;  // we already got this request before
            
            logger.LogVerbose("Destination requested: " + destinationId);
            lastKnownDestinationId = destinationId;
            var (destination, joinKey) = GetDestination();
            destinationRequestedEvent?.Invoke(destination, joinKey);
        }

        private void OnSteamApiDebugText(int nSeverity, StringBuilder pchDebugText)
        {
            logger.LogWarning(pchDebugText.ToString());
        }

        #endregion
    }
}
