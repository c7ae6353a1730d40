/*
 * A request body that carries only the establishment id.
 */
using Newtonsoft.Json;
namespace Resto.Front.Api.SyveTor.Data
{
    internal class OneTimeSaltRequest
    {
        [JsonProperty("establishmentId")]
        public int EstablismentId { get; set; }
    }
}
