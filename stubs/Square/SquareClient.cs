// Stand-in for Square's .NET SDK client (not the real SDK): every call goes to the in-memory SquareService.
using System.Collections.Generic;
using System.Threading.Tasks;
using Square.Models;

namespace Square
{
    /// <summary>Which Square environment a client talks to (both reach the same in-memory service).</summary>
    public enum Environment
    {
        /// <summary>Sandbox.</summary>
        Sandbox,
        /// <summary>Production.</summary>
        Production,
    }

    /// <summary>Client for the (in-memory) Square service; calls are authorized by the access token.</summary>
    public class SquareClient
    {
        private SquareClient(Environment environment, string accessToken, IDictionary<string, string> additionalHeaders)
        {
            Environment = environment;
            AdditionalHeaders = additionalHeaders;
            CheckoutApi = new CheckoutApi(accessToken);
            MerchantsApi = new MerchantsApi(accessToken);
            LocationsApi = new LocationsApi(accessToken);
            OrdersApi = new OrdersApi(accessToken);
            PaymentsApi = new PaymentsApi(accessToken);
            RefundsApi = new RefundsApi(accessToken);
            CustomersApi = new CustomersApi(accessToken);
        }

        /// <summary>The Square API version this stand-in speaks.</summary>
        public string SquareVersion => "2024-10-17";
        /// <summary>The environment chosen at build time.</summary>
        public Environment Environment { get; }
        /// <summary>Extra headers given at build time (kept, not sent anywhere).</summary>
        public IDictionary<string, string> AdditionalHeaders { get; }
        /// <summary>Payment links.</summary>
        public CheckoutApi CheckoutApi { get; }
        /// <summary>Merchants.</summary>
        public MerchantsApi MerchantsApi { get; }
        /// <summary>Locations.</summary>
        public LocationsApi LocationsApi { get; }
        /// <summary>Orders.</summary>
        public OrdersApi OrdersApi { get; }
        /// <summary>Payments.</summary>
        public PaymentsApi PaymentsApi { get; }
        /// <summary>Refunds.</summary>
        public RefundsApi RefundsApi { get; }
        /// <summary>Customers.</summary>
        public CustomersApi CustomersApi { get; }

        /// <summary>Builds a <see cref="SquareClient"/>.</summary>
        public class Builder
        {
            private readonly Dictionary<string, string> _additionalHeaders = new Dictionary<string, string>();
            private Environment _environment = Square.Environment.Production;
            private string _accessToken;

            /// <summary>Sets the environment.</summary>
            public Builder Environment(Environment environment) { _environment = environment; return this; }
            /// <summary>Sets the access token.</summary>
            public Builder AccessToken(string accessToken) { _accessToken = accessToken; return this; }
            /// <summary>Adds a header to send with every call.</summary>
            public Builder AddAdditionalHeader(string name, string value) { _additionalHeaders[name] = value; return this; }
            /// <summary>Builds the client.</summary>
            public SquareClient Build() => new SquareClient(_environment, _accessToken, new Dictionary<string, string>(_additionalHeaders));
        }
    }

    /// <summary>Checkout (payment link) calls.</summary>
    public class CheckoutApi
    {
        private readonly string _accessToken;
        internal CheckoutApi(string accessToken) { _accessToken = accessToken; }

        /// <summary>Creates an order and a hosted checkout link for it.</summary>
        public Task<CreatePaymentLinkResponse> CreatePaymentLinkAsync(CreatePaymentLinkRequest body) =>
            SquareService.CallAsync(_accessToken, a => new CreatePaymentLinkResponse { PaymentLink = a.CreatePaymentLink(body) });
    }

    /// <summary>Merchant calls.</summary>
    public class MerchantsApi
    {
        private readonly string _accessToken;
        internal MerchantsApi(string accessToken) { _accessToken = accessToken; }

        /// <summary>Lists the token's merchant.</summary>
        public Task<ListMerchantsResponse> ListMerchantsAsync() =>
            SquareService.CallAsync(_accessToken, a => new ListMerchantsResponse { Merchant = new List<Merchant> { a.Merchant } });
    }

    /// <summary>Location calls.</summary>
    public class LocationsApi
    {
        private readonly string _accessToken;
        internal LocationsApi(string accessToken) { _accessToken = accessToken; }

        /// <summary>Lists the account's locations.</summary>
        public Task<ListLocationsResponse> ListLocationsAsync() =>
            SquareService.CallAsync(_accessToken, a => new ListLocationsResponse { Locations = new List<Location>(a.Locations) });
    }

    /// <summary>Order calls.</summary>
    public class OrdersApi
    {
        private readonly string _accessToken;
        internal OrdersApi(string accessToken) { _accessToken = accessToken; }

        /// <summary>Gets an order by id.</summary>
        public Task<RetrieveOrderResponse> RetrieveOrderAsync(string orderId) =>
            SquareService.CallAsync(_accessToken, a => new RetrieveOrderResponse { Order = a.GetOrder(orderId).Copy() });
    }

    /// <summary>Payment calls.</summary>
    public class PaymentsApi
    {
        private readonly string _accessToken;
        internal PaymentsApi(string accessToken) { _accessToken = accessToken; }

        /// <summary>Gets a payment by id.</summary>
        public Task<GetPaymentResponse> GetPaymentAsync(string paymentId) =>
            SquareService.CallAsync(_accessToken, a => new GetPaymentResponse { Payment = a.GetPayment(paymentId).Copy() });

        /// <summary>Completes (captures) an APPROVED payment.</summary>
        public Task<CompletePaymentResponse> CompletePaymentAsync(string paymentId, CompletePaymentRequest body) =>
            SquareService.CallAsync(_accessToken, a => new CompletePaymentResponse { Payment = a.SettleApproved(paymentId, "COMPLETED").Copy() });

        /// <summary>Cancels (voids) an APPROVED payment.</summary>
        public Task<CancelPaymentResponse> CancelPaymentAsync(string paymentId) =>
            SquareService.CallAsync(_accessToken, a => new CancelPaymentResponse { Payment = a.SettleApproved(paymentId, "CANCELED").Copy() });
    }

    /// <summary>Refund calls.</summary>
    public class RefundsApi
    {
        private readonly string _accessToken;
        internal RefundsApi(string accessToken) { _accessToken = accessToken; }

        /// <summary>Refunds (part of) a COMPLETED payment at once; the answer says PENDING, the refund reads back COMPLETED.</summary>
        public Task<RefundPaymentResponse> RefundPaymentAsync(RefundPaymentRequest body) =>
            SquareService.CallAsync(_accessToken, a => new RefundPaymentResponse { Refund = a.RefundPayment(body) });

        /// <summary>Gets a refund by id.</summary>
        public Task<GetPaymentRefundResponse> GetPaymentRefundAsync(string refundId) =>
            SquareService.CallAsync(_accessToken, a => new GetPaymentRefundResponse { Refund = a.GetRefund(refundId) });
    }

    /// <summary>Customer calls.</summary>
    public class CustomersApi
    {
        private readonly string _accessToken;
        internal CustomersApi(string accessToken) { _accessToken = accessToken; }

        /// <summary>Gets a customer by id.</summary>
        public Task<RetrieveCustomerResponse> RetrieveCustomerAsync(string customerId) =>
            SquareService.CallAsync(_accessToken, a => new RetrieveCustomerResponse { Customer = a.GetCustomer(customerId) });
    }
}
