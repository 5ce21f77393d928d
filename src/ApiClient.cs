/*
 * Posts a notification about a received message to a relay service as a hand-built JSON body. One
 * shared HttpClient, set up once with the key header and a timeout, sends every request.
 * RelayNotification passes each string field through EscapeJson before posting.
 */
using System;
using System.Net.Http;
using System.Text;

namespace vPilot_PrineZa
{
    internal class ApiClient
    {
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("NOTIFY_RELAY_URL") ?? "https://api.notify-relay.example";
        private const string Endpoint = "/api/notify/private-message/";

        private static readonly HttpClient httpClient;

        /// <summary>
        /// Runs once before ApiClient is first used, so the X-API-KEY header and the 10-second
        /// timeout apply to every request sent through the shared client.
        /// </summary>
        static ApiClient()
        {
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("X-API-KEY", Secrets.ApiKey);
            httpClient.Timeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Callers do not await this method, so it returns to them at its first await. Any failure,
        /// a timeout included, is caught and logged rather than reaching the caller. A non-success
        /// status only shows up in the response log line.
        /// </summary>
        public static async void RelayNotification(int cid, string fromCallsign, string message, string messageType)
        {
            try
            {
                string json = $"{{\"cid\":{cid},\"from_callsign\":\"{EscapeJson(fromCallsign)}\",\"message\":\"{EscapeJson(message)}\",\"message_type\":\"{EscapeJson(messageType)}\"}}";

                Logger.Info($"Sending notification: CID={cid} from={fromCallsign} type={messageType}");

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync($"{BaseUrl}{Endpoint}", content);

                Logger.Info($"Response: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to send notification", ex);
            }
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added by the later replacements are not
        /// doubled again; a null or empty value becomes an empty JSON string.
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
        }
    }
}
