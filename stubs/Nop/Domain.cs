// Stand-in for nopCommerce (Nop.Core.Domain): the host's entities and settings that the plugin and the example use.
// Not nopCommerce itself: plain classes, kept in memory by the stand-in services.
using System;
using System.Collections.Generic;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? CurrencyId { get; set; }

        /// <summary>
        /// Gets or sets whether the customer is an administrator (the stand-in's whole permission model)
        /// </summary>
        public bool IsAdmin { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string AdminAreaStoreScopeConfigurationAttribute => "AdminAreaStoreScopeConfiguration";
    }

    public class RewardPointsHistory : BaseEntity
    {
        public decimal UsedAmount { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new List<string>();
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; }
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string CheckoutAttributesXml { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal DiscountAmountInclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CheckoutAttribute : BaseEntity
    {
        public string Name { get; set; }
    }

    public class CheckoutAttributeValue : BaseEntity
    {
        public int CheckoutAttributeId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
    }

    public class GiftCardUsageHistory : BaseEntity
    {
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
    }
}
