// Stand-in for the Square service (not the real one): accounts, orders, payment links, payments, refunds and
// customers kept in memory, computed from what callers send. One lock guards everything.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Square.Exceptions;
using Square.Models;

namespace Square
{
    /// <summary>The in-memory Square service behind <see cref="SquareClient"/> and the hosted checkout page.</summary>
    public static class SquareService
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, SquareAccount> _accounts = new Dictionary<string, SquareAccount>(StringComparer.Ordinal);

        /// <summary>Adds (or replaces) the account reached with <paramref name="accessToken"/>, with no orders, payments etc.</summary>
        public static void AddAccount(string accessToken, string merchantId, string businessName, params Location[] locations)
        {
            if (string.IsNullOrEmpty(accessToken))
                throw new ArgumentException("An access token is required.", nameof(accessToken));
            lock (_lock)
                _accounts[accessToken] = new SquareAccount(new Merchant(merchantId, businessName), locations ?? Array.Empty<Location>());
        }

        /// <summary>
        /// The buyer pays at the hosted checkout <paramref name="checkoutId"/> (payment link id) of the merchant.
        /// Returns the URL the buyer is redirected to (the link's redirect URL plus <c>orderId</c>), or null if there is no such checkout.
        /// Throws <see cref="ApiException"/> if the order was already paid.
        /// </summary>
        public static string Pay(string merchantId, string checkoutId, string buyerEmail)
        {
            lock (_lock)
            {
                var (account, link) = FindCheckout(merchantId, checkoutId);
                return link == null ? null : account.Pay(link, buyerEmail);
            }
        }

        /// <summary>Looks up a hosted checkout (by link id) and returns copies of its link and order.</summary>
        public static bool TryGetCheckout(string merchantId, string checkoutId, out PaymentLink paymentLink, out Order order)
        {
            lock (_lock)
            {
                var (account, link) = FindCheckout(merchantId, checkoutId);
                paymentLink = link;
                order = link == null ? null : account.GetOrder(link.OrderId).Copy();
                return link != null;
            }
        }

        /// <summary>Runs one API call for the account of <paramref name="accessToken"/> under the lock.</summary>
        internal static Task<T> CallAsync<T>(string accessToken, Func<SquareAccount, T> call)
        {
            try
            {
                lock (_lock)
                {
                    if (accessToken == null || !_accounts.TryGetValue(accessToken, out var account))
                        throw new ApiException(new Error("AUTHENTICATION_ERROR", "UNAUTHORIZED", "This request could not be authorized."));
                    return Task.FromResult(call(account));
                }
            }
            catch (Exception exception)
            {
                return Task.FromException<T>(exception);
            }
        }

