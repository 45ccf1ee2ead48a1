// Stand-in for Square's .NET SDK response types (not the real SDK). The in-memory service throws ApiException
// on failure, so Errors is always null on the responses it returns.
using System.Collections.Generic;

namespace Square.Models
{
    /// <summary>Common part of every response: the errors, null on success.</summary>
    public abstract class SquareResponse
    {
        public IList<Error> Errors { get; set; }
    }

    /// <summary>Response of CreatePaymentLink.</summary>
    public class CreatePaymentLinkResponse : SquareResponse
    {
        public PaymentLink PaymentLink { get; set; }
    }

    /// <summary>Response of ListMerchants.</summary>
    public class ListMerchantsResponse : SquareResponse
    {
        public IList<Merchant> Merchant { get; set; }
    }

    /// <summary>Response of ListLocations.</summary>
    public class ListLocationsResponse : SquareResponse
    {
        public IList<Location> Locations { get; set; }
    }

    /// <summary>Response of RetrieveOrder.</summary>
    public class RetrieveOrderResponse : SquareResponse
    {
        public Order Order { get; set; }
    }

    /// <summary>Response of GetPayment.</summary>
    public class GetPaymentResponse : SquareResponse
    {
        public Payment Payment { get; set; }
    }

    /// <summary>Response of CompletePayment.</summary>
    public class CompletePaymentResponse : SquareResponse
    {
        public Payment Payment { get; set; }
    }

    /// <summary>Response of CancelPayment.</summary>
    public class CancelPaymentResponse : SquareResponse
    {
        public Payment Payment { get; set; }
    }

    /// <summary>Response of RefundPayment.</summary>
    public class RefundPaymentResponse : SquareResponse
    {
        public PaymentRefund Refund { get; set; }
    }

    /// <summary>Response of GetPaymentRefund.</summary>
    public class GetPaymentRefundResponse : SquareResponse
    {
        public PaymentRefund Refund { get; set; }
    }

    /// <summary>Response of RetrieveCustomer.</summary>
    public class RetrieveCustomerResponse : SquareResponse
    {
        public Customer Customer { get; set; }
    }
}
