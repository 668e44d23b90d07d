/*
 * Posts JSON to a Graph API endpoint and returns the deserialized answer. The body is serialized
 * once. Each attempt builds a fresh request that carries the app token and any caller headers, and
 * all instances share one static HttpClient. A success status returns at once. A status below 500,
 * or a 5xx or connection error on the last attempt, ends with an exception. Otherwise the loop
 * waits and tries again, doubling the wait when backoff is on.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SolmeNex.Platform.Core
{
    /// <summary>
    /// Posts JSON to the Graph API with the app access token, retrying connection errors and 5xx
    /// answers.
    /// </summary>
    public class GraphAPIClient
    {
        /// <summary>
        /// MaxRetries counts retries after the first attempt, so 2 allows three sends. With
        /// MinWaitTimeForRetryMs 100 and backoff on, the waits are 100 and 200 ms.
        /// </summary>
        public class PostOptions
        {
            /// <summary>
            /// The wait before the first retry; doubled for each further retry with exponential
            /// backoff.
            /// </summary>
            public int MinWaitTimeForRetryMs { get; set; }
            public int MaxRetries { get; set; }
            public bool WithExponentialBackoff { get; set; }
        }

        /// <summary>
        /// One HttpClient serves every instance, so connections are reused across clients.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly string graphApiUrl;
        private readonly string appAccessToken;
        private readonly Action<HttpRequestHeaders> configureHeaders;

        public GraphAPIClient(string graphApiUrl, string appAccessToken, Action<HttpRequestHeaders> configureHeaders)
        {
            this.graphApiUrl = graphApiUrl.TrimEnd('/');
            this.appAccessToken = appAccessToken;
            this.configureHeaders = configureHeaders;
        }

        /// <summary>
        /// Posts without a user token, authorized by the app access token alone.
        /// </summary>
        public async Task<TResponse> PostLoggedOut<TRequest, TResponse>(string endpoint, TRequest content, PostOptions options, CancellationToken cancellationToken)
        {
            var body = JsonConvert.SerializeObject(content);
            var waitMs = options.MinWaitTimeForRetryMs;
            for (var attempt = 0; ; attempt++)
            {
                // A new message each attempt is needed because HttpClient will not send the same
                // HttpRequestMessage twice.
                using (var request = new HttpRequestMessage(HttpMethod.Post, $"{graphApiUrl}/{endpoint}"))
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    request.Headers.TryAddWithoutValidation("Authorization", $"OAuth {appAccessToken}");
                    // configureHeaders may be null, in which case only Authorization is set.
                    configureHeaders?.Invoke(request.Headers);

                    HttpResponseMessage response = null;
                    try
                    {
                        // Cancellation raises OperationCanceledException, not
                        // HttpRequestException, so it is never caught here and is not retried.
                        response = await httpClient.SendAsync(request, cancellationToken);
                    }
                    catch (HttpRequestException) when (attempt < options.MaxRetries)
                    {
                        // A connection error is retried below.
                    }

                    if (response != null)
                    {
                        using (response)
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync());
                            }
                            // A 404 throws at once. A 503 with MaxRetries 2 is retried after
                            // attempts 0 and 1 and throws on attempt 2.
                            if ((int)response.StatusCode < 500 || attempt >= options.MaxRetries)
                            {
                                throw new HttpRequestException($"Graph API {endpoint} answered {(int)response.StatusCode} {response.ReasonPhrase}");
                            }
                        }
                    }
                }

                // This is reached only after a caught connection error or a retryable 5xx, and the
                // wait also honors cancellation.
                await Task.Delay(waitMs, cancellationToken);
                // Without backoff every retry waits the same MinWaitTimeForRetryMs.
                if (options.WithExponentialBackoff) waitMs *= 2;
            }
        }
    }
}
