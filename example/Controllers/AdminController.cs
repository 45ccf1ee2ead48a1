// The host's admin pages: install and uninstall, the payment methods list, the system warnings, the store scope switch
// and refunds, calling the plugin as nopCommerce's admin area does.
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Common;
using static Example.Controllers.HostPage;

namespace Example.Controllers
{
    /// <summary>
    /// Area and route attributes map each action to Admin/{action}, so Install answers at
    /// /Admin/Install; Refund replaces this with its own absolute template.
    /// </summary>
    [Area("Admin")]
    [Route("Admin/[action]")]
    public class AdminController : Controller
    {
        /// <summary>
        /// Checked through IsAdminAsync at the start of every action, against the
        /// ManagePaymentMethods permission only.
        /// </summary>
        private readonly IPermissionService _permissionService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IWorkContext _workContext;

        public AdminController(IPermissionService permissionService, IPaymentPluginManager paymentPluginManager, IWorkContext workContext)
        {
            _permissionService = permissionService;
            _paymentPluginManager = paymentPluginManager;
            _workContext = workContext;
        }

        /// <summary>
        /// Each action awaits this first, so a caller without the permission gets the 403 page
        /// before any plugin, store or order is loaded.
        /// </summary>
        private async Task<bool> IsAdminAsync() => await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods);

        /// <summary>
        /// Answers with a plain page and status 403 instead of a redirect, so a denied request ends
        /// here.
        /// </summary>
        private static ContentResult AccessDenied() => Render("Access denied", string.Empty, 403);

        [HttpPost]
        public async Task<IActionResult> Install(string systemName) => await RunPluginAsync(systemName, true);

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName) => await RunPluginAsync(systemName, false);

        /// <summary>
        /// Shared by Install and Uninstall: true calls InstallAsync and false calls UninstallAsync.
        /// An unknown system name returns 404 without touching any plugin, and a successful run
        /// ends on the payment methods list.
        /// </summary>
        private async Task<IActionResult> RunPluginAsync(string systemName, bool install)
        {
            if (!await IsAdminAsync())
                return AccessDenied();

            var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
            if (plugin == null)
                return NotFound();

            if (install)
                await plugin.InstallAsync();
            else
                await plugin.UninstallAsync();
            return Redirect("/Admin/PaymentMethods");
        }

        [HttpGet]
        public async Task<IActionResult> PaymentMethods()
        {
            if (!await IsAdminAsync())
                return AccessDenied();

            // Lists every loaded plugin, active or not. Each row carries the system name in a data
            // attribute so the row can be found by it, and each plugin-supplied string goes
            // through Encode.
            var body = new StringBuilder("<table><tr><th>System name</th><th>Name</th><th>Active</th><th>Configure</th></tr>");
            foreach (var method in await _paymentPluginManager.LoadAllPluginsAsync())
            {
                body.Append($"<tr data-system-name=\"{Encode(method.PluginDescriptor.SystemName)}\"><td>{Encode(method.PluginDescriptor.SystemName)}</td>")
                    .Append($"<td>{Encode(method.PluginDescriptor.FriendlyName)}</td><td class=\"active\">{_paymentPluginManager.IsPluginActive(method)}</td>")
                    .Append($"<td><a class=\"configure\" href=\"{Encode(method.GetConfigurationPageUrl())}\">Configure</a></td></tr>");
            }
            return Render("Payment methods", body.Append("</table>").ToString());
        }

        [HttpGet]
        public async Task<IActionResult> SystemWarnings([FromServices] IEventPublisher eventPublisher)
        {
            if (!await IsAdminAsync())
                return AccessDenied();

            // The event starts empty, and consumers append their warnings during PublishAsync, so
            // the list is read only after the await.
            var warnings = new SystemWarningCreatedEvent();
            await eventPublisher.PublishAsync(warnings);
            // A warning flagged DontEncode is written as raw HTML; all others are HTML-encoded.
            var body = string.Concat(warnings.SystemWarnings.Select(warning =>
                $"<p class=\"warning {warning.Level}\">{(warning.DontEncode ? warning.Text : Encode(warning.Text))}</p>"));
            return Render("System warnings", body);
        }

        [HttpGet]
        public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl,
            [FromServices] IStoreService storeService, [FromServices] IGenericAttributeService genericAttributeService)
        {
            if (!await IsAdminAsync())
                return AccessDenied();

            // Store id 0 is saved without a lookup, and any other id is saved only if that store
            // exists. An unknown id saves nothing, but the redirect still happens. The value is
            // stored on the current customer.
            if (storeid == 0 || await storeService.GetStoreByIdAsync(storeid) != null)
                await genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeid);
            // Only local return URLs are followed; anything else, including an absolute URL to
            // another host, falls back to the payment methods page.
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/Admin/PaymentMethods");
        }

        [HttpPost("/Admin/Order/Refund/{id}")]
        public async Task<IActionResult> Refund(int id, decimal? amountToRefund, [FromServices] IOrderService orderService,
            [FromServices] IOrderProcessingService orderProcessingService)
        {
            if (!await IsAdminAsync())
                return AccessDenied();

            var order = await orderService.GetOrderByIdAsync(id);
            if (order == null)
                return NotFound();

            // With an amount, only that much is refunded (amountToRefund=5 calls
            // PartiallyRefundAsync(order, 5)); without one, RefundAsync refunds the whole order.
            var errors = amountToRefund.HasValue
                ? await orderProcessingService.PartiallyRefundAsync(order, amountToRefund.Value)
                : await orderProcessingService.RefundAsync(order);
            // Any error gives a 400 page that lists each encoded message. An empty list redirects
            // to the OrderDetails route, which is declared in HomeController.
            return errors.Any()
                ? Render("Refund", string.Concat(errors.Select(error => $"<p class=\"error\">{Encode(error)}</p>")), 400)
                : RedirectToRoute("OrderDetails", new { orderId = id });
        }
    }
}
