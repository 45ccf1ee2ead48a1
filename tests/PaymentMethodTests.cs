/*
 * Tests the plugin as a payment method of the host: install and uninstall, its row in the admin
 * list, the fee and behaviour shown at checkout, and the operations it refuses. Each test uses a
 * fresh host, and the cart filled by StartCheckoutAsync totals 45.00 before shipping and fee.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Xunit;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Tests
{
    public class PaymentMethodTests
    {
        [Fact]
        public async Task InstallTwice_ThenUninstall_RemovesSettingsResources_AndDeactivates()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();
            // A second install must not add the system name to the active methods twice.
            await host.InstallAsync();
            var settingService = host.Resolve<ISettingService>();
            Assert.Single((await settingService.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);

            await host.PostAsync($"/Admin/Uninstall?systemName={PluginLog.SystemName}");

            Assert.Empty((await settingService.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
            // Uninstall removes the stored settings and every locale resource that install added,
            // checked key by key.
            Assert.False(await settingService.SettingExistsAsync(new SquarePaymentFlowSettings(), s => s.CreateOrderMode));
            var localizationService = host.Resolve<ILocalizationService>();
            foreach (var key in InstallLocaleResources.Resources.Keys)
                Assert.False(await localizationService.ResourceExistsAsync(key), key);
            Assert.Contains("<td class=\"active\">False</td>", await host.GetPageAsync("/Admin/PaymentMethods"));
        }

        [Fact]
        public async Task PaymentMethodsList_ShowsActiveMethod_WithConfigureLinkToSettingsPage()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();

            var page = await host.GetPageAsync("/Admin/PaymentMethods");

            Assert.Contains("<td class=\"active\">True</td>", page);
            // The configure link points at the plugin's own settings page, and that page must
            // render.
            Assert.Contains("href=\"http://localhost/Admin/SquarePaymentFlowSettings/Configure\"", page);
            Assert.Contains("Access token", await host.GetPageAsync("/Admin/SquarePaymentFlowSettings/Configure"));
        }

        [Fact]
        public async Task CheckoutPaymentMethod_ShowsDescription_FixedAndPercentageFee_TypeAndSkipByMode()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(("AdditionalFee", "1.5"), ("SkipPaymentInfo", "true"));

            var page = await host.GetPageAsync("/Checkout/PaymentMethod");
            Assert.Contains("Pay by card on Square&#39;s secure checkout page.", page);
            // In the default after-payment mode the method is a standard one and is not skipped,
            // even with SkipPaymentInfo set.
            Assert.Contains("<td class=\"fee\">1.50</td><td class=\"hidden\">False</td><td class=\"type\">Standard</td><td class=\"skip\">False</td>", page);

            await host.SaveSettingsAsync(("AdditionalFee", "10"), ("AdditionalFeePercentage", "true"), ("CreateOrderModeId", "0"), ("SkipPaymentInfo", "true"));

            page = await host.GetPageAsync("/Checkout/PaymentMethod");
            // In mode "0" with a 10 percent fee, the fee is 10% of the 45.00 cart, which is 4.50.
            // The method becomes a redirection one and the payment info step is skipped.
            Assert.Contains("<td class=\"fee\">4.50</td><td class=\"hidden\">False</td><td class=\"type\">Redirection</td><td class=\"skip\">True</td>", page);
        }

        [Fact]
        public async Task CheckoutConfirm_AfterPaymentMode_PlacesPendingOrder_AndShowsItsDetails()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(("AdditionalFee", "1.5"));

            var response = await host.PostAsync("/Checkout/Confirm");

            var order = Assert.Single(host.Orders);
            // After-payment mode places the order at once and sends the buyer to its details page
            // instead of to Square.
            Assert.Equal("/orderdetails/1", response.Headers.Location.OriginalString);
            Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
            // 45.00 cart + 5.00 shipping + 1.50 fee = 51.50.
            Assert.Equal(51.50m, order.OrderTotal);
            Assert.Equal(1.50m, order.PaymentMethodAdditionalFeeInclTax);
        }

        [Fact]
        public async Task CaptureVoidRecurringAndCancel_AreNotSupported()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();
            // The plugin manager is resolved from a new scope, which is disposed at the end of the
            // test.
            using var scope = host.Services.CreateScope();
            var method = await scope.ServiceProvider.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(PluginLog.SystemName);

            Assert.False(method.SupportCapture || method.SupportVoid);
            Assert.Equal(RecurringPaymentType.NotSupported, method.RecurringPaymentType);
            // Each refused operation returns exactly one error instead of throwing.
            Assert.Single((await method.CaptureAsync(new CapturePaymentRequest())).Errors);
            Assert.Single((await method.VoidAsync(new VoidPaymentRequest())).Errors);
            Assert.Single((await method.ProcessRecurringPaymentAsync(new ProcessPaymentRequest())).Errors);
            Assert.Single((await method.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Errors);
        }
    }
}
