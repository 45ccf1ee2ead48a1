/*
 * Adds a warning to the admin system warnings when a newly created TestDataPlugin reports
 * IsExpired or, failing that, is not IsRegisted. The warning text comes from a localized resource,
 * and nothing is added when neither check applies.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Represents a system warning created event consumer
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly ILocalizationService _localizationService;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        #endregion
        /// <summary>
        /// Handle HandleEventAsync
        /// </summary>
        /// <param name="eventMessage">eventMessage</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            // An empty message means no warning. It also stays empty if the resource lookup
            // returns an empty string.
            var message = "";

            var plugin = new TestDataPlugin();
            // Expiry is checked first, so an expired plugin gets only the expired message, even
            // when it is also unregistered.
            if (plugin.IsExpired)
            {
                message = await _localizationService.GetResourceAsync(Defaults.SystemWarning_TrialExpired);
            }
            else if (!plugin.IsRegisted)
            {
                message = await _localizationService.GetResourceAsync(Defaults.SystemWarning_NeedRegister);
            }

            if (string.IsNullOrEmpty(message))
                return;

            // The text is prefixed with PluginLog.SystemName and a colon, which tells the admin
            // which plugin raised it.
            var systemWarning = new SystemWarningModel
            {
                Level = SystemWarningLevel.Warning,
                Text = PluginLog.SystemName + ": " + message,
                DontEncode = true
            };

            eventMessage.SystemWarnings.Add(systemWarning);

        }
    }
}
