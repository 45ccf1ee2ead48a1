/*
 * Tests checkout when the order is placed before payment (CreateOrderModeId "0"). Confirming
 * places a pending order and redirects the buyer to a Square checkout link whose Square order
 * carries the store order's GUID as its reference. Paying there returns a Square order id, and the
 * plugin's confirm page uses it to check the amount and mark the order paid. Each test builds a
 * fresh ExampleHost, so the first order is number 1.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Nop.Core.Domain.Payments;
using Xunit;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Tests
{
    public class BeforePaymentCheckoutTests
    {
        /// <summary>
        /// Mode "0" places the order before payment, and the 1.5 fee appears as the "Payment
        /// Charge" line of the Square order.
        /// </summary>
        private static readonly (string, string)[] BeforePayment = { ("CreateOrderModeId", "0"), ("AdditionalFee", "1.5") };

        [Fact]
        public async Task Confirm_PlacesPendingOrder_RedirectsToSquare_BuyerPays_ConfirmPageMarksItPaid()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(BeforePayment);
            // In this mode the payment info step renders no Square link; the link comes from the
            // Confirm redirect instead.
            Assert.DoesNotContain("square-checkout", await host.GetPageAsync("/Checkout/PaymentInfo"));

            var response = await host.PostAsync("/Checkout/Confirm");

            var order = Assert.Single(host.Orders);
            Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
            // The Location header of the Confirm redirect is the Square checkout URL, and
            // GetSquareOrder looks it up by its last path segment.
            var checkoutUrl = response.Headers.Location.OriginalString;
            var squareOrder = ExampleHost.GetSquareOrder(checkoutUrl, out _);
            Assert.Equal(order.OrderGuid.ToString(), squareOrder.ReferenceId);
            Assert.Equal(new[] { "Coffee mug", "T-shirt", "Shipping", "Payment Charge" }, squareOrder.LineItems.Select(item => item.Name));
            // Amounts are in cents: 2 x 12.50 + 20.00 + 5.00 shipping + 1.50 fee = 51.50, which is
            // 5150.
            Assert.Equal(5150, squareOrder.TotalMoney.Amount);

            // PayAsync pays at the hosted page and returns the Square order id, which the confirm
            // page takes as orderId.
            var confirm = await host.Client.GetAsync($"/Plugins/SquarePaymentFlow/ConfirmPage?orderId={await host.PayAsync(checkoutUrl)}");

            Assert.Equal("/orderdetails/1", confirm.Headers.Location.OriginalString);
            Assert.Equal(PaymentStatus.Paid, Assert.Single(host.Orders).PaymentStatus);
            // The single tender id of the paid Square order becomes the store order's capture
            // transaction id.
            Assert.Equal(ExampleHost.GetSquareOrder(checkoutUrl, out _).Tenders.Single().Id, order.CaptureTransactionId);
        }

        [Fact]
        public async Task MultiCurrency_SquareOrderOfThePlacedOrderIsInTheCustomersCurrency()
        {
            using var host = new ExampleHost();
            host.UseCustomerCurrency("JPY", 150m);
            await host.StartCheckoutAsync(("CreateOrderModeId", "0"), ("SupportMultiCurrency", "true"));

            var squareOrder = ExampleHost.GetSquareOrder((await host.PostAsync("/Checkout/Confirm")).Headers.Location.OriginalString, out _);

            // Prices are converted at the rate of 150, and JPY has no minor unit, so 12.50 becomes
            // 1875, 20.00 becomes 3000 and 5.00 shipping becomes 750. There is no fee line because
            // SaveSettingsAsync sets AdditionalFee to 0.
            Assert.Equal(new[] { ("Coffee mug", 1875L), ("T-shirt", 3000L), ("Shipping", 750L) }, squareOrder.LineItems.Select(item => (item.Name, item.BasePriceMoney.Amount.Value)));
            // 2 x 1875 + 3000 + 750 = 7500.
            Assert.Equal((7500L, "JPY"), (squareOrder.TotalMoney.Amount.Value, squareOrder.TotalMoney.Currency));
        }

        [Fact]
        public async Task SkipPaymentInfo_TheHostSkipsThePaymentInfoStep()
        {
            using var host = new ExampleHost();

            var response = await host.StartCheckoutAsync(("CreateOrderModeId", "0"), ("SkipPaymentInfo", "true"));

            // With SkipPaymentInfo set in this mode, choosing the payment method redirects
            // straight to Confirm.
            Assert.Equal("/Checkout/Confirm", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task UnpaidOrder_OffersToPayAgain_OnlyInThisMode_AndRePostGoesToSquareAgain()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(BeforePayment);
            var first = (await host.PostAsync("/Checkout/Confirm")).Headers.Location.OriginalString;
            Assert.Contains("/orderdetails/1/repost", await host.GetPageAsync("/orderdetails/1"));

            // Reposting produces a new checkout URL that still references the same store order.
            var again = (await host.PostAsync("/orderdetails/1/repost")).Headers.Location.OriginalString;

            Assert.NotEqual(first, again);
            Assert.Equal(Assert.Single(host.Orders).OrderGuid.ToString(), ExampleHost.GetSquareOrder(again, out _).ReferenceId);
            // Saving the defaults sets CreateOrderModeId back to "2", and after that the repost
            // link is gone.
            await host.SaveSettingsAsync();
            Assert.DoesNotContain("/orderdetails/1/repost", await host.GetPageAsync("/orderdetails/1"));
        }

        [Fact]
        public async Task SquareRefuses_OrderIsPlaced_BuyerLandsOnTheFailurePageWithTheError()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(("CreateOrderModeId", "0"), ("PersonalAccessToken", "UNKNOWN"));

            var response = await host.PostAsync("/Checkout/Confirm");

            // The order is placed even though Square refuses the request made with the token
            // "UNKNOWN".
            Assert.Single(host.Orders);
            var failureUrl = response.Headers.Location.OriginalString;
            // The buyer is sent to the failure URL, with the error text passed in the query under
            // Defaults.ErrorKey.
            Assert.StartsWith(SquarePaymentFlowDefaults.CheckoutResultFailureUrl + "?" + Defaults.ErrorKey + "=", failureUrl);
            Assert.Contains("<p class=\"warning\">This request could not be authorized.</p>", await host.GetPageAsync(failureUrl));
        }

        [Fact]
        public async Task ConfirmPage_AmountPaidDiffersFromOrderTotal_ShowsTheErrorAndLeavesTheOrderUnpaid()
        {
            using var host = new ExampleHost();
            await host.StartCheckoutAsync(BeforePayment);
            var checkoutUrl = (await host.PostAsync("/Checkout/Confirm")).Headers.Location.OriginalString;
            var squareOrderId = await host.PayAsync(checkoutUrl);
            // Changing the stored total after payment makes the confirm page's check fail: 60
            // against the 51.5 paid.
            host.Orders.Single().OrderTotal = 60m;

            var page = await host.GetPageAsync($"/Plugins/SquarePaymentFlow/ConfirmPage?orderId={squareOrderId}");

            Assert.Contains("The order total 60 does not match the amount paid 51.5.", page);
            Assert.Equal(PaymentStatus.Pending, host.Orders.Single().PaymentStatus);
        }
    }
}
