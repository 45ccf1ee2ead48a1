// The host's storefront pages: products, cart, checkout (payment method, payment info, confirm) and order details,
// calling the payment method as nopCommerce's checkout does.
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using static Example.Controllers.HostPage;

namespace Example.Controllers
{
    /// <summary>
    /// Checkout runs PaymentMethod, then SelectPaymentMethod, then PaymentInfo (skipped when the
    /// plugin says so), then Confirm and ConfirmOrder. Between requests, the chosen system name is
    /// carried only as a per-store customer attribute.
    /// </summary>
    public class HomeController : Controller
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IProductService _productService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IPaymentService _paymentService;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;

        public HomeController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
            IProductService productService, IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager,
            IPaymentService paymentService, IOrderService orderService, IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _shoppingCartService = shoppingCartService;
            _productService = productService;
            _genericAttributeService = genericAttributeService;
            _paymentPluginManager = paymentPluginManager;
            _paymentService = paymentService;
            _orderService = orderService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
        }

        /// <summary>
        /// Resolves the current customer and store once and loads that customer's shopping cart for
        /// that store; callers discard the parts they don't use.
        /// </summary>
        private async Task<(Customer customer, int storeId, System.Collections.Generic.IList<ShoppingCartItem> cart)> GetCartAsync()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var storeId = (await _storeContext.GetCurrentStoreAsync()).Id;
            return (customer, storeId, await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId));
        }

        /// <summary>
        /// Reads the system name that SelectPaymentMethod saved for this store, with a missing
        /// attribute becoming an empty string. A null result (nothing chosen, or no plugin under
        /// that name) makes callers send the buyer back to method selection.
        /// </summary>
        private async Task<IPaymentMethod> GetSelectedPaymentMethodAsync(Customer customer, int storeId) =>
            await _paymentPluginManager.LoadPluginBySystemNameAsync(
                await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId) ?? string.Empty);

        /// <summary>
        /// Products come straight from the repository table, not through the product service. The
        /// cart line shows summed quantities, so two mugs and one T-shirt show 3 item(s).
        /// </summary>
        [HttpGet("/")]
        public async Task<IActionResult> Index([FromServices] MemoryRepository<Nop.Core.Domain.Catalog.Product> products)
        {
            var (_, _, cart) = await GetCartAsync();
            var body = new StringBuilder("<ul>");
            foreach (var product in products.Table)
                body.Append($"<li>{product.Id}: {Encode(product.Name)} {product.Price:0.00}</li>");
            body.Append($"</ul><p>Cart: {cart.Sum(item => item.Quantity)} item(s)</p>");
            return Render("Home", body.ToString());
        }

        [HttpPost("/ShoppingCart/Add")]
        public async Task<IActionResult> AddProductToCart(int productId, int quantity = 1)
        {
            var (customer, storeId, _) = await GetCartAsync();
            var product = await _productService.GetProductByIdAsync(productId);
            if (product == null)
                return NotFound();

            // Problems come back as warnings rather than exceptions: any warning gives a 400 page
            // with them joined by <br>, and none redirects home.
            var warnings = await _shoppingCartService.AddToCartAsync(customer, product, ShoppingCartType.ShoppingCart, storeId, quantity);
            return warnings.Any() ? Render("Cart", string.Join("<br>", warnings.Select(Encode)), 400) : Redirect("/");
        }

        [HttpGet("/Checkout/PaymentMethod")]
        public async Task<IActionResult> PaymentMethod()
        {
            var (_, _, cart) = await GetCartAsync();
            // The total leaves out any payment fee because no method is chosen yet; each method's
            // fee appears in its own column instead.
            var body = new StringBuilder($"<p>Order total: {(await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false)).shoppingCartTotal:0.00}</p><table>");
            body.Append("<tr><th>Method</th><th>Description</th><th>Fee</th><th>Hidden</th><th>Type</th><th>Skip payment info</th></tr>");
            // Only active plugins are listed. A method that HidePaymentMethodAsync would hide
            // still appears, with the result shown in the Hidden column rather than used as a
            // filter.
            foreach (var method in (await _paymentPluginManager.LoadAllPluginsAsync()).Where(_paymentPluginManager.IsPluginActive))
            {
                var systemName = method.PluginDescriptor.SystemName;
                body.Append($"<tr class=\"payment-method\" data-system-name=\"{Encode(systemName)}\"><td>{Encode(method.PluginDescriptor.FriendlyName)}</td>")
                    .Append($"<td class=\"description\">{Encode(await method.GetPaymentMethodDescriptionAsync())}</td>")
                    .Append($"<td class=\"fee\">{await _paymentService.GetAdditionalHandlingFeeAsync(cart, systemName):0.00}</td>")
                    .Append($"<td class=\"hidden\">{await method.HidePaymentMethodAsync(cart)}</td><td class=\"type\">{method.PaymentMethodType}</td>")
                    .Append($"<td class=\"skip\">{method.SkipPaymentInfo}</td></tr>");
            }
            // The form posts the system name typed into the field, which SelectPaymentMethod
            // checks.
            body.Append("</table><form method=\"post\"><input name=\"paymentmethod\"><button>Next</button></form>");
            return Render("Payment method", body.ToString());
        }

        [HttpPost("/Checkout/PaymentMethod")]
        public async Task<IActionResult> SelectPaymentMethod(string paymentmethod)
        {
            var (customer, storeId, _) = await GetCartAsync();
            var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentmethod);
            // Unknown and inactive names both get 400, so posting an inactive plugin's name cannot
            // select it.
            if (method == null || !_paymentPluginManager.IsPluginActive(method))
                return Render("Payment method", "A payment method should be selected", 400);

            // Saved under the current store's id, so a choice made in one store is not read back
            // in another.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentmethod, storeId);
            // Plugins with SkipPaymentInfo send the buyer straight to Confirm; the others go to
            // their payment info step first.
            return Redirect(method.SkipPaymentInfo ? "/Checkout/Confirm" : "/Checkout/PaymentInfo");
        }

        [HttpGet("/Checkout/PaymentInfo")]
        public async Task<IActionResult> PaymentInfo()
        {
            var (customer, storeId, _) = await GetCartAsync();
            var method = await GetSelectedPaymentMethodAsync(customer, storeId);
            // The payment info step is the plugin's own view component, named by the plugin.
            return method == null ? Redirect("/Checkout/PaymentMethod") : ViewComponent(method.GetPublicViewComponentName());
        }

        [HttpGet("/Checkout/Confirm")]
        public async Task<IActionResult> Confirm()
        {
            var (_, _, cart) = await GetCartAsync();
            // This total uses the default fee setting, so it includes the selected method's fee
            // and can exceed the PaymentMethod page's total by that fee.
            var total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
            return Render("Confirm", $"<p>Order total: {total:0.00}</p><form method=\"post\"><button>Confirm</button></form>");
        }

        [HttpPost("/Checkout/Confirm")]
        public async Task<IActionResult> ConfirmOrder()
        {
            var (customer, storeId, _) = await GetCartAsync();
            var method = await GetSelectedPaymentMethodAsync(customer, storeId);
            if (method == null)
                return Redirect("/Checkout/PaymentMethod");

            // A post without form content gets an empty FormCollection, so the plugin's validation
            // and GetPaymentInfoAsync still receive a form object.
            var form = Request.HasFormContentType ? await Request.ReadFormAsync() : new Microsoft.AspNetCore.Http.FormCollection(null);
            // Validation warnings stop checkout with a 400 page before any order is placed.
            var warnings = await method.ValidatePaymentFormAsync(form);
            if (warnings.Any())
                return Render("Confirm", string.Join("<br>", warnings.Select(Encode)), 400);

            // The plugin builds the request from the form. The host then overwrites the store,
            // customer and system name so that they come from the current session and selection.
            var processPaymentRequest = await method.GetPaymentInfoAsync(form);
            processPaymentRequest.StoreId = storeId;
            processPaymentRequest.CustomerId = customer.Id;
            processPaymentRequest.PaymentMethodSystemName = method.PluginDescriptor.SystemName;
            // When placing fails, the errors are shown and the plugin's post-processing never
            // runs.
            var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
            if (!placeOrderResult.Success)
                return Render("Confirm", string.Join("<br>", placeOrderResult.Errors.Select(Encode)), 400);

            // Post-processing runs only once the order exists. The plugin may redirect the buyer
            // itself by writing a Location header on this response.
            await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = placeOrderResult.PlacedOrder });
            // When the plugin has set Location, an empty result keeps that response; otherwise the
            // host redirects to the order details.
            if (Response.Headers.Location.Count > 0)
                return new EmptyResult();

            return RedirectToRoute("OrderDetails", new { orderId = placeOrderResult.PlacedOrder.Id });
        }

        /// <summary>
        /// Returns nulls when the order is missing or belongs to another customer, unless the
        /// current customer is an admin; both cases become 404 for callers. canRePost is true only
        /// for a pending payment whose plugin still loads and agrees.
        /// </summary>
        private async Task<(Order order, IPaymentMethod method, bool canRePost)> GetOrderAsync(int orderId)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (order == null || (order.CustomerId != customer.Id && !customer.IsAdmin))
                return (null, null, false);

            var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            return (order, method, order.PaymentStatus == PaymentStatus.Pending && method != null && await method.CanRePostProcessPaymentAsync(order));
        }

        [HttpGet("/orderdetails/{orderId}", Name = "OrderDetails")]
        public async Task<IActionResult> Details(int orderId)
        {
            var (order, _, canRePost) = await GetOrderAsync(orderId);
            if (order == null)
                return NotFound();

            // Values set by the payment plugin, such as the capture transaction id and the order
            // notes, are encoded before output.
            var body = new StringBuilder($"<dl><dt>Order guid</dt><dd class=\"guid\">{order.OrderGuid}</dd>")
                .Append($"<dt>Order total</dt><dd class=\"total\">{order.OrderTotal:0.00}</dd>")
                .Append($"<dt>Payment status</dt><dd class=\"payment-status\">{order.PaymentStatus}</dd>")
                .Append($"<dt>Capture transaction id</dt><dd class=\"capture-id\">{Encode(order.CaptureTransactionId)}</dd>")
                .Append($"<dt>Refunded amount</dt><dd class=\"refunded\">{order.RefundedAmount:0.00}</dd></dl><ul>");
            foreach (var note in await _orderService.GetOrderNotesByOrderIdAsync(order.Id))
                body.Append($"<li class=\"note\">{Encode(note.Note)}</li>");
            body.Append("</ul>");
            // The Complete payment form is offered only when GetOrderAsync allowed a re-post.
            if (canRePost)
                body.Append($"<form method=\"post\" action=\"/orderdetails/{order.Id}/repost\"><button>Complete payment</button></form>");
            return Render($"Order #{order.Id}", body.ToString());
        }

        [HttpPost("/orderdetails/{orderId}/repost")]
        public async Task<IActionResult> RePostPayment(int orderId)
        {
            var (order, method, canRePost) = await GetOrderAsync(orderId);
            if (order == null)
                return NotFound();
            // A re-post that is no longer allowed, for example after payment is no longer pending,
            // redirects back to the details instead of showing an error.
            if (!canRePost)
                return RedirectToRoute("OrderDetails", new { orderId });

            // method is not null here, because canRePost requires a loaded plugin.
            await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
            // Uses the same Location rule as ConfirmOrder: the plugin's own redirect wins,
            // otherwise the buyer returns to the order details.
            return Response.Headers.Location.Count > 0 ? new EmptyResult() : RedirectToRoute("OrderDetails", new { orderId });
        }
    }
}
