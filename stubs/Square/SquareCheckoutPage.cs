// Stand-in for Square's hosted checkout page (not the real one): a plain HTML page over the in-memory SquareService.
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Square.Exceptions;
using Square.Models;

namespace Square
{
    /// <summary>Maps the hosted checkout page at <c>/v2/merchants/{merchantId}/checkouts/{checkoutId}</c>.</summary>
    public static class SquareCheckoutPage
    {
        /// <summary>The route of the checkout page.</summary>
        public const string Pattern = "/v2/merchants/{merchantId}/checkouts/{checkoutId}";

        /// <summary>GET shows the order and a Pay form; POST pays and redirects to the seller's redirect URL.</summary>
        public static IEndpointRouteBuilder MapSquareCheckout(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet(Pattern, (HttpContext context, string merchantId, string checkoutId) =>
                SquareService.TryGetCheckout(merchantId, checkoutId, out var link, out var order)
                    ? Results.Content(Render(context.Request.PathBase + context.Request.Path, link, order), "text/html; charset=utf-8")
                    : Results.NotFound());

            // Posting pays at once with only an optional email and no card details, unlike
            // Square's hosted checkout, which collects the buyer's payment details.
            endpoints.MapPost(Pattern, async (HttpContext context, string merchantId, string checkoutId) =>
            {
                var email = context.Request.HasFormContentType
                    ? (await context.Request.ReadFormAsync(context.RequestAborted))["email"].ToString()
                    : null;
                try
                {
                    var redirectUrl = SquareService.Pay(merchantId, checkoutId, email);
                    return redirectUrl == null ? Results.NotFound() : Results.Redirect(redirectUrl);
                }
                catch (ApiException exception)
                {
                    return Results.Text(exception.Message, "text/plain; charset=utf-8", null, StatusCodes.Status409Conflict);
                }
            }).DisableAntiforgery();

            return endpoints;
        }

        private static string Render(string action, PaymentLink link, Order order)
        {
            static string E(object value) => HtmlEncoder.Default.Encode(value?.ToString() ?? "");
            var html = new StringBuilder()
                .Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Checkout</title></head><body>")
                .Append("<h1>Checkout</h1><p>Order ").Append(E(order.Id)).Append(" (").Append(E(order.State)).Append(")</p>")
                .Append("<table><thead><tr><th>Item</th><th>Quantity</th><th>Price</th><th>Discount</th></tr></thead><tbody>");
            foreach (var item in order.LineItems.Where(i => i != null))
                html.Append("<tr><td>").Append(E(item.Name)).Append("</td><td>").Append(E(item.Quantity))
                    .Append("</td><td>").Append(E(item.BasePriceMoney)).Append("</td><td>").Append(E(item.TotalDiscountMoney)).Append("</td></tr>");
            html.Append("</tbody></table>");
            if (order.Discounts?.Count > 0)
            {
                html.Append("<h2>Discounts</h2><ul>");
                foreach (var discount in order.Discounts.Where(d => d != null))
                    html.Append("<li>").Append(E(discount.Name)).Append(": -").Append(E(discount.AmountMoney)).Append("</li>");
                html.Append("</ul>");
            }
            html.Append("<p>Total: <strong>").Append(E(order.TotalMoney)).Append("</strong></p>");
            if (order.State == "OPEN")
                html.Append("<form method=\"post\" action=\"").Append(E(action)).Append("\"><label>Email <input type=\"email\" name=\"email\" value=\"")
                    .Append(E(link.PrePopulatedData?.BuyerEmail)).Append("\"></label> <button type=\"submit\">Pay</button></form>");
            else
                html.Append("<p>This order has been paid (payment <span class=\"payment-id\">").Append(E(order.Tenders.FirstOrDefault()?.PaymentId)).Append("</span>).</p>");
            return html.Append("</body></html>").ToString();
        }
    }
}
