using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// Holds the answer to a QR code request. It carries acceptance, the points limits, the menu
    /// items and discounts, the messages, the customer and a payment. The nullable bools read as
    /// null when their keys are absent.
    /// </summary>
    public class QrCodeResponse
    {
        [JsonProperty("accepted")]
        public bool? Accepted { get; set; }

        [JsonProperty("hasEverRewardedPoints")]
        public bool? HasEverRewardedPoints { get; set; }

        [JsonProperty("maxPointsPercent")]
        public decimal? MaxPointsPercent { get; set; }


        [JsonProperty("menuItems")]
        public List<MenuItem> MenuItems { get; set; }

        [JsonProperty("discounts")]
        public List<Discount> Discounts { get; set; }

        [JsonProperty("messages")]
        public List<Message> Messages { get; set; }

        /// <summary>
        /// The property names are lowercase, but they bind to the keys "customer" and "payment".
        /// </summary>
        [JsonProperty("customer")]
        public Customer customer { get; set; }

        [JsonProperty("payment")]
        public Payment payment { get; set; }

    }
}
