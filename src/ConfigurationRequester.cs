/*
 * Fetches the remote plugin configuration by posting a form-encoded identifier to the configured
 * URL and deserializing the JSON reply into a ConfigurationResponse. Any exception while sending,
 * reading or parsing is logged and becomes a null return, so callers must treat null as no
 * configuration. QrCodeStatus is a plain result holder that pairs acceptance and error flags with
 * a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Resto.Front.Api.SyveTor.Data;
using Newtonsoft.Json;
using Resto.Front.Api.SyveTor.Properties;

namespace Resto.Front.Api.SyveTor
{
    public class ConfigurationRequester
    {
        private readonly HttpClient _client = new HttpClient();

        public ConfigurationRequester()
        {
            // The timeout is read once per instance, so a later change to Settings.Default.Timeout
            // does not affect a requester that already exists.
            _client.Timeout = System.TimeSpan.FromSeconds(Settings.Default.Timeout);
        }

        /// <summary>
        /// Static, so the URL is captured when the type is first initialized; a later settings
        /// reload does not change it.
        /// </summary>
        private static readonly string _configUrl = Settings.Default.ConfigUrl;

        public ConfigurationResponse SendConfigurationRequest(string identifier)
        {

            PluginContext.Log.Info($"Requesting configuration from {_configUrl}");

            var requestMessage = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new System.Uri(_configUrl),
                Headers =
                {
                    { HttpRequestHeader.Accept.ToString(), "application/json" },
                },
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("identifier", identifier),
                })
            };


            try
            {
                // Waits synchronously for the reply; the response is read and deserialized
                // whatever its status code.
                var res = _client.SendAsync(requestMessage).Result;

                var body = res.Content.ReadAsStringAsync().Result;

                PluginContext.Log.Info($"Got answer from LP server ({body?.Length ?? 0} characters)");

                // Returns null for an empty or JSON null body, as well as through the catch below.
                return JsonConvert.DeserializeObject<ConfigurationResponse>(body);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Convert exception: " + e.Message);
                return null;
            }
        }
    }

  
   
    public class QrCodeStatus
    {
        public QrCodeStatus(bool accepted, bool error, string message)
        {
            IsAccepted = accepted;
            IsError = error;
            Message = message;
        }
        public bool IsAccepted { get; set; }
        public bool IsError { get; set; }
        public string Message { get; set; }
    }
}
