using Newtonsoft.Json;
namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// SyveTorId is a non-nullable int, so a missing key reads as 0.
    /// </summary>
    public class Customer
    {
        [JsonProperty("syveTorId")]
        public int SyveTorId { get; set; }

        [JsonProperty("customerName")]
        public string CustomerName { get; set; }
    }
}
