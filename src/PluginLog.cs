namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Represents the plugin's system name and the keys of the texts it logs and names line items with
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// Gets the plugin's system name
        /// </summary>
        public const string SystemName = "Payments.SquarePaymentFlow";

        public const string DebugLog = "Plugins.Payments.SquarePaymentFlow.Log.DebugLog";
        public const string OrderTotalError = "Plugins.Payments.SquarePaymentFlow.Log.OrderTotalError";
        public const string OrderTotal = "Plugins.Payments.SquarePaymentFlow.Log.OrderTotal";
        public const string BreakdownItems = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownItems";
        public const string ItemBreakdown = "Plugins.Payments.SquarePaymentFlow.Log.ItemBreakdown";
        public const string ShippingTotalError = "Plugins.Payments.SquarePaymentFlow.Log.ShippingTotalError";
        public const string BreakdownShipping = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownShipping";
        public const string BreakdownPaymentFee = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownPaymentFee";
        public const string BreakdownOrderDiscount = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownOrderDiscount";
        public const string BreakdownRewardPoint = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownRewardPoint";
        public const string BreakdownGiftCard = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownGiftCard";
        public const string BreakdownMismatch = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownMismatch";
        public const string BreakdownMismatchRemove = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownMismatchRemove";
        public const string BreakdownMismatchAdjust = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownMismatchAdjust";
        public const string BreakdownOrderTotal = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownOrderTotal";
        public const string FinalReview = "Plugins.Payments.SquarePaymentFlow.Log.FinalReview";
        public const string BreakdownKeys = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownKeys";
        public const string BreakdownIKeys = "Plugins.Payments.SquarePaymentFlow.Log.BreakdownIKeys";
    }

    /// <summary>
    /// Gives the English texts the plugin installs
    /// </summary>
    public static class PluginNopResourceDisplayName
    {
        /// <summary>
        /// Gets the English text of a resource key; an unknown key gives the key
        /// </summary>
        public static string GetField(string key)
        {
            return InstallLocaleResources.Resources.TryGetValue(key, out var text) ? text : key;
        }
    }
}
