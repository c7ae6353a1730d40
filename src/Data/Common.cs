/*
 * Defines the JSON shapes that the other request and response types share. An Order holds its menu
 * items, and each MenuItem carries its own modifiers and discounts; order-level discounts sit
 * beside the items. The enums are written with StringEnumConverter, so they appear as member names
 * rather than numbers. The non-nullable numbers read as 0 when their key is missing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace Resto.Front.Api.SyveTor.Data
{
    public class Message
    {
        /// <summary>
        /// With StringEnumConverter, Type is written as the member name, such as "warn", rather
        /// than as the number 1.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter (typeof(StringEnumConverter))]
        public TypeEnum Type { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }


        public enum TypeEnum
        {
            info,
            
            warn,
            
            error
        };
    }


    public class Discount
    {
        [JsonProperty("discountId")]
        public string DiscountId { get; set; }


        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TypeEnum Type { get; set; }

        [JsonProperty("value")]
        public decimal Value { get; set; }

        public enum TypeEnum
        {
            percent,

            amount,

            fixedPrice
        }
    }

    public class MenuItem
    {
        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Price is nullable, so a missing key reads as null rather than 0. By contrast, a missing
        /// quantity reads as 0.
        /// </summary>
        [JsonProperty("price")]
        public decimal? Price { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("modifiers")]
        public List<Modifier> Modifiers { get; set; }

        [JsonProperty("discounts")]
        public List<Discount> Discounts { get; set; }
    }


    public class PosInfo
    {
        /// <summary>
        /// EstablishmentId is an int here, but Configuration carries the same key as a string, so
        /// the two values are not directly assignable.
        /// </summary>
        [JsonProperty("establishmentId")]
        public int EstablishmentId { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }

        [JsonProperty("terminalCurrentTimestamp")]
        public long TerminalCurrentTimestamp { get; set; }

        [JsonProperty("terminalTimeZone")]
        public string TerminalTimeZone { get; set; }
    }


    public class Order
    {
        [JsonProperty("menuItems")]
        public List<MenuItem> MenuItems { get; set; }

        [JsonProperty("discounts")]
        public List<Discount> Discounts { get; set; }
    }

    internal class RefundRequest
    {
        /// <summary>
        /// The key on the wire is "establishmentId", whatever the spelling of the property.
        /// </summary>
        [JsonProperty("establishmentId")]
        public int EstablismentId { get; set; }

        [JsonProperty("orderId")]
        public string OrderId { get; set; }
    }
}
