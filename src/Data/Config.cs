/*
 * Holds the plugin settings as they are read from JSON, and ConfigurationResponse wraps them with
 * an acceptance flag. Most numeric and boolean settings are nullable, so a key that is absent
 * reads as null and stays distinct from an explicit zero or false. Several property names differ
 * from their JSON keys, and the key decides what is matched.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
namespace Resto.Front.Api.SyveTor.Data
{
    public class Configuration
    {
        [JsonProperty("apiUrl")]
        public string ApiUrl { get; set; }

        [JsonProperty("apiVersion")]
        public string ApiVersion { get; set; }

        /// <summary>
        /// EstablishmentId is a string here, while the request types send it as an int.
        /// </summary>
        [JsonProperty("establishmentId")]
        public string EstablishmentId { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }


        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("discountId")]
        public string DiscountId { get; set; }

        [JsonProperty("minCashPayment")]
        public decimal? MinCashPayment { get; set; }

        [JsonProperty("giftMinSum")]
        public decimal? GiftMinSum { get; set; }

        [JsonProperty("giftPrice")]
        public decimal? GiftPrice { get; set; }


        /// <summary>
        /// The JSON key is "maxPwpPercent", not the property name.
        /// </summary>
        [JsonProperty("maxPwpPercent")]
        public decimal? MaxPointsPercent { get; set; }


        /// <summary>
        /// The key is singular but holds a list, for example ["a","b"] reads as two codes.
        /// </summary>
        [JsonProperty("giftCode")]
        public List<string> GiftCodes { get; set; }

        [JsonProperty("timeout")]
        public int? Timeout { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("flow")]
        public string Flow { get; set; }

        [JsonProperty("payForReqModifiers")]
        public bool? PayForRequiredModifiers { get; set; }
        
        [JsonProperty("restrictedPaymentIds")]
        public List<string> RestrictedPaymentIds { get; set; }

    }

    public class ConfigurationResponse
    {
        /// <summary>
        /// Accepted is null when the key is missing, which differs from an explicit false.
        /// </summary>
        [JsonProperty("accepted")]
        public bool? Accepted { get; set; }

        [JsonProperty("config")]
        public Configuration Config { get; set; }
    }
}
