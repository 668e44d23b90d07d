using System;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// What the game hands to a platform's factory.
    /// </summary>
    public class PlatformInitParams
    {
        public ulong appId { get; set; }
        public IPlatformLogger logger { get; set; }
        public string graphApiUrl { get; set; }
        public ulong? graphAppId { get; set; }
        public IReadOnlyList<IRichPresenceDefinition> destinationDefinitions { get; set; }
        public HashSet<string> achievementIdDefinitions { get; set; }

        /// <summary>
        /// Sets the headers, such as User-Agent, of each Graph API request.
        /// </summary>
        public Action<HttpRequestHeaders> metaApiUserAgentConfigureHeaders { get; set; }
    }
}
