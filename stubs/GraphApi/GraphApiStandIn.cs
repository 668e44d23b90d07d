// Stand-in for the Graph API server that exchanges a Steam web API ticket for a cross-platform
// access token. It listens on a free loopback port and answers only that exchange.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GraphApi
{
    public sealed class GraphApiStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string expectedAuthorization;
        private readonly Queue<int> failures = new Queue<int>();

        /// <summary>
        /// The base URL to hand the client as graphApiUrl.
        /// </summary>
        public string url { get; }
        public int requestCount { get; private set; }

        public GraphApiStandIn(ulong graphAppId)
        {
            expectedAuthorization = $"OAuth OC|{graphAppId}|";
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(url + "/");
            listener.Start();
            _ = ServeAsync();
        }

        /// <summary>
        /// Answers the next count requests with the given status instead of a token.
        /// </summary>
        public void FailNext(int status, int count = 1)
        {
            lock (failures)
                for (var i = 0; i < count; i++) failures.Enqueue(status);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                requestCount++;
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private (int status, string body) Answer(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/xplatform_steam_access_token")
                return (404, "{\"error\":\"unknown endpoint\"}");
            lock (failures)
                if (failures.TryDequeue(out var status))
                    return (status, "{\"error\":\"failure requested by the test\"}");
            if (request.Headers["Authorization"] != expectedAuthorization)
                return (401, "{\"error\":\"invalid app access token\"}");

            string ticket = null;
            var hasUserId = false;
            try
            {
                using var json = JsonDocument.Parse(new System.IO.StreamReader(request.InputStream).ReadToEnd());
                if (json.RootElement.TryGetProperty("steam_ticket", out var ticketElement) && ticketElement.ValueKind == JsonValueKind.String)
                    ticket = ticketElement.GetString();
                hasUserId = json.RootElement.TryGetProperty("user_id", out var userIdElement) && userIdElement.ValueKind == JsonValueKind.Number
                    && userIdElement.TryGetUInt64(out _);
            }
            catch (JsonException)
            {
            }
            if (string.IsNullOrEmpty(ticket) || ticket.Length % 2 != 0 || !ticket.All(Uri.IsHexDigit) || !hasUserId)
                return (400, "{\"error\":\"a hex steam_ticket and a user_id are required\"}");

            return (200, JsonSerializer.Serialize(new Dictionary<string, string> { ["access_token"] = "XP" + Guid.NewGuid().ToString("N") }));
        }

        public void Dispose() => listener.Close();
    }
}
