using Newtonsoft.Json;
namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// Reports the outcome of closing an order. Accepted is null when absent, and the point counts
    /// and errorCode read as 0 when missing.
    /// </summary>
    public class OrderCloseResponse
    {
        [JsonProperty("accepted")]
        public bool? Accepted { get; set; }

        [JsonProperty("pointsReward")]
        public int PointsReward { get; set; }

        [JsonProperty("pointsSpent")]
        public int PointsSpent { get; set; }

        [JsonProperty("errorCode")]
        public int errorCode { get; set; }

        [JsonProperty("errorText")]
        public string ErrorText { get; set; }
    }
}
