using Newtonsoft.Json;
 
namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// Amount is non-nullable, so an absent amount deserializes as 0 and is always written out.
    /// </summary>
    public class Payment
    {
        /// <summary>
        /// Идентификатор транзакции
        /// </summary>
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        /// <summary>
        /// Тип операции (код)
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Сумма операции
        /// </summary>
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }
}
