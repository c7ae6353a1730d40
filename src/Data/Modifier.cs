using Newtonsoft.Json;
namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// A modifier of a menu item, or a dish reported as part of a combo line.
    /// </summary>
    public class Modifier
    {
        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("price")]
        public decimal? Price { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }
    }
}
