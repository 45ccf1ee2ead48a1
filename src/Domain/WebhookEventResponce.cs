/*
 * Maps the snake_case fields of a JSON webhook payload onto string properties using Newtonsoft
 * attributes, so "merchant_id" fills MerchantId.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Domain {
    public class WebhookEventResponce {

        /// <summary>
        /// Any field absent from the JSON leaves its property null.
        /// </summary>
        [JsonProperty(PropertyName = "merchant_id")]
        public string MerchantId { get; set; }
        [JsonProperty(PropertyName = "location_id")]
        public string LocationId { get; set; }
        [JsonProperty(PropertyName = "event_type")]
        public string EventType { get; set; }
        [JsonProperty(PropertyName = "entity_id")]
        public string EntityId { get; set; }
    }
}
