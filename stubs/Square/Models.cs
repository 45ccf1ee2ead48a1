// Stand-in for Square's .NET SDK models (not the real SDK): plain data classes used by the in-memory Square service.
using System.Collections.Generic;
using System.Globalization;

namespace Square.Models
{
    /// <summary>An error reported by the Square service.</summary>
    public class Error
    {
        public Error(string category, string code, string detail = null, string field = null)
        {
            Category = category;
            Code = code;
            Detail = detail;
            Field = field;
        }

        public string Category { get; }
        public string Code { get; }
        public string Detail { get; }
        public string Field { get; }

        /// <inheritdoc />
        public override string ToString() => Detail == null ? Code : $"{Code}: {Detail}";
    }

    /// <summary>An amount of money in the smallest currency unit (e.g. cents).</summary>
    public class Money
    {
        public Money(long? amount = null, string currency = null)
        {
            Amount = amount;
            Currency = currency;
        }

        /// <summary>
        /// Amount counts minor units, and the ToString below always divides it by 100 and prints
        /// two decimals: 1999 with USD gives "19.99 USD", and a null amount gives "? USD". The
        /// SDK's Money.ToString instead lists the property values.
        /// </summary>
        public long? Amount { get; }
        public string Currency { get; }

        /// <inheritdoc />
        public override string ToString() =>
            (Amount.HasValue ? (Amount.Value / 100m).ToString("0.00", CultureInfo.InvariantCulture) : "?") + " " + Currency;
    }

    /// <summary>A postal address.</summary>
    public class Address
    {
        public Address(string addressLine1 = null, string addressLine2 = null, string addressLine3 = null, string locality = null,
            string sublocality = null, string sublocality2 = null, string sublocality3 = null, string administrativeDistrictLevel1 = null,
            string administrativeDistrictLevel2 = null, string administrativeDistrictLevel3 = null, string postalCode = null,
            string country = null, string firstName = null, string lastName = null)
        {
            AddressLine1 = addressLine1; AddressLine2 = addressLine2; AddressLine3 = addressLine3;
            Locality = locality; Sublocality = sublocality; Sublocality2 = sublocality2; Sublocality3 = sublocality3;
            AdministrativeDistrictLevel1 = administrativeDistrictLevel1; AdministrativeDistrictLevel2 = administrativeDistrictLevel2;
            AdministrativeDistrictLevel3 = administrativeDistrictLevel3; PostalCode = postalCode; Country = country;
            FirstName = firstName; LastName = lastName;
        }

        public string AddressLine1 { get; }
        public string AddressLine2 { get; }
        public string AddressLine3 { get; }
        public string Locality { get; }
        public string Sublocality { get; }
        public string Sublocality2 { get; }
        public string Sublocality3 { get; }
        public string AdministrativeDistrictLevel1 { get; }
        public string AdministrativeDistrictLevel2 { get; }
        public string AdministrativeDistrictLevel3 { get; }
        public string PostalCode { get; }
        public string Country { get; }
        public string FirstName { get; }
        public string LastName { get; }
    }

    /// <summary>A discount applied to one line item.</summary>
    public class OrderLineItemAppliedDiscount
    {
        public OrderLineItemAppliedDiscount(string uid = null, Money appliedMoney = null)
        {
            Uid = uid;
            AppliedMoney = appliedMoney;
        }

        public string Uid { get; }
        public Money AppliedMoney { get; }
    }

    /// <summary>One line of an order.</summary>
    public class OrderLineItem
    {
        public OrderLineItem(string quantity, string uid = null, string name = null, Money basePriceMoney = null,
            IList<OrderLineItemAppliedDiscount> appliedDiscounts = null, Money totalDiscountMoney = null)
        {
            Quantity = quantity;
            Uid = uid;
            Name = name;
            BasePriceMoney = basePriceMoney;
            AppliedDiscounts = appliedDiscounts;
            TotalDiscountMoney = totalDiscountMoney;
        }

        public string Quantity { get; }
        public string Uid { get; }
        public string Name { get; }
        public Money BasePriceMoney { get; }
        public IList<OrderLineItemAppliedDiscount> AppliedDiscounts { get; }
        public Money TotalDiscountMoney { get; }
    }

    /// <summary>An order-level discount with a fixed amount.</summary>
    public class OrderLineItemDiscount
    {
        public OrderLineItemDiscount(string name = null, Money amountMoney = null)
        {
            Name = name;
            AmountMoney = amountMoney;
        }

        public string Name { get; }
        public Money AmountMoney { get; }
    }

    /// <summary>A tender (a way an order was paid).</summary>
    public class Tender
    {
        public Tender(string id = null, string type = null, Money amountMoney = null, string paymentId = null)
        {
            Id = id;
            Type = type;
            AmountMoney = amountMoney;
            PaymentId = paymentId;
        }

        public string Id { get; }
        public string Type { get; }
        public Money AmountMoney { get; }
        public string PaymentId { get; }
    }

