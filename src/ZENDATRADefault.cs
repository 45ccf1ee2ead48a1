namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Represents the constants of the settings page
    /// </summary>
    public static class ZENDATRADefault
    {
        /// <summary>
        /// Gets the resource key of the notice when the plugin is unavailable
        /// </summary>
        public const string PluginUnavailableKey = "Plugins.Payments.SquarePaymentFlow.PluginUnavailable";

        /// <summary>
        /// Gets the resource key of the notice when the plugin is not registered
        /// </summary>
        public const string PluginUnRegistedKey = "Plugins.Payments.SquarePaymentFlow.PluginUnregistered";

        /// <summary>
        /// Gets the resource key of the notice of stale copies of the plugin
        /// </summary>
        public const string MismatchMessageKey = "Plugins.Payments.SquarePaymentFlow.MismatchFiles";

        /// <summary>
        /// Gets the resource key of the notice after saving
        /// </summary>
        public const string SavedSuccessfullyKey = "Plugins.Payments.SquarePaymentFlow.SavedSuccessfully";

        /// <summary>
        /// Gets the text before the path of the loaded plugin file
        /// </summary>
        public const string LoadedFileKey = "Loaded plugin file: ";

        /// <summary>
        /// Gets the text before the path of a plugin file found
        /// </summary>
        public const string BinFileKey = "Plugin file found: ";

        /// <summary>
        /// Gets the text before the path of a stale plugin file
        /// </summary>
        public const string MismatchFileKey = "Older plugin file: ";

        /// <summary>
        /// Gets the text before an error of fetching the locations
        /// </summary>
        public const string FetchLocationIDErrorKey = "Could not fetch the Square locations: ";

        /// <summary>
        /// Gets the content type of the log file
        /// </summary>
        public const string LogTextFormat = "text/plain";
    }
}
