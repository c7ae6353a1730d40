/*
 * Sends JSON requests to a cloud bonus service over HTTP POST and turns the replies into typed
 * response objects. Each public call makes two round trips. It first asks the one-time-salt
 * endpoint for a salt, then sends the real request with a SaltId header and an AuthorizationToken
 * header built from the decrypted API key and that salt. All traffic goes through the generic
 * SendRequest, which logs both directions and does not throw; failures come back as
 * default-constructed responses.
 */
using Resto.Front.Api.SyveTor.Data;
using Newtonsoft.Json;
using Resto.Front.Api.SyveTor.Properties;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Resto.Front.Api.SyveTor
{
    /// <summary>
    /// Keeps one HttpClient and one SHA-256 hasher for the life of the instance, and every request
    /// made through it reuses both.
    /// </summary>
    public class CloudRequester
    {
        // Placeholder values: set the real shared key and vector before use.
        private static byte[] SHARED_KEY = new byte[24] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 };

        /// <summary>
        /// Triple DES needs an 8-byte IV like this one and a 16- or 24-byte key like SHARED_KEY;
        /// DecodeApiKey uses the pair.
        /// </summary>
        private static byte[] SHARED_VECTOR = new byte[8] { 0, 1, 2, 3, 4, 5, 6, 7 };

        private readonly HttpClient _client = new HttpClient();
        private readonly SHA256Managed _crypt = new SHA256Managed();
        public CloudRequester()
        {
            // The Timeout setting is read as seconds and covers every request from this client,
            // the salt request included.
            _client.Timeout = TimeSpan.FromSeconds(Settings.Default.Timeout);
        }

        public QrCodeResponse SendQrCode(QrCodeRequest QrRequest)
        {
            // If the salt call fails, the default response's fields are passed on; SendRequest
            // then adds no AuthorizationToken while Salt is null or empty.
            var salt = SendOneTimeSaltRequest();
            return SendQrCodeRequest(QrRequest, salt.SaltId, salt.Salt);
        }

        public OrderCloseResponse SendOrderClose(OrderCloseRequest OrderCloseRequest)
        {
            var salt = SendOneTimeSaltRequest();
            return SendOrderCloseRequest(OrderCloseRequest, salt.SaltId, salt.Salt);
        }

        public bool SendRevert(Guid orderId)
        {
            var request = new RefundRequest
            {
                OrderId = orderId.ToString(),
                EstablismentId = Settings.Default.EstablismentId
            };
            // A fresh salt is fetched on each call, so each authenticated request uses its own
            // salt.
            var salt = SendOneTimeSaltRequest();
            var response = SendRefundRequest(request, salt.SaltId, salt.Salt);
            // A failed call yields a default response with no Accepted value, which is reported as
            // false rather than thrown.
            if(response != null && response.Accepted.HasValue)
            {
                return response.Accepted.Value;
            }
            return false;
            
        }


        private QrCodeResponse SendQrCodeRequest(QrCodeRequest Request, int SaltId, string Salt)
        {
            return SendRequest<QrCodeResponse>(Settings.Default.BaseUrl + "/qr-code/1.5", Request, SaltId, Salt);
        }
        private OrderCloseResponse SendOrderCloseRequest(OrderCloseRequest Request, int SaltId, string Salt)
        {
            return SendRequest<OrderCloseResponse>(Settings.Default.BaseUrl + "/order-closed/1.5", Request, SaltId, Salt);
        }
        private RefundResponse SendRefundRequest(RefundRequest Request, int SaltId, string Salt)
        {
            return SendRequest<RefundResponse>(Settings.Default.BaseUrl + "/refund/1.5", Request, SaltId, Salt);
        }
        private OneTimeSaltResponse SendOneTimeSaltRequest()
        {
            var request = new OneTimeSaltRequest
            {
                EstablismentId = Settings.Default.EstablismentId
            };
            // No SaltId or Salt is passed, so this request goes out without either authorization
            // header.
            return SendRequest<OneTimeSaltResponse>(Settings.Default.BaseUrl + "/one-time-salt/1.5", request);
        }

        private string GenerateToken(string salt)
        {
            StringBuilder strBuilder = new StringBuilder();
            // The key is decrypted again on each call and joined to the salt with no separator
            // before hashing; the 32 hash bytes become 64 lowercase hex characters through "x2".
            var bytes = _crypt.ComputeHash(Encoding.UTF8.GetBytes(DecodeApiKey(Settings.Default.APIKey) + salt));
            foreach (var b in bytes)
            {
                strBuilder.Append(b.ToString("x2"));
            }
            return strBuilder.ToString();
        }

        private string DecodeApiKey(string APIKey)
        {
            var provider = new TripleDESCryptoServiceProvider();
            // The APIKey setting holds Base64 Triple DES ciphertext; this provider defaults to CBC
            // mode with PKCS7 padding.
            var bytes = Convert.FromBase64String(APIKey);
            var stream = new MemoryStream();
            var cryptoStream = new CryptoStream(stream, provider.CreateDecryptor(SHARED_KEY, SHARED_VECTOR), CryptoStreamMode.Write);
            cryptoStream.Write(bytes, 0, bytes.Length);
            // FlushFinalBlock must run before the stream is read, or the last block stays buffered
            // and its padding is not removed.
            cryptoStream.FlushFinalBlock();
            return Encoding.UTF8.GetString(stream.ToArray());
        }


        private T SendRequest<T>(string Url, object Request, int? SaltId = null, string Salt = null) where T : new()
        {
            try
            {
                string json = JsonConvert.SerializeObject(Request);
                PluginContext.Log.Info("------> " + Url + ": " + json);
                var requestMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(Url),
                    Headers =
                    {
                        { HttpRequestHeader.Accept.ToString(), "application/json" }
                    },
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // Only authenticated calls carry SaltId, sent as its decimal string.
                if (SaltId != null)
                {
                    requestMessage.Headers.Add("SaltId", SaltId.ToString());
                }
                if (!string.IsNullOrEmpty(Salt))
                {
                    requestMessage.Headers.Add("AuthorizationToken", GenerateToken(Salt));
                }
                // Blocks on .Result, so a timeout or network error arrives as an exception caught
                // below. The body is read whatever the HTTP status, so an error reply is
                // deserialized too.
                var jsonResponse = _client.SendAsync(requestMessage).Result.Content.ReadAsStringAsync().Result;
                PluginContext.Log.Info("<------ " + Url + ": " + jsonResponse);
                // An empty body or the literal null deserializes to null, which is replaced by a
                // default T.
                return JsonConvert.DeserializeObject<T>(jsonResponse) ?? new T();
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                PluginContext.Log.Error("Convert exception: " + ex.Message);
                // On any failure, as for an empty body above, callers get a default T with empty
                // fields instead of an exception, so they must check fields for null.
                return new T();
            }
        }
    }
}
