// The data a store has, seeded into the nopCommerce stand-in, and a Square sandbox account in the Square stand-in.
using System;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Square;
using Location = Square.Models.Location;

namespace Example
{
    /// <summary>
    /// Fills the in-memory repositories and settings with what checkout and the admin pages need:
    /// stores, a currency, an address chain, customers, products and a Square sandbox account.
    /// </summary>
    public static class SeedData
    {
        /// <summary>
        /// The access token of the seeded Square sandbox account
        /// </summary>
        public const string SquareAccessToken = "EXAMPLE-SANDBOX-ACCESS-TOKEN";

        /// <summary>
        /// Resolves repositories and the setting service from the built provider, so it can only
        /// run after the app is built; Program calls it before routes are mapped and serving
        /// starts.
        /// </summary>
        public static void Seed(IServiceProvider services)
        {
            // Returns the inserted entity so that later inserts can use its assigned Id (country,
            // then state, then address, then customers).
            T Insert<T>(T entity) where T : Nop.Core.BaseEntity => services.GetRequiredService<MemoryRepository<T>>().Insert(entity);

            Insert(new Store { Name = "Example store", Url = "http://localhost:5080/" });
            // A second store gives the store scope switch a real id other than the first.
            Insert(new Store { Name = "Second store", Url = "http://second.localhost:5080/" });
            var usd = Insert(new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1m });
            var country = Insert(new Country { Name = "United States", TwoLetterIsoCode = "US" });
            var state = Insert(new StateProvince { CountryId = country.Id, Name = "New York", Abbreviation = "NY" });
            var address = Insert(new Address
            {
                FirstName = "Ada", LastName = "Admin", Email = "admin@example.com", CountryId = country.Id, StateProvinceId = state.Id,
                City = "New York", Address1 = "1 Main Street", ZipPostalCode = "10001"
            });
            // Both customers share one address for billing and shipping. Only this one has IsAdmin
            // set, which GetOrderAsync uses to allow viewing other customers' orders.
            Insert(new Customer { Email = "admin@example.com", IsAdmin = true, BillingAddressId = address.Id, ShippingAddressId = address.Id });
            Insert(new Customer { Email = "guest@example.com", IsAdmin = false, BillingAddressId = address.Id, ShippingAddressId = address.Id });
            Insert(new Product { Name = "Coffee mug", Price = 12.50m });
            Insert(new Product { Name = "T-shirt", Price = 20m });
            Insert(new Product { Name = "Notebook", Price = 7.99m });

            var settingService = services.GetRequiredService<ISettingService>();
            // Seed is synchronous, so each save is awaited with Wait. The primary currency points
            // at the Id just given to the inserted USD row.
            settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id }).Wait();
            settingService.SaveSettingAsync(new ShoppingCartSettings { RoundPricesDuringCalculation = true }).Wait();
            settingService.SaveSettingAsync(new PaymentSettings()).Wait();

            // Registers the account under SquareAccessToken with two locations, one ACTIVE and one
            // INACTIVE, both with card processing, so location lists show both states.
            SquareService.AddAccount(SquareAccessToken, "EXAMPLE-MERCHANT", "Example Coffee",
                new Location("EXAMPLE-LOCATION-MAIN", "Main Street", "Example Coffee", "ACTIVE", new[] { "CREDIT_CARD_PROCESSING" }),
                new Location("EXAMPLE-LOCATION-CLOSED", "Old Street", "Example Coffee", "INACTIVE", new[] { "CREDIT_CARD_PROCESSING" }));
        }
    }
}
