/*
 * Checks that installing the plugin, with no settings saved, stores the default settings, adds the
 * localized description and makes this plugin the only active payment method.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Tests
{
    public class InstallTests
    {
        [Fact]
        public async Task Install_SavesDefaultSettings_InstallsResources_ActivatesMethod()
        {
            using var host = new ExampleHost();

            await host.InstallAsync();

            var settings = await host.LoadSettingsAsync();
            // The defaults are order creation after payment and authorize-and-capture.
            Assert.Equal(CreateOrderMode.AfterPayment, settings.CreateOrderMode);
            Assert.Equal(TransactMode.AuthorizeAndCapture, settings.TransactMode);
            Assert.Equal("Pay by card on Square's secure checkout page.",
                await host.Resolve<ILocalizationService>().GetResourceAsync(SquarePaymentFlowDefaults.PluginDescriptionResource));
            // The active list holds exactly this plugin's system name and nothing else.
            Assert.Equal(new[] { PluginLog.SystemName },
                (await host.Resolve<ISettingService>().LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
        }
    }
}
