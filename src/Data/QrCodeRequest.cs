/*
 * Sends a scanned QR code with the order id, the total, the terminal details and the order
 * contents.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.SyveTor.Data
{
    public class QrCodeRequest
    {
        [JsonProperty("qrCode")]
        public string QrCode { get; set; }

        [JsonProperty("orderId")]
        public string OrderId { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        /// <summary>
        /// The object is serialized under the key "posInfo", not the property name.
        /// </summary>
        [JsonProperty("posInfo")]
        public PosInfo PosInfoData { get; set; }

        [JsonProperty("order")]
        public Order OrderData { get; set; }
    }
}
