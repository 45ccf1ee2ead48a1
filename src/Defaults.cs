namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Represents the plugin's general constants
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// Gets the name of the error parameter of the failure page
        /// </summary>
        public const string ErrorKey = "errorMessage";

        /// <summary>
        /// Gets the prefix of the plugin's locale resources
        /// </summary>
        public const string LocaleResourcePrefix = "Plugins.Payments.SquarePaymentFlow.";

        /// <summary>
        /// Gets the resource key of the warning when the trial has expired
        /// </summary>
        public const string SystemWarning_TrialExpired = "Plugins.Payments.SquarePaymentFlow.SystemWarning.TrialExpired";

        /// <summary>
        /// Gets the resource key of the warning when the plugin is not registered
        /// </summary>
        public const string SystemWarning_NeedRegister = "Plugins.Payments.SquarePaymentFlow.SystemWarning.NeedRegister";
    }
}
