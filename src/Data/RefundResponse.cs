using Newtonsoft.Json;
namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// Holds the result of a refund. Accepted is nullable, and ErrorCode reads as 0 when missing.
    /// </summary>
    internal class RefundResponse
    {
        [JsonProperty("accepted")]
        public bool? Accepted { get; set; }

        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }

        [JsonProperty("errorText")]
        public string ErrorText { get; set; }
    }
}
