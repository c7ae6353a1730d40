/*
 * Carries a QR code with the order and client Guids, under JSON keys that match the property
 * names.
 */
using Newtonsoft.Json;
using System;

namespace Resto.Front.Api.SyveTor.Data.IikoWaiter
{
    public class IikoWaiterRequest
    {
        [JsonProperty("QrCode")]
        public string QrCode { get; set; }

        [JsonProperty("OrderId")]
        public Guid OrderId { get; set; }


        [JsonProperty("ClientId")]
        public Guid ClientId { get; set; }
    }
}