        private static (SquareAccount account, PaymentLink link) FindCheckout(string merchantId, string checkoutId)
        {
            foreach (var account in _accounts.Values.Where(a => a.Merchant.Id == merchantId))
            {
                var link = account.FindLink(checkoutId);
                if (link != null)
                    return (account, link);
            }
            return (null, null);
        }
    }

    /// <summary>One seller account and everything it owns. Callers hold the service lock.</summary>
    internal sealed class SquareAccount
    {
        private const string InvalidRequest = "INVALID_REQUEST_ERROR";
        private readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>();
        private readonly Dictionary<string, PaymentLink> _links = new Dictionary<string, PaymentLink>();
        private readonly Dictionary<string, Payment> _payments = new Dictionary<string, Payment>();
        private readonly Dictionary<string, PaymentRefund> _refunds = new Dictionary<string, PaymentRefund>();
        private readonly Dictionary<string, Customer> _customers = new Dictionary<string, Customer>();

        public SquareAccount(Merchant merchant, IEnumerable<Location> locations)
        {
            Merchant = merchant;
            Locations = locations.Where(l => l != null).ToList();
        }

        public Merchant Merchant { get; }
        public IList<Location> Locations { get; }

        public PaymentLink CreatePaymentLink(CreatePaymentLinkRequest request)
        {
            var source = request?.Order ?? throw Invalid("MISSING_REQUIRED_PARAMETER", "Field `order` must be set.", "order");
            var location = Locations.FirstOrDefault(l => l.Id == source.LocationId)
                ?? throw Invalid("NOT_FOUND", $"Location `{source.LocationId}` not found.", "order.location_id");
            if (!string.Equals(location.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
                throw Invalid("BAD_REQUEST", $"Location `{location.Id}` is not active.", "order.location_id");
            if (source.LineItems == null || source.LineItems.Count == 0)
                throw Invalid("MISSING_REQUIRED_PARAMETER", "An order needs at least one line item.", "order.line_items");

            // The total counts only the line items (quantity times base price, rounded half away
            // from zero, less each item's discount) and the order-level discounts, so quantity 2
            // at 1875 with no discounts gives 3750; Square also adds taxes and service charges to
            // an order's total.
            string currency = null;
            long total = 0;
            for (var i = 0; i < source.LineItems.Count; i++)
            {
                var item = source.LineItems[i];
                var field = $"order.line_items[{i}]";
                if (item == null || !decimal.TryParse(item.Quantity, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
                    throw Invalid("INVALID_VALUE", $"Quantity `{item?.Quantity}` is not a positive number.", field + ".quantity");
                var price = AmountOf(item.BasePriceMoney, ref currency, field + ".base_price_money", true);
                var discount = AmountOf(item.TotalDiscountMoney, ref currency, field + ".total_discount_money", false);
                total += (long)Math.Round(quantity * price, MidpointRounding.AwayFromZero) - discount;
            }
            for (var i = 0; i < (source.Discounts?.Count ?? 0); i++)
                total -= AmountOf(source.Discounts[i]?.AmountMoney, ref currency, $"order.discounts[{i}].amount_money", true);
            if (total < 0)
                throw Invalid("INVALID_VALUE", $"The order total {new Money(total, currency)} cannot be negative.", "order");

            var order = new Order(source.LocationId, source.ReferenceId, Order.ListOf(source.LineItems), Order.ListOf(source.Discounts))
            {
                Id = NewId(24),
                State = "OPEN",
                TotalMoney = new Money(total, currency),
            };
            _orders[order.Id] = order;
            var linkId = NewId(16);
            var link = new PaymentLink(linkId, order.Id, "https://square.link/u/" + linkId, request.CheckoutOptions, request.PrePopulatedData);
            _links[link.Id] = link;
            return link;
        }

        /// <summary>
        /// The payment becomes COMPLETED at once as a card payment with no card data, unlike
        /// Square's hosted checkout, where the buyer enters payment details first; a new customer
        /// is stored on every payment.
        /// </summary>
        public string Pay(PaymentLink link, string buyerEmail)
        {
            var order = GetOrder(link.OrderId);
            if (order.State != "OPEN")
                throw Invalid("BAD_REQUEST", $"Order `{order.Id}` has already been paid.", null);

            var email = string.IsNullOrWhiteSpace(buyerEmail) ? link.PrePopulatedData?.BuyerEmail : buyerEmail.Trim();
            var customer = new Customer(NewId(24), email);
            _customers[customer.Id] = customer;
            var payment = new Payment
            {
                Id = NewId(24),
                Status = "COMPLETED",
                SourceType = "CARD",
                CustomerId = customer.Id,
                OrderId = order.Id,
                LocationId = order.LocationId,
                AmountMoney = order.TotalMoney,
                TotalMoney = order.TotalMoney,
                RefundIds = new List<string>(),
            };
            _payments[payment.Id] = payment;
            order.Tenders.Add(new Tender(payment.Id, "CARD", payment.AmountMoney, payment.Id));
            order.State = "COMPLETED";

            var redirectUrl = string.IsNullOrEmpty(link.CheckoutOptions?.RedirectUrl) ? link.Url : link.CheckoutOptions.RedirectUrl;
            return QueryHelpers.AddQueryString(redirectUrl, "orderId", order.Id);
        }

        public Payment SettleApproved(string paymentId, string newStatus)
        {
            var payment = GetPayment(paymentId);
            if (payment.Status != "APPROVED")
                throw Invalid("BAD_REQUEST", $"Payment `{payment.Id}` is {payment.Status}; only an APPROVED payment can become {newStatus}.", "payment_id");
            payment.Status = newStatus;
            return payment;
        }

        public PaymentRefund RefundPayment(RefundPaymentRequest request)
        {
            if (string.IsNullOrEmpty(request?.PaymentId))
                throw Invalid("MISSING_REQUIRED_PARAMETER", "Field `payment_id` must be set.", "payment_id");
            var payment = GetPayment(request.PaymentId);
            if (payment.Status != "COMPLETED")
                throw Invalid("BAD_REQUEST", $"Payment `{payment.Id}` is {payment.Status}; only a COMPLETED payment can be refunded.", "payment_id");
            var money = request.AmountMoney;
            if (money?.Amount == null)
                throw Invalid("MISSING_REQUIRED_PARAMETER", "Field `amount_money.amount` must be set.", "amount_money.amount");
            var currency = payment.TotalMoney.Currency;
            if (!string.Equals(money.Currency, currency, StringComparison.OrdinalIgnoreCase))
                throw Invalid("CURRENCY_MISMATCH", $"The refund currency {money.Currency} does not match the payment currency {currency}.", "amount_money.currency");
            if (money.Amount <= 0)
                throw Invalid("VALUE_TOO_LOW", "The refund amount must be greater than zero.", "amount_money.amount");
            var refunded = payment.RefundedMoney?.Amount ?? 0;
            var remaining = (payment.TotalMoney.Amount ?? 0) - refunded;
            if (money.Amount > remaining)
                throw Invalid("VALUE_TOO_HIGH", $"The refund amount {money} exceeds what remains refundable ({new Money(remaining, currency)}).", "amount_money.amount");

            // The refund is final at once: it is stored COMPLETED and taken off what remains
            // refundable, whereas Square processes a refund asynchronously and it only later
            // leaves PENDING.
            var refund = new PaymentRefund(NewId(32), "COMPLETED", payment.Id, new Money(money.Amount, currency));
            _refunds[refund.Id] = refund;
            payment.RefundedMoney = new Money(refunded + money.Amount.Value, currency);
            payment.RefundIds.Add(refund.Id);
            return new PaymentRefund(refund.Id, "PENDING", refund.PaymentId, refund.AmountMoney);
        }

        public PaymentLink FindLink(string checkoutId) =>
            checkoutId == null ? null : _links.Values.FirstOrDefault(l => l.Id == checkoutId);

        public Order GetOrder(string orderId) => Find(_orders, orderId, "Order");
        public Payment GetPayment(string paymentId) => Find(_payments, paymentId, "Payment");
        public PaymentRefund GetRefund(string refundId) => Find(_refunds, refundId, "Refund");
        public Customer GetCustomer(string customerId) => Find(_customers, customerId, "Customer");

        private static T Find<T>(Dictionary<string, T> items, string id, string kind) =>
            id != null && items.TryGetValue(id, out var item) ? item : throw Invalid("NOT_FOUND", $"{kind} `{id}` not found.", null);

        private static long AmountOf(Money money, ref string currency, string field, bool required)
        {
            if (money == null && !required)
                return 0;
            if (money?.Amount == null || string.IsNullOrEmpty(money.Currency))
                throw Invalid("MISSING_REQUIRED_PARAMETER", $"Field `{field}` needs an amount and a currency.", field);
            if (money.Amount < 0)
                throw Invalid("INVALID_VALUE", $"Field `{field}` must not be negative.", field + ".amount");
            currency ??= money.Currency;
            if (!string.Equals(money.Currency, currency, StringComparison.OrdinalIgnoreCase))
                throw Invalid("CURRENCY_MISMATCH", $"Currency {money.Currency} does not match the order currency {currency}.", field + ".currency");
            return money.Amount.Value;
        }

        private static ApiException Invalid(string code, string detail, string field) =>
            new ApiException(new Error(InvalidRequest, code, detail, field));

        private static string NewId(int length) => Guid.NewGuid().ToString("N").Substring(0, length).ToUpperInvariant();
    }
}
