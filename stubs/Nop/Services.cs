// Stand-in for nopCommerce (Nop.Services): the host's service contracts and payment types that the plugin and the example use.
// Not nopCommerce itself: only the members that are called; the in-memory implementations are in Implementations.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Plugins;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Makes a select list of an enum's values, the current one selected
        /// </summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj) where TEnum : struct, Enum
        {
            // Each option's text is the raw enum member name from ToString, unlike nopCommerce's
            // ToSelectListAsync, which by default shows localized enum names; the option value is
            // the member's integer value, and the current value is passed as the selected value.
            var values = Enum.GetValues<TEnum>().Select(value => new { Id = Convert.ToInt32(value), Name = value.ToString() });
            return Task.FromResult(new SelectList(values, "Id", "Name", Convert.ToInt32(enumObj)));
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        /// <summary>
        /// Gets a resource text; a missing key gives the key
        /// </summary>
        Task<string> GetResourceAsync(string resourceKey);
        Task<bool> ResourceExistsAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    public static class StandardPermissionProvider
    {
        public const string ManagePaymentMethods = "ManagePaymentMethods";
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task UpdateAddressAsync(Address address);
    }

    public interface IGenericAttributeService
    {
        Task<T> GetAttributeAsync<T>(BaseEntity entity, string key, int storeId = 0);
        Task SaveAttributeAsync<T>(BaseEntity entity, string key, T value, int storeId = 0);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
    }
}

namespace Nop.Services.Orders
{
    public class AppliedGiftCard
    {
        public decimal AmountCanBeUsed { get; set; }
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task UpdateOrderAsync(Order order);
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(Nop.Services.Payments.ProcessPaymentRequest processPaymentRequest);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);
        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
    }

    public interface IRewardPointService
    {
        Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
    }

    public interface IGiftCardService
    {
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
    }

    public interface ICheckoutAttributeParser
    {
        IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseCheckoutAttributeValues(string attributesXml);
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>
    /// Describes a plugin (made from its plugin.json)
    /// </summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public Type PluginType { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }

    public static class NopPluginDefaults
    {
        public static string Path => "~/Plugins";
        public static string ShadowCopyPath => "~/Plugins/bin";
    }
}

namespace Nop.Services.Payments
{
    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
    }

    public class ProcessPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// A payment method plugin
    /// </summary>
    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        string GetPublicViewComponentName();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
        Task<IList<IPaymentMethod>> LoadAllPluginsAsync();
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}