    /// <summary>A Square order.</summary>
    public class Order
    {
        public Order(string locationId, string referenceId = null, IList<OrderLineItem> lineItems = null, IList<OrderLineItemDiscount> discounts = null)
        {
            LocationId = locationId;
            ReferenceId = referenceId;
            LineItems = lineItems;
            Discounts = discounts;
            // Tenders always starts as an empty list, whatever the caller passes. The SDK's Order
            // takes tenders as an optional constructor argument and leaves it null when none is
            // given.
            Tenders = new List<Tender>();
        }

        /// <summary>
        /// In the SDK these properties are read-only once the order is built. Here the internal
        /// setters let code in this assembly set the id, state, total and lists afterwards.
        /// </summary>
        public string Id { get; internal set; }
        public string LocationId { get; }
        public string ReferenceId { get; }
        public IList<OrderLineItem> LineItems { get; internal set; }
        public IList<OrderLineItemDiscount> Discounts { get; internal set; }
        public IList<Tender> Tenders { get; internal set; }
        public string State { get; internal set; }
        public Money TotalMoney { get; internal set; }

        /// <summary>
        /// The stub adds this; the SDK's Order has no such method. The copy gets new lists, so
        /// adding to or removing from them leaves the source untouched, but it shares the same line
        /// item, discount and tender objects.
        /// </summary>
        internal Order Copy()
        {
            var copy = (Order)MemberwiseClone();
            copy.LineItems = ListOf(LineItems);
            copy.Discounts = ListOf(Discounts);
            copy.Tenders = ListOf(Tenders);
            return copy;
        }

        internal static IList<T> ListOf<T>(IList<T> list) => list == null ? null : new List<T>(list);

        /// <summary>Builds an <see cref="Order"/>.</summary>
        public class Builder
        {
            private readonly string _locationId;
            private string _referenceId;
            private IList<OrderLineItem> _lineItems;
            private IList<OrderLineItemDiscount> _discounts;

            public Builder(string locationId) { _locationId = locationId; }
            public Builder ReferenceId(string referenceId) { _referenceId = referenceId; return this; }
            public Builder LineItems(IList<OrderLineItem> lineItems) { _lineItems = lineItems; return this; }
            public Builder Discounts(IList<OrderLineItemDiscount> discounts) { _discounts = discounts; return this; }
            public Order Build() => new Order(_locationId, _referenceId, _lineItems, _discounts);
        }
    }

    /// <summary>Buyer data shown pre-filled on the checkout page.</summary>
    public class PrePopulatedData
    {
        public PrePopulatedData(string buyerEmail = null, string buyerPhoneNumber = null, Address buyerAddress = null)
        {
            BuyerEmail = buyerEmail;
            BuyerPhoneNumber = buyerPhoneNumber;
            BuyerAddress = buyerAddress;
        }

        public string BuyerEmail { get; }
        public string BuyerPhoneNumber { get; }
        public Address BuyerAddress { get; }
    }

    /// <summary>Checkout page options.</summary>
    public class CheckoutOptions
    {
        public CheckoutOptions(string redirectUrl = null, bool? askForShippingAddress = null)
        {
            RedirectUrl = redirectUrl;
            AskForShippingAddress = askForShippingAddress;
        }

        public string RedirectUrl { get; }
        public bool? AskForShippingAddress { get; }

        /// <summary>Builds <see cref="CheckoutOptions"/>.</summary>
        public class Builder
        {
            private string _redirectUrl;
            private bool? _askForShippingAddress;

            public Builder AskForShippingAddress(bool? askForShippingAddress) { _askForShippingAddress = askForShippingAddress; return this; }
            public Builder RedirectUrl(string redirectUrl) { _redirectUrl = redirectUrl; return this; }
            public CheckoutOptions Build() => new CheckoutOptions(_redirectUrl, _askForShippingAddress);
        }
    }

    /// <summary>Request to create a payment link for an order.</summary>
    public class CreatePaymentLinkRequest
    {
        public CreatePaymentLinkRequest(string idempotencyKey = null, Order order = null, PrePopulatedData prePopulatedData = null, CheckoutOptions checkoutOptions = null)
        {
            IdempotencyKey = idempotencyKey;
            Order = order;
            PrePopulatedData = prePopulatedData;
            CheckoutOptions = checkoutOptions;
        }

        public string IdempotencyKey { get; }
        public Order Order { get; }
        public PrePopulatedData PrePopulatedData { get; }
        public CheckoutOptions CheckoutOptions { get; }

        /// <summary>Builds a <see cref="CreatePaymentLinkRequest"/>.</summary>
        public class Builder
        {
            private string _idempotencyKey;
            private Order _order;
            private PrePopulatedData _prePopulatedData;
            private CheckoutOptions _checkoutOptions;

