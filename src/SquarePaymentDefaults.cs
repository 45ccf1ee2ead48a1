namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Represents the plugin's constants for Square
    /// </summary>
    public static class SquarePaymentDefaults
    {
        /// <summary>
        /// Gets the plugin's folder
        /// </summary>
        public const string PluginFolder = "~/Plugins/Payments.SquarePaymentFlow/";

        /// <summary>
        /// Gets the file name of the plugin's assembly
        /// </summary>
        public const string DLLFileName = "MelveVo.Plugin.Payments.SquarePaymentFlow.dll";

        /// <summary>
        /// Gets the route name of the page the buyer comes back to from Square
        /// </summary>
        public const string ConfirmPageRoute = "Plugin.Payments.SquarePaymentFlow.ConfirmPage";

        /// <summary>
        /// Gets the route name of Square's webhook
        /// </summary>
        public const string WebhookRoute = "Plugin.Payments.SquarePaymentFlow.Webhook";

        /// <summary>
        /// Gets the user agent of the calls to Square
        /// </summary>
        public const string UserAgent = "MelveVo-SquarePaymentFlow-plugin";

        /// <summary>
        /// Gets the status of an active Square location
        /// </summary>
        public const string ActiveLocationStatus = "ACTIVE";
    }
}
