using Newtonsoft.Json;
namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// Holds a salt string and its integer id, and saltId reads as 0 when missing.
    /// </summary>
    internal class OneTimeSaltResponse
    {
        [JsonProperty("saltId")]
        public int SaltId { get; set; }

        [JsonProperty("salt")]
        public string Salt { get; set; }
    }
}
