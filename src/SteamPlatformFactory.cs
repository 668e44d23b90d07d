/*
 * Creates a SteamPlatform and awaits its interface-only InitializeAsync before returning it, so
 * callers get an initialized platform or the thrown exception.
 */
using System.Threading.Tasks;
using SolmeNex.Platform.Core;

namespace SolmeNex.Platform.Steam
{
    public class SteamPlatformFactory : IPlatformFactory
    {
        public static async Task<IPlatform> CreateAsync(PlatformInitParams initParams)
        {
            var platform = new SteamPlatform();
            await ((IPlatformInternal)platform).InitializeAsync(initParams);
            return platform;
        }
        /// <summary>
        /// Forwards to the static method.
        /// </summary>
        Task<IPlatform> IPlatformFactory.CreateAsync(PlatformInitParams initParams) => SteamPlatformFactory.CreateAsync(initParams);
    }
}
