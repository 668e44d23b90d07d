/*
 * Exercises the Steam platform against SteamStandIn's in-memory Steam state. The tests cover
 * starting and refusal cases, tick and dispose rules, the build id as app version, rich presence
 * keys and launch destinations. Each test creates the platform and then reads that state to check
 * what the platform told Steam.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SolmeNex.Platform.Core;
using Steamworks;
using Xunit;

namespace SolmeNex.Platform.Steam.Tests
{
    public class PlatformTests : SteamTestBase
    {
        [Fact]
        public async Task StartsSteamForAnOwnedApp()
        {
            var created = await CreateAsync();

            Assert.True(((SteamPlatform)created).isInitialized);
            Assert.True(SteamStandIn.isRunning);
            Assert.Equal(Vendor.Steam, created.vendor);
        }

        [Fact]
        public async Task RefusesBadParamsSecondInitAndUnlicensedStarts()
        {
            // (ulong)uint.MaxValue + 1 is 4294967296, one past what the uint in AppId_t holds. It
            // must be rejected before Steam starts, as the isRunning check below confirms.
            await Assert.ThrowsAsync<ArgumentException>(() => CreateAsync(p => p.appId = (ulong)uint.MaxValue + 1));
            await Assert.ThrowsAsync<ArgumentException>(() => CreateAsync(p => p.graphApiUrl = ""));
            await Assert.ThrowsAsync<ArgumentException>(() => CreateAsync(p => p.graphAppId = null));
            Assert.False(SteamStandIn.isRunning);

            var created = await CreateAsync();
            // A platform that is already initialized must refuse a second InitializeAsync.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ((IPlatformInternal)created).InitializeAsync(Params()));
            created.Dispose();

            // Without steam_appid.txt, RestartAppIfNecessary returns true, and the platform must
            // turn that into PlatformRequiresAppRestartException.
            File.Delete("steam_appid.txt");
            await Assert.ThrowsAsync<PlatformRequiresAppRestartException>(() => CreateAsync());

            // Reset empties the owned apps, so InitEx fails with the "does not own app" text. The
            // platform must pass that text on in PlatformInitFailedException and leave Steam
            // stopped.
            SteamStandIn.Reset();
            File.WriteAllText("steam_appid.txt", AppId.ToString());
            var notOwned = await Assert.ThrowsAsync<PlatformInitFailedException>(() => CreateAsync());
            Assert.Contains("does not own app 480", notOwned.Message);
            Assert.False(SteamStandIn.isRunning);
        }

        [Fact]
        public async Task TickNeedsInitAndDisposeShutsSteamDownOnce()
        {
            // A platform that was never initialized refuses Tick.
            Assert.Throws<InvalidOperationException>(() => new SteamPlatform().Tick(0));

            var created = await CreateAsync();
            created.SetRichPresenceStatus(new RichPresenceRuntimeInstance { definition = Lobby, state = "Waiting" });
            // Dispose must clear the rich presence keys and shut Steam down, after which Tick is
            // refused.
            created.Dispose();
            Assert.Empty(SteamStandIn.richPresence);
            Assert.False(SteamStandIn.isRunning);
            Assert.Throws<InvalidOperationException>(() => created.Tick(0));

            // Steam is restarted directly. A second Dispose that called Shutdown again would make
            // isRunning false, so the assertion shows that Dispose acts only once.
            SteamAPI.InitEx(out _);
            created.Dispose();
            Assert.True(SteamStandIn.isRunning);
        }

        [Fact]
        public async Task AppVersionIsSteamBuildId()
        {
            // The build id set before creation comes back from GetAppVersion as its decimal
            // string.
            SteamStandIn.appBuildId = 4242;
            var created = await CreateAsync();

            Assert.Equal("4242", created.GetAppVersion());
        }

        [Fact]
        public async Task RichPresenceSetsSteamKeys()
        {
            var created = await CreateAsync();

            created.SetRichPresenceStatus(new RichPresenceRuntimeInstance
            {
                definition = Lobby,
                state = "Waiting",
                partyInfo = new RichPresencePartyInfo { groupId = "party1", currentUsers = 2, joinKey = "abc" },
            });
            // status joins state and activity as "state: activity". The two group keys come from
            // the party, and connect joins id and joinKey with a semicolon, unlike the ampersand
            // of launch queries.
            Assert.Equal(new Dictionary<string, string>
            {
                ["status"] = "Waiting: In the lobby",
                ["steam_display"] = "#PreLocalizedKey",
                ["pre_localized"] = "Waiting: In the lobby",
                ["steam_player_group"] = "party1",
                ["steam_player_group_size"] = "2",
                ["connect"] = "id=lobby;joinKey=abc",
            }, SteamStandIn.richPresence);

            created.ClearRichPresenceStatus();
            Assert.Empty(SteamStandIn.richPresence);
        }

        [Fact]
        public async Task RichPresenceSoloPartyHasNoGroupAndRefusedKeyThrows()
        {
            var created = await CreateAsync();
            var party = new RichPresencePartyInfo { groupId = "party1", currentUsers = 2 };
            created.SetRichPresenceStatus(new RichPresenceRuntimeInstance { definition = Arena, state = "Fighting", partyInfo = party });

            // With one user, the second call must remove the group keys the first call set,
            // leaving the three display keys. This party has no joinKey, so connect never appears.
            party.currentUsers = 1;
            created.SetRichPresenceStatus(new RichPresenceRuntimeInstance { definition = Arena, state = "Fighting", partyInfo = party });
            Assert.Equal(new[] { "pre_localized", "status", "steam_display" }, new SortedSet<string>(SteamStandIn.richPresence.Keys));

            // A 300-character state makes a value longer than the 256 characters SetRichPresence
            // accepts, and the refusal must surface as ArgumentException.
            Assert.Throws<ArgumentException>(() => created.SetRichPresenceStatus(
                new RichPresenceRuntimeInstance { definition = Arena, state = new string('x', 300) }));
        }

        [Fact]
        public async Task LaunchDestinationsAreRequested()
        {
            var requests = new List<(IRichPresenceDefinition, string)>();
            // Set before Steam runs, the query only sets launchQuery; no NewUrlLaunchParameters_t
            // is queued.
            SteamStandIn.SetLaunchQuery("id=lobby&joinKey=abc");

            // A game that subscribes before init hears the launch destination at init.
            var early = new SteamPlatform();
            early.destinationRequestedEvent += (destination, joinKey) => requests.Add((destination, joinKey));
            await ((IPlatformInternal)early).InitializeAsync(Params());
            early.Dispose();
            Assert.Equal((Lobby, "abc"), requests[0]);

            // This platform subscribes after init, so its launch destination is read through
            // GetDestination instead of heard as an event.
            var created = await CreateAsync();
            Assert.Equal((Lobby, "abc"), created.GetDestination());
            created.destinationRequestedEvent += (destination, joinKey) => requests.Add((destination, joinKey));

            // While Steam runs, each SetLaunchQuery queues NewUrlLaunchParameters_t and Tick
            // delivers it. The expected list holds the arena request once, so a second request for
            // the same destination with a new join key raises nothing.
            SteamStandIn.SetLaunchQuery("id=arena&joinKey=xyz");
            created.Tick(0);
            SteamStandIn.SetLaunchQuery("id=arena&joinKey=again");
            created.Tick(0);
            Assert.Equal(new (IRichPresenceDefinition, string)[] { (Lobby, "abc"), (Arena, "xyz") }, requests);

            // An id that matches no destination definition gives (null, null), and this holds
            // without a Tick.
            SteamStandIn.SetLaunchQuery("id=nowhere");
            Assert.Equal((null, null), created.GetDestination());
        }
    }
}
