/*
 * Declares the signed-in user's surface: identity, locale, access tokens, age category and
 * achievements. Unlocking and flushing achievements are separate calls, as the example shows, and
 * the token and achievement queries are asynchronous.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// The signed-in user of a platform: tokens, locale and achievements.
    /// </summary>
    public interface IPlatformUser : IDisposable
    {
        ulong userId { get; }
        string displayName { get; }

        Task<string> GetAccessTokenAsync();
        Task<string> GetXPlatformAccessTokenAsync(bool skipCache = false);
        string GetLocale();
        Task<UserAgeCategory> GetAgeCategoryAsync();
        IReadOnlyCollection<string> GetAllAchievementIds();
        void UnlockAchievement(string achievementId);
        void FlushAchievements();
        Task<bool> IsAchievementUnlockedAsync(string achievementId);
        Task<IReadOnlyCollection<string>> GetUnlockedAchievementIdsAsync();
    }
}
