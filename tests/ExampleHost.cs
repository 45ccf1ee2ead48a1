using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SquarePaymentFlow;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Tests
{
    /// <summary>
    /// The example host with fresh in-memory data, and a browser-like client that follows no redirects
    /// </summary>
    public sealed class ExampleHost : WebApplicationFactory<Program>
    {
        public const string SettingsUrl = "/Admin/SquarePaymentFlowSettings/Configure";

        public ExampleHost()
        {
            Client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        public HttpClient Client { get; }

        public T Resolve<T>() => Services.GetRequiredService<T>();

        public IList<Order> Orders => Resolve<MemoryRepository<Order>>().Table;

        public Task<SquarePaymentFlowSettings> LoadSettingsAsync(int storeId = 0) =>
            Resolve<ISettingService>().LoadSettingAsync<SquarePaymentFlowSettings>(storeId);

        public Task<HttpResponseMessage> PostAsync(string url, params (string name, string value)[] form) =>
            Client.PostAsync(url, new FormUrlEncodedContent(form.Select(field => new KeyValuePair<string, string>(field.name, field.value))));

        public async Task<string> GetPageAsync(string url)
        {
            var response = await Client.GetAsync(url);
            Assert.True(response.IsSuccessStatusCode, $"{url}: {response.StatusCode}");
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Adds a currency at the given rate to the primary one and makes it the seeded admin's
        /// </summary>
        public void UseCustomerCurrency(string currencyCode, decimal rate) =>
            Resolve<MemoryRepository<Nop.Core.Domain.Customers.Customer>>().GetById(1).CurrencyId =
                Resolve<MemoryRepository<Nop.Core.Domain.Directory.Currency>>().Insert(new() { Name = currencyCode, CurrencyCode = currencyCode, Rate = rate }).Id;

        public Task<HttpResponseMessage> InstallAsync() => PostAsync($"/Admin/Install?systemName={PluginLog.SystemName}");

        /// <summary>
        /// Saves the settings page with the seeded Square token in sandbox, after payment, and the given fields
        /// </summary>
        public async Task<string> SaveSettingsAsync(params (string name, string value)[] fields)
        {
            var form = new Dictionary<string, string>
            {
                ["PersonalAccessToken"] = Example.SeedData.SquareAccessToken, ["UseSandbox"] = "true", ["TransactModeId"] = "2",
                ["CreateOrderModeId"] = "2", ["AdditionalFee"] = "0", ["LocationId"] = "EXAMPLE-LOCATION-MAIN"
            };
            foreach (var (name, value) in fields)
                form[name] = value;

            var response = await PostAsync(SettingsUrl, form.Select(field => (field.Key, field.Value)).ToArray());
            Assert.True(response.IsSuccessStatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Installs and configures the plugin, fills the cart (2 x 12.50 and 1 x 20.00) and selects the payment method
        /// </summary>
        public async Task<HttpResponseMessage> StartCheckoutAsync(params (string name, string value)[] settings)
        {
            await InstallAsync();
            await SaveSettingsAsync(settings);
            await PostAsync("/ShoppingCart/Add?productId=1&quantity=2");
            await PostAsync("/ShoppingCart/Add?productId=2&quantity=1");
            return await PostAsync("/Checkout/PaymentMethod", ("paymentmethod", PluginLog.SystemName));
        }

        /// <summary>
        /// Gets the Square checkout URL the payment info step links to
        /// </summary>
        public async Task<string> GetCheckoutUrlAsync() =>
            System.Text.RegularExpressions.Regex.Match(await GetPageAsync("/Checkout/PaymentInfo"), "class=\"square-checkout\" href=\"([^\"]+)\"").Groups[1].Value;

        /// <summary>
        /// Gets the Square order behind a checkout URL
        /// </summary>
        public static Square.Models.Order GetSquareOrder(string checkoutUrl, out Square.Models.PaymentLink paymentLink)
        {
            Assert.True(Square.SquareService.TryGetCheckout("EXAMPLE-MERCHANT", checkoutUrl.Split('/').Last(), out paymentLink, out var order), checkoutUrl);
            return order;
        }

        /// <summary>
        /// Pays at the Square stand-in's hosted checkout page of the URL; returns the Square order id handed back
        /// </summary>
        public async Task<string> PayAsync(string checkoutUrl, string email = "")
        {
            var response = await PostAsync(new Uri(checkoutUrl).AbsolutePath, ("email", email));
            Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
            return Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(response.Headers.Location.Query)["orderId"];
        }
    }
}
