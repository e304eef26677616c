using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aplicactie_brutarie.Services;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Calls to the platform's web API as the signed-in user. JSON is read ignoring case, so both
    /// the snake_case names fixed by the models and the camelCase statistics replies bind.
    /// </summary>
    public static class ApiHttp
    {
        /// <summary>
        /// The platform's root address from the settings; null when none is set.
        /// </summary>
        public static string? BaseUrl { get; set; } = Settings.LoadBaseUrl();

        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        public static HttpClient CreateHttpClient()
        {
            var client = new HttpClient();
            if (BaseUrl != null)
                client.BaseAddress = new Uri(BaseUrl);
            var token = AuthService.Instance.Current?.AccessToken;
            if (!string.IsNullOrEmpty(token))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        public static Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
            => SendAsync<T>(HttpMethod.Get, path, null, ct);

        public static Task<TRes?> PostAsync<TReq, TRes>(string path, TReq body, CancellationToken ct = default)
            => SendAsync<TRes>(HttpMethod.Post, path, body, ct);

        public static Task PutAsync<TReq>(string path, TReq body, CancellationToken ct = default)
            => SendAsync<object>(HttpMethod.Put, path, body, ct);

        public static Task DeleteAsync(string path, CancellationToken ct = default)
            => SendAsync<object>(HttpMethod.Delete, path, null, ct);

        /// <summary>
        /// An empty reply gives default; a failed status throws with the platform's own message
        /// when the reply carries one. A 401 refreshes the access token once and repeats the call;
        /// when the refresh fails the session is reported expired.
        /// </summary>
        private static async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
        {
            var response = await SendOnceAsync(method, path, body, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await AuthService.Instance.TryRefreshAccessTokenAsync(ct))
                {
                    response.Dispose();
                    response = await SendOnceAsync(method, path, body, ct);
                }
                else
                {
                    AuthService.Instance.FireSessionExpired();
                }
            }

            using var _ = response;
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(ErrorMessage(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}",
                    null, response.StatusCode);

            return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
        }

        private static async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, object? body, CancellationToken ct)
        {
            using var client = CreateHttpClient();
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
            return await client.SendAsync(request, ct);
        }

        private static string? ErrorMessage(string text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                foreach (var key in new[] { "error", "message" })
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                        return value.GetString();
            }
            catch (JsonException) { }
            return null;
        }
    }
}
