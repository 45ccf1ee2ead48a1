/*
 * Keeps the plugin's English texts in one key-to-text table and writes it to the localization
 * service in three ways. InstallAsync adds or overwrites every entry, UpdateAsync adds only keys
 * not yet stored so existing texts keep their wording, and UnInstallAsync deletes by a prefix and
 * then key by key. Each resolves ILocalizationService from EngineContext.Current, so each needs
 * the engine to be set first. The keys do not share one prefix (Admin.…,
 * Plugins.GPCPaymentGateways.…, constants from several classes), so prefix deletion alone would
 * miss some of them, and the per-key loop covers each one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Installs, updates and removes the plugin's locale resources
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Gets the plugin's locale resources in English
        /// </summary>
        public static IReadOnlyDictionary<string, string> Resources { get; } = new Dictionary<string, string>
        {
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.PersonalAccessToken"] = "Access token",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.ApplicationID"] = "Application ID",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.LocationId"] = "Location",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.UseSandbox"] = "Use sandbox",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SupportMultiCurrency"] = "Support multi-currency",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.TransactMode"] = "Transaction mode",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.CreateOrderMode"] = "Create the order",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SkipPaymentInfo"] = "Skip payment info",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.ValidateAddress"] = "Validate address",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.IgnoreOrderItems"] = "Ignore order items",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.AdditionalFee"] = "Additional fee",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.AdditionalFeePercentage"] = "Additional fee. Use percentage",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.showDebugInfo"] = "Show debug info",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.WebhookUrl"] = "Webhook URL",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.WebhookSignatureKey"] = "Webhook signature key",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SquareVersion"] = "Square version",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.StoreUrl"] = "Store URL",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.EmptyCart"] = "Your cart is empty.",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderTotal"] = "The order total could not be calculated.",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.PaymentCreation"] = "The Square payment could not be processed.",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.PaymentException"] = "An error occurred while placing the order: {0}",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderCreation"] = "The order could not be created (Square order {0}).",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderGuid"] = "No order was found for the reference {0}.",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.CustomerInfo"] = "The Square customer {0} could not be read.",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderAndPaymentMatchError"] = "The order total {0} does not match the amount paid {1}.",
            ["Plugins.GPCPaymentGateways.SquarePaymentFlow.General.Module.Title.ErrorMessage"] = "Square payment error: {0}",
            ["CyvaZa.SquarePaymentFlow.CheckoutURLNotReachable"] = "The Square checkout could not be reached.",
            [SquarePaymentFlowDefaults.PluginDescriptionResource] = "Pay by card on Square's secure checkout page.",
            [SquarePaymentFlowDefaults.FailedCreateCheckoutUrl] = "The Square checkout URL could not be created.",
            [Defaults.SystemWarning_TrialExpired] = "The trial period has expired.",
            [Defaults.SystemWarning_NeedRegister] = "The plugin is not registered: enter its serial number on its settings page.",
            [ZENDATRADefault.PluginUnavailableKey] = "The plugin is unavailable: its trial period has expired.",
            [ZENDATRADefault.PluginUnRegistedKey] = "The plugin is not registered.",
            [ZENDATRADefault.MismatchMessageKey] = "Older copies of the plugin were found: delete them and restart the application.",
            [ZENDATRADefault.SavedSuccessfullyKey] = "The settings have been saved.",
            [PluginLog.DebugLog] = "Square payment request for the cart:",
            [PluginLog.OrderTotalError] = "The order total could not be calculated.",
            [PluginLog.OrderTotal] = "Order total: {0}",
            [PluginLog.BreakdownItems] = "Order items:",
            [PluginLog.ItemBreakdown] = "{0}; Qty = {1}; Price = {2}; Discount = {3}",
            [PluginLog.ShippingTotalError] = "The shipping total could not be calculated.",
            [PluginLog.BreakdownShipping] = "Shipping",
            [PluginLog.BreakdownPaymentFee] = "Payment fee",
            [PluginLog.BreakdownOrderDiscount] = "Discount",
            [PluginLog.BreakdownRewardPoint] = "Reward points",
            [PluginLog.BreakdownGiftCard] = "Gift card",
            [PluginLog.BreakdownMismatch] = "The items add up to {0}, the order total is {1}.",
            [PluginLog.BreakdownMismatchRemove] = "Rounding",
            [PluginLog.BreakdownMismatchAdjust] = "Rounding",
            [PluginLog.BreakdownOrderTotal] = "Total",
            [PluginLog.FinalReview] = "Line items sent to Square:",
            [PluginLog.BreakdownKeys] = "Buyer email = ",
            [PluginLog.BreakdownIKeys] = "; Idempotency key = ",
        };

        /// <summary>
        /// Installs the plugin's locale resources
        /// </summary>
        public static async Task InstallAsync()
        {
            // Passes a new Dictionary copy, so the service gets a writable dictionary while the
            // shared read-only table stays unchanged.
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>(Resources));
        }

        /// <summary>
        /// Adds the plugin's locale resources that are missing
        /// </summary>
        public static async Task UpdateAsync()
        {
            // Resolved once and reused for every existence check and the final write.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var missing = new Dictionary<string, string>();
            foreach (var (key, text) in Resources)
            {
                // Keys that already exist, including texts edited after install, are left as they
                // are. If only the two Defaults system warning keys are missing, just those two
                // are written.
                if (!await localizationService.ResourceExistsAsync(key))
                    missing[key] = text;
            }

            // Writes all missing entries in one batch after the loop rather than one call per key.
            await localizationService.AddOrUpdateLocaleResourceAsync(missing);
        }

        /// <summary>
        /// Removes the plugin's locale resources and those under the prefix
        /// </summary>
        /// <param name="prefix">Prefix of the resource keys to remove</param>
        public static async Task UnInstallAsync(string prefix)
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Prefix deletion runs first, and the loop then removes each listed key whatever
            // prefix the caller passed, including keys outside that prefix.
            await localizationService.DeleteLocaleResourcesAsync(prefix);
            foreach (var key in Resources.Keys)
                await localizationService.DeleteLocaleResourcesAsync(key);
        }
    }
}
