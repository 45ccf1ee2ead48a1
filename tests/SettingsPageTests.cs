/*
 * Tests the plugin's admin settings page: what it shows after install, saving with good and bad
 * tokens, store-scoped overrides, the debug log actions, access control, and the stale-copy and
 * licence notices. Saves go through ExampleHost.SaveSettingsAsync, which sends the seeded sandbox
 * token and default fields unless a test overrides them. The Square locations, the version and any
 * errors on the page come from calls made with the saved token.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Tests
{
    public class SettingsPageTests
    {
        /// <summary>
        /// This notice is expected both with no serial number and with one, as the last test shows.
        /// </summary>
        private const string Unregistered = "<div class=\"alert alert-error\">The plugin is not registered.</div>";

        [Fact]
        public async Task Configure_AfterInstall_NoToken_NoLocations_LicenceNotice_WebhookUrl()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();

            var page = await host.GetPageAsync(ExampleHost.SettingsUrl);

            // With no token saved, no locations can be fetched, so the select is empty and no
            // Square version is shown.
            Assert.Contains("<select id=\"LocationId\" name=\"LocationId\"></select>", page);
            Assert.Contains("<td id=\"square-version\"></td>", page);
            Assert.Contains(Unregistered, page);
            Assert.Contains("<td id=\"webhook-url\">http://localhost/Plugins/SquarePaymentFlow/Webhook</td>", page);
            // At the default store scope no override checkboxes are rendered.
            Assert.DoesNotContain("_OverrideForStore", page);
        }

        [Fact]
        public async Task Save_SeededToken_SavesSettings_ListsAndChoosesActiveLocation_ShowsVersion()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();

            // An empty LocationId, an untrimmed serial number and a 2.5 fee test how saving fills
            // in, trims and stores fields.
            var page = await host.SaveSettingsAsync(("LocationId", ""), ("AdditionalFee", "2.5"), ("IgnoreOrderItems", "true"), ("SerialNumber", " SN-1 "));

            Assert.Contains("<div class=\"alert alert-success\">The settings have been saved.</div>", page);
            page = await host.GetPageAsync(ExampleHost.SettingsUrl);
            // With LocationId sent empty, the active location is chosen, and the closed one is not
            // listed at all.
            Assert.Contains("<option selected=\"selected\" value=\"EXAMPLE-LOCATION-MAIN\">Example Coffee (Main Street)</option>", page);
            Assert.DoesNotContain("EXAMPLE-LOCATION-CLOSED", page);
            Assert.Contains("<td id=\"square-version\">2024-10-17</td>", page);
            var settings = await host.LoadSettingsAsync();
            // The serial number is stored trimmed: " SN-1 " becomes "SN-1".
            Assert.Equal(("EXAMPLE-LOCATION-MAIN", 2.5m, true, "SN-1", true),
                (settings.LocationId, settings.AdditionalFee, settings.IgnoreOrderItems, settings.SerialNumber, settings.UseSandbox));
        }

        [Fact]
        public async Task Save_UnknownToken_ShowsSquareError_AndThePageStillOpens()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();

            var page = await host.SaveSettingsAsync(("PersonalAccessToken", "UNKNOWN"));

            // A token that Square refuses gives an error naming the failed location fetch, both
            // right after saving and when the page is opened again.
            Assert.Contains("<div class=\"alert alert-error\">Could not fetch the Square locations: This request could not be authorized.</div>", page);
            Assert.Contains("Could not fetch the Square locations", await host.GetPageAsync(ExampleHost.SettingsUrl));
        }

        [Fact]
        public async Task StoreScope_OverriddenFieldIsTheStores_OthersKeepTheDefaults()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();
            await host.SaveSettingsAsync();
            // Switches the admin's configuration scope to store 2 before the second save.
            await host.Client.GetAsync("/Admin/ChangeStoreScopeConfiguration?storeid=2");

            await host.SaveSettingsAsync(("AdditionalFee", "3"), ("AdditionalFee_OverrideForStore", "true"), ("IgnoreOrderItems", "true"),
                ("LocationId", "EXAMPLE-LOCATION-CLOSED"), ("LocationId_OverrideForStore", "true"));

            // Only fields sent with _OverrideForStore are stored for store 2. AdditionalFee
            // becomes 3 there, while IgnoreOrderItems, sent without an override flag, stays false.
            Assert.Equal((3m, false), ((await host.LoadSettingsAsync(2)).AdditionalFee, (await host.LoadSettingsAsync(2)).IgnoreOrderItems));
            Assert.True(await host.Resolve<Nop.Services.Configuration.ISettingService>().SettingExistsAsync(await host.LoadSettingsAsync(2), settings => settings.LocationId, 2));
            // A store-level LocationId is stored, but it holds the active location, not the closed
            // one that was sent.
            Assert.Equal("EXAMPLE-LOCATION-MAIN", (await host.LoadSettingsAsync(2)).LocationId);
            // The default store keeps the fee of 0 and false from the first save.
            Assert.Equal((0m, false), ((await host.LoadSettingsAsync()).AdditionalFee, (await host.LoadSettingsAsync()).IgnoreOrderItems));
            Assert.Contains("checked=\"checked\" data-val=\"true\" data-val-required=\"The AdditionalFee_OverrideForStore field is required.\" id=\"AdditionalFee_OverrideForStore\"",
                await host.GetPageAsync(ExampleHost.SettingsUrl));

            await host.Client.GetAsync("/Admin/ChangeStoreScopeConfiguration?storeid=0");
            var page = await host.GetPageAsync(ExampleHost.SettingsUrl);
            Assert.Contains("id=\"AdditionalFee\" name=\"AdditionalFee\" type=\"text\" value=\"0\"", page);
            Assert.DoesNotContain("_OverrideForStore", page);
        }

        [Fact]
        public async Task DebugLog_IsWrittenWhenOn_Downloaded_AndCleared()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(("showDebugInfo", "true"));
            // Starts from an empty log, so the check below sees only entries from this request.
            await host.Client.GetAsync("/Admin/SquarePaymentFlowSettings/ClearLogFile");

            await host.GetPageAsync("/Checkout/PaymentInfo");

            var log = await host.Client.GetAsync("/Admin/SquarePaymentFlowSettings/GetLogFile");
            Assert.Equal("text/plain", log.Content.Headers.ContentType.MediaType);
            // With debug on, rendering the payment info step writes the CreateCheckoutUrlAsync
            // call to the log.
            Assert.Contains("CreateCheckoutUrlAsync", await log.Content.ReadAsStringAsync());
            var cleared = await host.Client.GetAsync("/Admin/SquarePaymentFlowSettings/ClearLogFile");
            Assert.Equal(ExampleHost.SettingsUrl, cleared.Headers.Location.OriginalString);
            // Once the log is cleared, the download redirects instead of returning a file.
            Assert.Equal(HttpStatusCode.Redirect, (await host.Client.GetAsync("/Admin/SquarePaymentFlowSettings/GetLogFile")).StatusCode);

            await host.SaveSettingsAsync(("showDebugInfo", "false"));
            await host.GetPageAsync("/Checkout/PaymentInfo");
            // With debug off, rendering the page writes nothing, so the log stays absent.
            Assert.Equal(HttpStatusCode.Redirect, (await host.Client.GetAsync("/Admin/SquarePaymentFlowSettings/GetLogFile")).StatusCode);
        }

        [Fact]
        public async Task EveryAction_DeniesACustomerWhoIsNotAnAdmin()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();
            // The cookie makes requests run as customer 2, who is not an admin.
            host.Client.DefaultRequestHeaders.Add("Cookie", "customer=2");

            Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.GetAsync(ExampleHost.SettingsUrl)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.PostAsync(ExampleHost.SettingsUrl, ("PersonalAccessToken", "X"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.GetAsync("/Admin/SquarePaymentFlowSettings/GetLogFile")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.GetAsync("/Admin/SquarePaymentFlowSettings/ClearLogFile")).StatusCode);
            // The refused post must not have saved its token.
            Assert.True(string.IsNullOrEmpty((await host.LoadSettingsAsync()).PersonalAccessToken));
        }

        [Fact]
        public async Task OlderCopyOfThePluginInAnotherFolder_GivesTheMismatchNotice()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();
            var folder = Path.Combine(host.Resolve<IWebHostEnvironment>().ContentRootPath, "Plugins", "Payments.OldCopy");
            // Puts the Square SDK assembly under the plugin's DLL file name in another plugin
            // folder, and the page reports this file by its full path.
            var stale = Path.Combine(folder, SquarePaymentDefaults.DLLFileName);
            Directory.CreateDirectory(folder);
            File.Copy(typeof(Square.SquareClient).Assembly.Location, stale, true);
            try
            {
                var page = await host.GetPageAsync(ExampleHost.SettingsUrl);

                Assert.Contains("Older copies of the plugin were found", page);
                Assert.Contains($"Older plugin file: {stale}", page);
            }
            finally
            {
                // The folder is deleted even if an assertion fails, so the notice is gone for the
                // check below and for later tests.
                Directory.Delete(folder, true);
            }
            Assert.DoesNotContain("Older copies of the plugin were found", await host.GetPageAsync(ExampleHost.SettingsUrl));
        }

        [Fact]
        public async Task Licence_StaysUnregistered_WithASerialNumber_AndTheWarningsPageShowsIt()
        {
            using var host = new ExampleHost();
            await host.InstallAsync();

            // The serial number given here leaves the plugin unregistered.
            var page = await host.SaveSettingsAsync(("SerialNumber", "ANY-SERIAL"));

            Assert.Contains(Unregistered, page);
            Assert.Contains("<td id=\"registered\">False</td>", page);
            // The system warnings page repeats the notice, prefixed with
            // Payments.SquarePaymentFlow.
            Assert.Contains("Payments.SquarePaymentFlow: The plugin is not registered: enter its serial number on its settings page.",
                await host.GetPageAsync("/Admin/SystemWarnings"));
        }
    }
}
