using Newtonsoft.Json;
namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// The wire keys are lower camel case, set by the attributes and not by the C# names.
    /// </summary>
    public class Waiter
    {
        /// <summary>
        /// Строковый ИД сотрудника
        /// </summary>
        [JsonProperty ("posId")]
        public string PosId { get; set;}

        /// <summary>
        /// Имя сотрудника
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set;}
    }
}
