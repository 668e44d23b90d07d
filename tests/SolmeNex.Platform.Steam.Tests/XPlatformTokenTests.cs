/*
 * Checks the cross-platform token, which is obtained by sending the Steam ticket to a local
 * GraphApiStandIn. The token is cached after success and refetched with skipCache. A 503 is
 * retried once, and a failure is never cached.
 */
using System;
using System.Threading.Tasks;
using GraphApi;
using Steamworks;
using Xunit;

namespace SolmeNex.Platform.Steam.Tests
{
    public class XPlatformTokenTests : SteamTestBase
    {
        private readonly GraphApiStandIn graph = new(GraphAppId);

        /// <summary>
        /// Overrides graphApiUrl through the CreateAsync hook so that exchanges reach this test's
        /// graph server.
        /// </summary>
        private async Task<Core.IPlatformUser> CreateUserAsync() => (await CreateAsync(p => p.graphApiUrl = graph.url)).user;

        [Fact]
        public async Task ExchangesTheSteamTicketAndCachesTheToken()
        {
            var user = await CreateUserAsync();

            var token = await TickUntil(user.GetXPlatformAccessTokenAsync());
            Assert.StartsWith("XP", token);
            Assert.Equal(token, await user.GetXPlatformAccessTokenAsync());
            // One request for two calls shows the cached token was reused. skipCache then forces a
            // second exchange that returns a different token.
            Assert.Equal(1, graph.requestCount);

            var fresh = await TickUntil(user.GetXPlatformAccessTokenAsync(skipCache: true));
            Assert.NotEqual(token, fresh);
            Assert.Equal(2, graph.requestCount);
        }

        [Fact]
        public async Task RetriesAfterAServerError()
        {
            graph.FailNext(503);
            var user = await CreateUserAsync();

            Assert.StartsWith("XP", await TickUntil(user.GetXPlatformAccessTokenAsync()));
            Assert.Equal(2, graph.requestCount);
        }

        [Fact]
        public async Task FailuresAreNotCached()
        {
            SteamStandIn.ticketResult = EResult.k_EResultFail;
            var user = await CreateUserAsync();
            // A failed Steam ticket makes the exchange fail with the same message before any graph
            // request is sent.
            var ticketError = await Assert.ThrowsAsync<Exception>(() => TickUntil(user.GetAccessTokenAsync()));
            var exchangeError = await Assert.ThrowsAsync<Exception>(() => TickUntil(user.GetXPlatformAccessTokenAsync()));
            Assert.Contains("could not be fetched", ticketError.Message);
            Assert.Equal(ticketError.Message, exchangeError.Message);
            Assert.Equal(0, graph.requestCount);

            SteamStandIn.ticketResult = EResult.k_EResultOK;
            graph.FailNext(403);
            // A 403 is not retried, so the count rises by one. The next call succeeds because the
            // failure was not cached.
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => TickUntil(user.GetXPlatformAccessTokenAsync()));
            Assert.Contains("403", refused.InnerException?.Message ?? refused.Message);
            Assert.Equal(1, graph.requestCount);

            Assert.StartsWith("XP", await TickUntil(user.GetXPlatformAccessTokenAsync()));
        }

        public override void Dispose()
        {
            // Base runs first, so the platform is disposed before the graph server is shut down.
            base.Dispose();
            graph.Dispose();
        }
    }
}
