/*
 * Holds the acceptance flag and a message, both set through the constructor.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.SyveTor.Data.IikoWaiter
{
    public class IikoWaiterResponse
    {
        /// <summary>
        /// There is no parameterless constructor, so Json.NET builds the object through this one
        /// and matches the parameters to the keys by name.
        /// </summary>
        public IikoWaiterResponse(bool accepted, string message)
        {
            Accepted = accepted;
            Message = message;
        }

        [JsonProperty("Accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("Message")]
        public string Message { get; set; }
    }
}
