/*
 * Shared setup for Steam platform tests. The constructor resets the static SteamStandIn state,
 * writes steam_appid.txt and marks the app as owned. Each test then builds a platform through
 * CreateAsync, which stores it for TickUntil and Dispose. SteamStandIn is static and the app id
 * file sits in the working directory, so the assembly-wide attribute turns off parallel test runs
 * to keep tests from overwriting each other's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SolmeNex.Platform.Core;
using SolmeNex.Platform.Steam;
using Steamworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeNex.Platform.Steam.Tests
{
    public record Destination(string id, string activity) : IRichPresenceDefinition;

    public class TestLogger : IPlatformLogger
    {
        public readonly List<string> lines = new();

        public void LogVerbose(string message) => Add("verbose", message);
        public void LogWarning(string message) => Add("warning", message);
        public void LogError(string message) => Add("error", message);
        public void LogSensitive(string message) => Add("sensitive", message);

        private void Add(string level, string message)
        {
            // Locked because platform code may log from async continuations on other threads while
            // a test is also logging.
            lock (lines) lines.Add($"{level}: {message}");
        }
    }

    /// <summary>
    /// Resets the Steam stand-in and starts each test as a game that the signed-in account owns,
    /// launched with steam_appid.txt.
    /// </summary>
    public abstract class SteamTestBase : IDisposable
    {
        protected const uint AppId = 480;
        protected const ulong GraphAppId = 1234;
        protected static readonly Destination Lobby = new("lobby", "In the lobby");
        protected static readonly Destination Arena = new("arena", "In the arena");
        protected readonly TestLogger logger = new();
        protected IPlatform platform;

        protected SteamTestBase()
        {
            SteamStandIn.Reset();
            File.WriteAllText("steam_appid.txt", AppId.ToString());
            SteamStandIn.SetAppOwned(AppId);
        }

        /// <summary>
        /// Returns a fresh object on each call, so changes made through CreateAsync stay within one
        /// platform.
        /// </summary>
        protected PlatformInitParams Params() => new()
        {
            appId = AppId,
            logger = logger,
            graphApiUrl = "http://127.0.0.1:9/graph",
            graphAppId = GraphAppId,
            destinationDefinitions = new[] { Lobby, Arena },
            achievementIdDefinitions = new HashSet<string> { "ACH_WIN", "ACH_SECRET" },
        };

        protected async Task<IPlatform> CreateAsync(Action<PlatformInitParams> change = null)
        {
            var initParams = Params();
            change?.Invoke(initParams);
            // Stored in the field so that TickUntil and Dispose act on the last platform created,
            // which means this must run before TickUntil.
            return platform = await SteamPlatformFactory.CreateAsync(initParams);
        }

        /// <summary>
        /// Ticks as a game loop does until the task ends, since Steam results arrive only on Tick.
        /// </summary>
        protected async Task<T> TickUntil<T>(Task<T> task)
        {
            // Each round ticks one 16 ms frame and then waits 10 ms. After 30 seconds ticking
            // stops and the task is awaited as it stands.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                platform.Tick(0.016f);
                await Task.Delay(10);
            }
            return await task;
        }

        public virtual void Dispose()
        {
            platform?.Dispose();
            File.Delete("steam_appid.txt");
        }
    }
}
