/*
 * Posts short messages to the finish webhook as JSON without blocking the caller, reusing one
 * shared HttpClient for every post.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxsaVel.Helpers
{
    public static class Webhook
    {
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// POSTs {"content": message} to the FinishWebhook URL in the background; an empty setting
        /// sends nothing.
        /// </summary>
        public static void Send(string message)
        {
            string url = Plugin.FinishWebhook.Value;
            if (string.IsNullOrWhiteSpace(url))
                return;

            // The serializer escapes the message, so "Ann finished" becomes {"content":"Ann
            // finished"}.
            string json = JsonSerializer.Serialize(new { content = message });

            // The caller returns at once. Failures never reach it and are only logged.
            Task.Run(async () =>
            {
                try
                {
                    using (var body = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage response = await _client.PostAsync(url, body))
                    {
                        // A reply outside the success range is logged with its numeric status.
                        if (!response.IsSuccessStatusCode)
                            Plugin.Log.LogWarning($"[IxsaVel] Webhook returned {(int)response.StatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[IxsaVel] Webhook failed: {ex.Message}");
                }
            });
        }
    }
}
