/*
 * Renders the Square payment-info view for the checkout payment step. When orders are created
 * before payment, it returns a fresh model at once. Otherwise it loads the current customer's
 * shopping cart for the current store and requires a non-empty cart and a calculable total. It
 * then asks SquarePaymentManager for a checkout URL. Any returned error, or a localized message
 * when neither a URL nor an error comes back, becomes a model warning, and the URL is placed on
 * the model for the view.
 */
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Models;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;

using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Components
{
    /// <summary>
    /// View component for the payment step in checkout
    /// </summary>
    [ViewComponent(Name = SquarePaymentFlowDefaults.PAYMENT_INFO_VIEW_COMPONENT_NAME)]
    public class SquarePaymentFlowPaymentViewComponent : NopViewComponent
    {
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly SquarePaymentManager _squarePaymentManager;
        private readonly SquarePaymentFlowSettings _squarePaymentFlowSettings;
        private readonly bool _debug;
        ZENDATRALogger _ZENDATRALogger;

        public SquarePaymentFlowPaymentViewComponent(ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            IWorkContext workContext,
            IStoreContext storeContext,
            SquarePaymentManager squarePaymentManager,
            SquarePaymentFlowSettings squarePaymentFlowSettings)
        {
            this._localizationService = localizationService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._shoppingCartService = shoppingCartService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._squarePaymentManager = squarePaymentManager;
            this._squarePaymentFlowSettings = squarePaymentFlowSettings;
            // The debug flag is copied once at construction, so later changes to the settings
            // object are not seen by this instance.
            _debug = _squarePaymentFlowSettings.showDebugInfo;
            _ZENDATRALogger = new ZENDATRALogger(_debug);
        }

        /// <summary>
        /// Writes to the logger only when debug output is on and a logger exists; the caller awaits
        /// the write.
        /// </summary>
        async Task debugInfo (string message)
        {
            if (_debug && _ZENDATRALogger != null)
                await _ZENDATRALogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Builds the view path from the last identifier of the namespace, so "PaymentInfo" gives
        /// "SquarePaymentFlow/Views/PaymentInfo.SquarePaymentInfo.cshtml".
        /// </summary>
        protected string GetViewName(string viewname)
        {
            return $"{nameof (MelveVo.Plugin.Payments.SquarePaymentFlow)}/Views/PaymentInfo.Square{viewname}.cshtml";
        }

        /// <summary>
        /// Invoke view component
        /// </summary>
        /// <returns>View component result</returns>
        public async Task<IViewComponentResult> InvokeAsync()
        {
            //prepare models

            PaymentInfoModel paymentInfoModel = new PaymentInfoModel();

            // In before-payment mode no cart lookup or checkout URL is needed here, so the view
            // gets a newly constructed model with no URL set.
            if (_squarePaymentFlowSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return View(GetViewName("PaymentInfo"), paymentInfoModel);

            Nop.Core.Domain.Customers.Customer customer = await _workContext.GetCurrentCustomerAsync();
            Nop.Core.Domain.Stores.Store store = await _storeContext.GetCurrentStoreAsync();

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            // An empty cart aborts with an exception rather than rendering a view without a
            // checkout URL.
            if (!cart.Any())
            {
                throw new NopException("Cart is Empty");
            }

            // The total includes the payment method's additional fee; only the total is taken from
            // the returned tuple, and a null total throws below.
            var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true)).shoppingCartTotal;

            if (!orderTotal.HasValue)
                throw new NopException("Order total couldn't be calculated");

            SquareCheckoutUrlRequest checkoutUrlRequest = new SquareCheckoutUrlRequest()
            {
                Cart = cart,
                StoreId = store.Id,
                SquarePaymentFlowSettings = _squarePaymentFlowSettings
            };

            (string checkoutUrl, string errors) = await _squarePaymentManager.CreateCheckoutUrlAsync(checkoutUrlRequest);

            // When the manager returns neither a URL nor an error, the localized resource text
            // supplies a message so the customer still sees a warning.
            if (string.IsNullOrWhiteSpace(errors) && string.IsNullOrWhiteSpace(checkoutUrl))
                errors = string.Format(await _localizationService.GetResourceAsync("CyvaZa.SquarePaymentFlow.CheckoutURLNotReachable"));

            if (!string.IsNullOrWhiteSpace(errors))
            {
                paymentInfoModel.Warnings.Add(errors);
            }

            // The URL is assigned even when warnings were added, so the view may receive a null or
            // empty URL.
            paymentInfoModel.CheckOutUrl = checkoutUrl;

            return View(GetViewName("PaymentInfo"), paymentInfoModel);
        }
    }
}
