/*
 * Holds only an order identifier string, with no defaults or validation.
 */
namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Domain {
    public class ConfirmOrderEventResponce {
        public string OrderId { get; set; }
    }
}
