/*
 * Starts the Steam platform with the Graph API URL given as the first argument. It prints the
 * user's name, id, locale and app version, sets a lobby rich presence and unlocks one achievement.
 * The exit code is 2 without an argument, 1 when creation throws, and 0 otherwise. The using block
 * disposes the platform after the second tick.
 */
using System;
using System.Collections.Generic;
using SolmeNex.Platform.Core;
using SolmeNex.Platform.Steam;

// The game's part: start the platform, then use the user, rich presence and achievements.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Example <graph-api-url>");
    return 2;
}

// The lobby instance is kept so that the rich presence status below can name it.
var lobby = new Destination("lobby", "In the lobby");
var initParams = new PlatformInitParams
{
    appId = 480,
    logger = new ConsoleLogger(),
    graphApiUrl = args[0],
    graphAppId = 1234,
    destinationDefinitions = new[] { lobby, new Destination("arena", "In the arena") },
    achievementIdDefinitions = new HashSet<string> { "ACH_WIN", "ACH_FIRST_GAME" },
};

IPlatform platform;
try
{
    platform = await SteamPlatformFactory.CreateAsync(initParams);
}
catch (Exception e)
{
    Console.WriteLine($"{e.GetType().Name}: {e.Message}");
    return 1;
}

using (platform)
{
    platform.Tick(0);
    Console.WriteLine($"User {platform.user.displayName} ({platform.user.userId}), locale {platform.user.GetLocale()}, app version {platform.GetAppVersion()}");
    platform.SetRichPresenceStatus(new RichPresenceRuntimeInstance { definition = lobby, state = "Waiting" });
    platform.user.UnlockAchievement("ACH_FIRST_GAME");
    platform.user.FlushAchievements();
    platform.Tick(0);
}
return 0;

record Destination(string id, string activity) : IRichPresenceDefinition;

class ConsoleLogger : IPlatformLogger
{
    public void LogVerbose(string message) => Console.WriteLine(message);
    public void LogWarning(string message) => Console.WriteLine("warning: " + message);
    public void LogError(string message) => Console.WriteLine("error: " + message);
    /// <summary>
    /// Sensitive messages, such as tokens, are dropped rather than printed.
    /// </summary>
    public void LogSensitive(string message) { }
}