            public Builder IdempotencyKey(string idempotencyKey) { _idempotencyKey = idempotencyKey; return this; }
            public Builder Order(Order order) { _order = order; return this; }
            public Builder PrePopulatedData(PrePopulatedData prePopulatedData) { _prePopulatedData = prePopulatedData; return this; }
            public Builder CheckoutOptions(CheckoutOptions checkoutOptions) { _checkoutOptions = checkoutOptions; return this; }
            public CreatePaymentLinkRequest Build() => new CreatePaymentLinkRequest(_idempotencyKey, _order, _prePopulatedData, _checkoutOptions);
        }
    }

    /// <summary>A hosted checkout link for one order.</summary>
    public class PaymentLink
    {
        public PaymentLink(string id = null, string orderId = null, string url = null, CheckoutOptions checkoutOptions = null, PrePopulatedData prePopulatedData = null)
        {
            Id = id;
            OrderId = orderId;
            Url = url;
            CheckoutOptions = checkoutOptions;
            PrePopulatedData = prePopulatedData;
        }

        public string Id { get; }
        public string OrderId { get; }
        public string Url { get; }
        public CheckoutOptions CheckoutOptions { get; }
        public PrePopulatedData PrePopulatedData { get; }
    }

    /// <summary>A business location.</summary>
    public class Location
    {
        public Location(string id = null, string name = null, string businessName = null, string status = null, IList<string> capabilities = null)
        {
            Id = id;
            Name = name;
            BusinessName = businessName;
            Status = status;
            Capabilities = capabilities;
        }

        public string Id { get; }
        public string Name { get; }
        public string BusinessName { get; }
        public string Status { get; }
        public IList<string> Capabilities { get; }
    }

    /// <summary>A merchant (seller account).</summary>
    public class Merchant
    {
        public Merchant(string id = null, string businessName = null)
        {
            Id = id;
            BusinessName = businessName;
        }

        public string Id { get; }
        public string BusinessName { get; }
    }

    /// <summary>A buyer known to the seller.</summary>
    public class Customer
    {
        public Customer(string id = null, string emailAddress = null)
        {
            Id = id;
            EmailAddress = emailAddress;
        }

        public string Id { get; }
        public string EmailAddress { get; }
    }

    /// <summary>A payment taken by the service.</summary>
    public class Payment
    {
        /// <summary>
        /// The SDK's Payment has a public constructor. Here only code in this assembly can create
        /// one and fill it through the internal setters.
        /// </summary>
        internal Payment() { }

        public string Id { get; internal set; }
        public string Status { get; internal set; }
        public string SourceType { get; internal set; }
        public string CustomerId { get; internal set; }
        public string OrderId { get; internal set; }
        public string LocationId { get; internal set; }
        public Money AmountMoney { get; internal set; }
        public Money TotalMoney { get; internal set; }
        public Money RefundedMoney { get; internal set; }
        public IList<string> RefundIds { get; internal set; }

        /// <summary>
        /// Only RefundIds is copied into a new list. The Money objects are shared with the source,
        /// which is harmless here because Money has no setters.
        /// </summary>
        internal Payment Copy()
        {
            var copy = (Payment)MemberwiseClone();
            copy.RefundIds = Order.ListOf(RefundIds);
            return copy;
        }
    }

    /// <summary>A refund of (part of) a payment.</summary>
    public class PaymentRefund
    {
        public PaymentRefund(string id = null, string status = null, string paymentId = null, Money amountMoney = null)
        {
            Id = id;
            Status = status;
            PaymentId = paymentId;
            AmountMoney = amountMoney;
        }

        public string Id { get; }
        public string Status { get; }
        public string PaymentId { get; }
        public Money AmountMoney { get; }
    }

    /// <summary>Request to refund (part of) a payment.</summary>
    public class RefundPaymentRequest
    {
        public RefundPaymentRequest(string idempotencyKey, Money amountMoney, string paymentId = null)
        {
            IdempotencyKey = idempotencyKey;
            AmountMoney = amountMoney;
            PaymentId = paymentId;
        }

        public string IdempotencyKey { get; }
        public Money AmountMoney { get; }
        public string PaymentId { get; }

        /// <summary>Builds a <see cref="RefundPaymentRequest"/>.</summary>
        public class Builder
        {
            private readonly string _idempotencyKey;
            private readonly Money _amountMoney;
            private readonly string _paymentId;

            public Builder(string idempotencyKey, Money amountMoney, string paymentId = null)
            {
                _idempotencyKey = idempotencyKey;
                _amountMoney = amountMoney;
                _paymentId = paymentId;
            }

            public RefundPaymentRequest Build() => new RefundPaymentRequest(_idempotencyKey, _amountMoney, _paymentId);
        }
    }

    /// <summary>Request to complete (capture) an approved payment.</summary>
    public class CompletePaymentRequest
    {
        /// <summary>Builds a <see cref="CompletePaymentRequest"/>.</summary>
        public class Builder
        {
            /// <summary>
            /// This request has no fields, so completing a payment here carries no options. The
            /// SDK's CompletePaymentRequest has optional fields such as a version token.
            /// </summary>
            public CompletePaymentRequest Build() => new CompletePaymentRequest();
        }
    }
}
