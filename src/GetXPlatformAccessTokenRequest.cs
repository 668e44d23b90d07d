using Newtonsoft.Json;

namespace SolmeNex.Platform.Steam
{
    /// <summary>
    /// The body posted to the Graph API to exchange a Steam web API ticket for a cross-platform
    /// access token.
    /// </summary>
    internal class GetXPlatformAccessTokenRequest
    {
        [JsonProperty("steam_ticket")]
        public string accessToken { get; }

        [JsonProperty("user_id")]
        public ulong userId { get; }

        [JsonProperty("display_name")]
        public string displayName { get; }

        public GetXPlatformAccessTokenRequest(string accessToken, ulong userId, string displayName)
        {
            this.accessToken = accessToken;
            this.userId = userId;
            this.displayName = displayName;
        }
    }

    internal class GetXPlatformAccessTokenResponse
    {
        [JsonProperty("access_token")]
        public string accessToken { get; set; }
    }
}
