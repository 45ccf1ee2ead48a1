namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Represents the payment method's constants
    /// </summary>
    public static class SquarePaymentFlowDefaults
    {
        /// <summary>
        /// Gets the resource key of the payment method description
        /// </summary>
        public const string PluginDescriptionResource = "Plugins.Payments.SquarePaymentFlow.PaymentMethodDescription";

        /// <summary>
        /// Gets the resource key of the error when no checkout URL is made
        /// </summary>
        public const string FailedCreateCheckoutUrl = "Plugins.Payments.SquarePaymentFlow.FailedCreateCheckoutUrl";

        /// <summary>
        /// Gets the URL of the checkout failure page
        /// </summary>
        public const string CheckoutResultFailureUrl = "/Plugins/SquarePaymentFlow/Error";

        /// <summary>
        /// Gets the name of the view component of the "payment info" checkout step
        /// </summary>
        public const string PAYMENT_INFO_VIEW_COMPONENT_NAME = "SquarePaymentFlowPayment";
    }
}
