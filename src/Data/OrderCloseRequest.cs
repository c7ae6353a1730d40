/*
 * The request body for closing an order. It carries the establishment id, the order id and total,
 * the items and discounts, the payments, and the waiter who served.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
namespace Resto.Front.Api.SyveTor.Data
{
    public class OrderCloseRequest
    {
        [JsonProperty("establishmentId")]
        public int EstablishmentId { get; set; }

        [JsonProperty("orderId")]
        public string OrderId { get; set; }

        [JsonProperty("orderTotal")]
        public decimal OrderTotal { get; set; }

        [JsonProperty("order")]
        public Order OrderData { get; set; }

        [JsonProperty("payments")]
        public List<Payment> Payments { get; set; }

        /// <summary>
        /// The property name is lowercase, but it serializes under the key "waiter" all the same.
        /// </summary>
        [JsonProperty("waiter")]
        public Waiter waiter { get; set; }
    }
}
