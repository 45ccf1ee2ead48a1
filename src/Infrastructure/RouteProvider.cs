/*
 * Maps three fixed URLs under Plugins/SquarePaymentFlow to actions of the SquarePaymentFlowPayment
 * controller: the return page, the webhook and the failure page. The example host runs
 * RegisterRoutes after its own default routes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Infrastructure
{
    /// <summary>
    /// Registers the routes of the plugin's storefront pages
    /// </summary>
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Registers the routes
        /// </summary>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // Named by a constant so that code can build this URL from the route name.
            endpointRouteBuilder.MapControllerRoute(SquarePaymentDefaults.ConfirmPageRoute, "Plugins/SquarePaymentFlow/ConfirmPage",
                new { controller = "SquarePaymentFlowPayment", action = "ConfirmPage" });

            endpointRouteBuilder.MapControllerRoute(SquarePaymentDefaults.WebhookRoute, "Plugins/SquarePaymentFlow/Webhook",
                new { controller = "SquarePaymentFlowPayment", action = "WebhookEventsHandler" });

            // TrimStart makes the route template Plugins/SquarePaymentFlow/Error out of the
            // failure URL constant, so the URL is defined in one place.
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.SquarePaymentFlow.Error", SquarePaymentFlowDefaults.CheckoutResultFailureUrl.TrimStart('/'),
                new { controller = "SquarePaymentFlowPayment", action = "ErrorMessageString" });
        }

        /// <summary>
        /// Gets the priority of the route provider
        /// </summary>
        public int Priority => 0;
    }
}
