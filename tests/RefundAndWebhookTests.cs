/*
 * Tests refunds sent through Square and the webhook that updates an order's payment from Square's
 * side. The PayAsync helper runs a before-payment checkout with a 1.50 fee and a webhook signature
 * key, pays it, and can then visit the confirm page. Without that visit the order stays pending,
 * so only a webhook can mark it paid. Refunded amounts are read back from Square's payments API
 * using the seeded token.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Extentions;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Square;
using Xunit;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Tests
{
    public class RefundAndWebhookTests
    {
        private const string WebhookPath = "/Plugins/SquarePaymentFlow/Webhook";
        /// <summary>
        /// This must match the WebhookSignatureKey saved in PayAsync, or signed webhooks change
        /// nothing.
        /// </summary>
        private const string SignatureKey = "EXAMPLE-SIGNATURE-KEY";

        private static async Task<(Order order, string paymentId)> PayAsync(ExampleHost host, bool comeBack)
        {
            await host.StartCheckoutAsync(("CreateOrderModeId", "0"), ("AdditionalFee", "1.5"), ("WebhookSignatureKey", SignatureKey));
            var checkoutUrl = (await host.PostAsync("/Checkout/Confirm")).Headers.Location.OriginalString;
            var squareOrderId = await host.PayAsync(checkoutUrl);
            if (comeBack)
                await host.Client.GetAsync($"/Plugins/SquarePaymentFlow/ConfirmPage?orderId={squareOrderId}");
            // The payment id is the single tender of the Square order behind the checkout.
            return (host.Orders.Single(), ExampleHost.GetSquareOrder(checkoutUrl, out _).Tenders.Single().Id);
        }

        private static async Task<Square.Models.Payment> GetSquarePaymentAsync(string paymentId) =>
            (await new SquareClient.Builder().AccessToken(Example.SeedData.SquareAccessToken).Build().PaymentsApi.GetPaymentAsync(paymentId)).Payment;

        [Fact]
        public async Task Refund_InPart_ThenTheRest_ThroughSquare()
        {
            using var host = new ExampleHost();
            var (order, paymentId) = await PayAsync(host, true);

            Assert.Equal("/orderdetails/1", (await host.PostAsync("/Admin/Order/Refund/1?amountToRefund=10")).Headers.Location.OriginalString);
            // Refunding 10 leaves the order partially refunded, and Square reports 1000 cents
            // refunded.
            Assert.Equal((PaymentStatus.PartiallyRefunded, 10m, 1000L), (order.PaymentStatus, order.RefundedAmount, (await GetSquarePaymentAsync(paymentId)).RefundedMoney.Amount));

            // With no amount given, the rest is refunded: 41.50 more, reaching 51.50 (5150 cents)
            // over two Square refunds.
            await host.PostAsync("/Admin/Order/Refund/1");

            var payment = await GetSquarePaymentAsync(paymentId);
            Assert.Equal((PaymentStatus.Refunded, 51.50m, 5150L, 2), (order.PaymentStatus, order.RefundedAmount, payment.RefundedMoney.Amount, payment.RefundIds.Count));
        }

        [Fact]
        public async Task Refund_MoreThanRemains_ShowsSquaresError_AndLeavesTheOrderUnchanged()
        {
            using var host = new ExampleHost();
            var (order, paymentId) = await PayAsync(host, true);

            var response = await host.PostAsync("/Admin/Order/Refund/1?amountToRefund=60");

            // 60 is more than the 51.50 paid, and Square's refusal comes back as a 400 carrying
            // its message.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("refund", (await response.Content.ReadAsStringAsync()).ToLowerInvariant());
            Assert.Equal((PaymentStatus.Paid, 0m), (order.PaymentStatus, order.RefundedAmount));
            // Square holds no refund, so RefundedMoney is null.
            Assert.Null((await GetSquarePaymentAsync(paymentId)).RefundedMoney);
        }

        private static Task<HttpResponseMessage> PostWebhookAsync(ExampleHost host, string eventType, string paymentId, string key = SignatureKey)
        {
            // The body gives the event type and names the payment as entity_id.
            var body = $"{{\"merchant_id\":\"EXAMPLE-MERCHANT\",\"location_id\":\"EXAMPLE-LOCATION-MAIN\",\"event_type\":\"{eventType}\",\"entity_id\":\"{paymentId}\"}}";
            var request = new HttpRequestMessage(HttpMethod.Post, WebhookPath) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            // The signature is computed over the webhook path followed by the exact body, keyed
            // with the given key.
            request.Headers.Add("x-square-hmacsha256-signature", Cryptography.GetHMACSHA1(WebhookPath + body, key));
            return host.Client.SendAsync(request);
        }

        [Fact]
        public async Task Webhook_PaymentUpdated_CorrectlySigned_MarksTheOrderPaid()
        {
            using var host = new ExampleHost();
            var (order, paymentId) = await PayAsync(host, false);

            // Wrong and empty keys, and events other than payment.updated, still get 200 but leave
            // the order pending.
            Assert.Equal(HttpStatusCode.OK, (await PostWebhookAsync(host, "payment.updated", paymentId, "wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await PostWebhookAsync(host, "payment.updated", paymentId, "")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await PostWebhookAsync(host, "payment.created", paymentId)).StatusCode);
            Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);

            Assert.Equal(HttpStatusCode.OK, (await PostWebhookAsync(host, "payment.updated", paymentId)).StatusCode);

            // The correctly signed payment.updated event marks the order paid and keeps Square's
            // payment status as the capture result.
            Assert.Equal((PaymentStatus.Paid, paymentId, "COMPLETED"), (order.PaymentStatus, order.CaptureTransactionId, order.CaptureTransactionResult));
            Assert.Contains($"Webhook Square Payment result: Payment Status {paymentId} is COMPLETED", await host.GetPageAsync("/orderdetails/1"));
        }

        [Fact]
        public async Task Webhook_UnknownPayment_ChangesNothing()
        {
            using var host = new ExampleHost();
            var (order, _) = await PayAsync(host, false);

            // An unknown payment id is acknowledged with 200 and changes nothing.
            Assert.Equal(HttpStatusCode.OK, (await PostWebhookAsync(host, "payment.updated", "UNKNOWN")).StatusCode);

            Assert.Equal((PaymentStatus.Pending, null), (order.PaymentStatus, order.CaptureTransactionId));
        }
    }
}
