using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Square;
using Xunit;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Tests
{
    public class AfterPaymentCheckoutTests
    {
        [Fact]
        public async Task PaymentInfoLink_BuyerPays_ConfirmPagePlacesThePaidOrder()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(("AdditionalFee", "1.5"));

            var checkoutUrl = await host.GetCheckoutUrlAsync();
            var squareOrder = ExampleHost.GetSquareOrder(checkoutUrl, out _);
            Assert.Equal(new[] { "Coffee mug", "T-shirt", "Shipping", "Payment fee" }, squareOrder.LineItems.Select(item => item.Name));
            // The same cart totals 5000 in the IgnoreOrderItems test, so the AdditionalFee of 1.5
            // adds 150 minor units as the Payment fee line, giving 5150, which is the 51.50 order
            // total asserted below.
            Assert.Equal(5150, squareOrder.TotalMoney.Amount);
            var squareOrderId = await host.PayAsync(checkoutUrl);

            var response = await host.Client.GetAsync($"/Plugins/SquarePaymentFlow/ConfirmPage?orderId={squareOrderId}");

            Assert.Equal("/orderdetails/1", response.Headers.Location.OriginalString);
            Assert.Empty(host.Resolve<MemoryRepository<ShoppingCartItem>>().Table);
            await host.PostAsync("/ShoppingCart/Add?productId=1&quantity=2");
            await host.PostAsync("/ShoppingCart/Add?productId=2&quantity=1");
            // Confirming the same paid Square order again with a new cart must still redirect to
            // the first order and must not place a second one.
            response = await host.Client.GetAsync($"/Plugins/SquarePaymentFlow/ConfirmPage?orderId={squareOrderId}");
            Assert.Equal("/orderdetails/1", response.Headers.Location.OriginalString);
            var order = Assert.Single(host.Orders);
            var paymentId = ExampleHost.GetSquareOrder(checkoutUrl, out _).Tenders.Single().Id;
            Assert.Equal((Guid.Parse(squareOrder.ReferenceId), 51.50m, PaymentStatus.Paid, paymentId),
                (order.OrderGuid, order.OrderTotal, order.PaymentStatus, order.CaptureTransactionId));
            Assert.Contains($"Payment result: for {paymentId}! Payment Status COMPLETED", await host.GetPageAsync("/orderdetails/1"));
        }

        [Fact]
        public async Task MultiCurrency_SquareOrderIsInTheCustomersCurrency_ConfirmPageMarksItPaid_RefundIsInThatCurrency()
        {
            using var host = new ExampleHost();
            host.UseCustomerCurrency("JPY", 150m);
            await host.StartCheckoutAsync(("SupportMultiCurrency", "true"));

            var checkoutUrl = await host.GetCheckoutUrlAsync();
            var squareOrder = ExampleHost.GetSquareOrder(checkoutUrl, out _);
            // At 150 yen per store unit, 1875, 3000 and 750 yen are 12.50, 20 and 5, and the 7500
            // total is the 50.00 cart of the other tests times 150; yen have no minor unit.
            Assert.Equal(new[] { ("Coffee mug", 1875L), ("T-shirt", 3000L), ("Shipping", 750L) }, squareOrder.LineItems.Select(item => (item.Name, item.BasePriceMoney.Amount.Value)));
            Assert.Equal((7500L, "JPY"), (squareOrder.TotalMoney.Amount.Value, squareOrder.TotalMoney.Currency));

            await host.Client.GetAsync($"/Plugins/SquarePaymentFlow/ConfirmPage?orderId={await host.PayAsync(checkoutUrl)}");

            Assert.Equal(("JPY", PaymentStatus.Paid), (Assert.Single(host.Orders).CustomerCurrencyCode, host.Orders.Single().PaymentStatus));
            await host.PostAsync("/Admin/Order/Refund/1?amountToRefund=10");
            Assert.Equal(PaymentStatus.PartiallyRefunded, host.Orders.Single().PaymentStatus);
        }

        [Fact]
        public async Task SquareOrder_IgnoreOrderItems_OneTotalLine_ValidateAddress_PrefillsShippingAddress()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(("IgnoreOrderItems", "true"), ("ValidateAddress", "true"));

            var squareOrder = ExampleHost.GetSquareOrder(await host.GetCheckoutUrlAsync(), out var link);

            // IgnoreOrderItems turns the cart into one Total line of quantity 1, and
            // ValidateAddress fills the link's buyer address and email from the customer's data.
            Assert.Equal(("Total", "1", 5000L), (squareOrder.LineItems.Single().Name, squareOrder.LineItems.Single().Quantity, squareOrder.TotalMoney.Amount));
            var address = link.PrePopulatedData.BuyerAddress;
            Assert.Equal(("1 Main Street", "New York", "NY", "10001", "US"), (address.AddressLine1, address.Locality, address.AdministrativeDistrictLevel1, address.PostalCode, address.Country));
            Assert.Equal("admin@example.com", link.PrePopulatedData.BuyerEmail);

            await host.SaveSettingsAsync(("UseSandbox", "false"));
            var checkoutUrl = await host.GetCheckoutUrlAsync();
            Assert.StartsWith("https://connect.squareup.com/", checkoutUrl);
            ExampleHost.GetSquareOrder(checkoutUrl, out link);
            Assert.Null(link.PrePopulatedData.BuyerAddress);
        }

        [Fact]
        public async Task InvalidBillingEmail_GetsTheEmailOfTheBuyersSquareCustomer()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync();
            host.Resolve<MemoryRepository<Address>>().GetById(1).Email = "not-an-email";
            var squareOrderId = await host.PayAsync(await host.GetCheckoutUrlAsync(), "buyer@example.com");

            await host.Client.GetAsync($"/Plugins/SquarePaymentFlow/ConfirmPage?orderId={squareOrderId}");

            Assert.Equal("buyer@example.com", host.Resolve<MemoryRepository<Address>>().GetById(1).Email);
            Assert.Equal(PaymentStatus.Paid, Assert.Single(host.Orders).PaymentStatus);
        }

        [Fact]
        public async Task ConfirmPage_WithoutOrUnknownSquareOrder_ShowsTheErrorPage()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync();

            Assert.Contains("<p class=\"warning\">The order could not be created (Square order OrderId).</p>",
                await host.GetPageAsync("/Plugins/SquarePaymentFlow/ConfirmPage"));
            Assert.Contains("<p class=\"warning\">Square payment error: The order could not be created (Square order UNKNOWN).",
                await host.GetPageAsync("/Plugins/SquarePaymentFlow/ConfirmPage?orderId=UNKNOWN"));
            Assert.Empty(host.Orders);
        }

        [Fact]
        public async Task UnknownAccessToken_PaymentInfoShowsSquaresError()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(("PersonalAccessToken", "UNKNOWN"));

            var page = await host.GetPageAsync("/Checkout/PaymentInfo");

            Assert.Contains("<p class=\"warning\">This request could not be authorized.</p>", page);
            Assert.DoesNotContain("square-checkout", page);
        }
    }
}
