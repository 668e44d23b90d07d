/*
 * Checks the Steam user facade. Identity and locale are read from SteamStandIn, and web API
 * tickets become hex access tokens that are cached and released on dispose. Achievements are
 * unlocked, stored on flush and reported as unlocked only when both the game and Steam define
 * them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Steamworks;
using Xunit;

namespace SolmeNex.Platform.Steam.Tests
{
    public class UserTests : SteamTestBase
    {
        [Fact]
        public async Task UserAndLocaleComeFromSteam()
        {
            // Set before creation. The locale, by contrast, is read again on each GetLocale call,
            // so changing uiLanguage afterwards takes effect, and an unknown language falls back
            // to en_US.
            SteamStandIn.steamId = 76561198000000001;
            SteamStandIn.personaName = "Gordon";
            SteamStandIn.uiLanguage = "brazilian";
            var user = (await CreateAsync()).user;

            Assert.Equal(76561198000000001UL, user.userId);
            Assert.Equal("Gordon", user.displayName);
            Assert.Equal("pt_BR", user.GetLocale());
            SteamStandIn.uiLanguage = "klingon";
            Assert.Equal("en_US", user.GetLocale());
        }

        [Fact]
        public async Task AccessTokenIsTheTicketInHexUntilInvalidated()
        {
            var user = (await CreateAsync()).user;

            // The second call returns the same token without ticking and only one ticket exists,
            // so the token is cached. Disposing the platform then cancels that ticket.
            var token = await TickUntil(user.GetAccessTokenAsync());
            Assert.Equal(Convert.ToHexString(SteamStandIn.webApiTickets.Values.Single()), token);
            Assert.Equal(token, await user.GetAccessTokenAsync());
            Assert.Single(SteamStandIn.webApiTickets);

            platform.Dispose();
            Assert.Empty(SteamStandIn.webApiTickets);
        }

        [Fact]
        public async Task ATicketThatTimedOutIsNotUsedWhenItArrivesLate()
        {
            var user = (await CreateAsync()).user;

            // Without Tick the ticket never arrives, so the call times out and its ticket is
            // cancelled. The following Tick delivers the late result, which must be dropped, so
            // the next request yields a new ticket matching the only one left.
            await Assert.ThrowsAsync<TimeoutException>(() => user.GetAccessTokenAsync());
            Assert.Empty(SteamStandIn.webApiTickets);
            platform.Tick(0);

            var token = await TickUntil(user.GetAccessTokenAsync());
            Assert.Equal(Convert.ToHexString(SteamStandIn.webApiTickets.Values.Single()), token);
        }

        [Fact]
        public async Task AchievementsUnlockFlushAndReport()
        {
            SteamStandIn.achievementDefinitions.Add("ACH_WIN");
            var user = (await CreateAsync()).user;

            user.UnlockAchievement("ACH_WIN");
            // Flush stores the unlock, and Tick then delivers Steam's stored callback, which the
            // platform logs at verbose level.
            user.FlushAchievements();
            platform.Tick(0);

            Assert.Contains(logger.lines, line => line.StartsWith("verbose: UserAchievementStored_t: ACH_WIN"));
            Assert.True(await user.IsAchievementUnlockedAsync("ACH_WIN"));
            Assert.Equal(new[] { "ACH_WIN" }, await user.GetUnlockedAchievementIdsAsync());
        }

        [Fact]
        public async Task AchievementsOutsideTheDefinitionsAreRefused()
        {
            SteamStandIn.achievementDefinitions.Add("ACH_WIN");
            var user = (await CreateAsync()).user;

            // ACH_UNKNOWN is missing from achievementIdDefinitions in Params, so both calls throw
            // before reaching Steam.
            Assert.Throws<ArgumentException>(() => user.UnlockAchievement("ACH_UNKNOWN"));
            await Assert.ThrowsAsync<ArgumentException>(() => user.IsAchievementUnlockedAsync("ACH_UNKNOWN"));

            // Defined by the game but not on Steam: Steam sets nothing and warns.
            user.UnlockAchievement("ACH_SECRET");
            user.FlushAchievements();
            platform.Tick(0);
            Assert.Contains(logger.lines, line => line.StartsWith("warning: SetAchievement") && line.Contains("ACH_SECRET"));
            Assert.DoesNotContain(logger.lines, line => line.Contains("UserAchievementStored_t"));
            Assert.False(await user.IsAchievementUnlockedAsync("ACH_SECRET"));
            Assert.Empty(await user.GetUnlockedAchievementIdsAsync());
        }
    }
}
