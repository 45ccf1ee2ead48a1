using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Square payment processor
    /// </summary>
    public class SquarePaymentFlowProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IWebHelper _webHelper;
        private readonly PaymentSettings _paymentSettings;
        private readonly SquarePaymentManager _squarePaymentManager;
        private readonly SquarePaymentFlowSettings _squareConnectPaymentFlowSettings;

        private readonly bool _isDebug;
        private ZENDATRALogger _logger;
        #endregion Fields

        #region Ctor
        public SquarePaymentFlowProcessor(
            IHttpContextAccessor httpContextAccessor,
            ILocalizationService localizationService,
            ISettingService settingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IWebHelper webHelper,
            PaymentSettings paymentSettings,
            SquarePaymentManager squarePaymentManager,
            SquarePaymentFlowSettings squarePaymentFlowSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _localizationService = localizationService;
            _settingService = settingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _webHelper = webHelper;
            _paymentSettings = paymentSettings;
            _squarePaymentManager = squarePaymentManager;
            _squareConnectPaymentFlowSettings = squarePaymentFlowSettings;

            _isDebug = _squareConnectPaymentFlowSettings.showDebugInfo;
            _logger = new ZENDATRALogger(_isDebug);
        }

        private async Task LogMessageAsync(string message)
        {
            if (_isDebug && _logger != null)
                await _logger.LogMessageAsync(message);
        }

        #endregion Ctor

        #region Methods

        #region Public

        /// <summary>
        /// Gen payment method description
        /// </summary>
        /// <returns>Payment method description</returns>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService
                .GetResourceAsync(SquarePaymentFlowDefaults.PluginDescriptionResource);
        }

        /// <summary>
        /// Processes a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var processPaymentResult = new ProcessPaymentResult()
            {
                NewPaymentStatus = PaymentStatus.Pending,
            };

            return Task.FromResult(processPaymentResult);
        }

        /// <summary>
        /// Post process payment
        /// </summary>
        /// <param name="postProcessPaymentRequest"></param>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            if (_squareConnectPaymentFlowSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
                return;

            var order = postProcessPaymentRequest.Order;

            if (_isDebug)
                await LogMessageAsync($"Get CheckoutNow url for {order.Id}");

            var request = new SquareCheckoutUrlRequest
            {
                InitialOrder = order
            };

            var (checkoutUrl, error) = await _squarePaymentManager.CreateCheckoutUrlAsync(request);

            if (string.IsNullOrWhiteSpace(error) && string.IsNullOrWhiteSpace(checkoutUrl))
            {
                error = string.Format(await _localizationService.GetResourceAsync(SquarePaymentFlowDefaults.FailedCreateCheckoutUrl));
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                if (_isDebug)
                    await LogMessageAsync($"Checkout url error for order {order.Id} - {error}");

                checkoutUrl = QueryHelpers.AddQueryString(SquarePaymentFlowDefaults.CheckoutResultFailureUrl, new Dictionary<string, string> {
                    { Defaults.ErrorKey, error } });
            }

            _httpContextAccessor.HttpContext.Response.Redirect(checkoutUrl);
        }

        /// <summary>
        /// Gets a value indicating whether the customer can re-post payment request
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var paymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(order.StoreId);

            if (paymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return true;
            return false;
        }

        /// <summary>
        /// Hides the specified shopping cart items based on the item quantities.
        /// </summary>
        /// <param name="cart">Shopping cart content of the customer.</param>
        /// <returns>Returns true if the process should be hidden, false otherwise.</returns>
        /// <remarks>
        /// Example usage:
        /// A payment provider can disable (hide) the processor itself based on the product quantity in the cart.
        /// It may be necessary if the payment processor supports a limited set of items,
        /// e.g. Pay Pal gift cards, that cannot be bought in more than one pieces.
        /// </remarks>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart) => Task.FromResult(false);

        /// <summary>
        /// Validate the form
        /// </summary>
        /// <param name="form">The form to validate</param>
        /// <returns>
        /// <para>Returns a list of validating errors</para>
        /// </returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form) => Task.FromResult(new List<string>() as IList<string>);

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The form to get info from</param>
        /// <returns>
        /// <para>Returns the payment info holder</para>
        /// </returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form) => Task.FromResult(new ProcessPaymentRequest());

        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture => false;

        /// <summary>
        /// Gets a value indicating whether the partial refund is supported by the payment method
        /// </summary>
        public bool SupportPartiallyRefund => true;

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund => true;

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid => false;

        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType => _squareConnectPaymentFlowSettings.CreateOrderMode == CreateOrderMode.BeforePayment ? PaymentMethodType.Redirection : PaymentMethodType.Standard;

        public bool SkipPaymentInfo => _squareConnectPaymentFlowSettings.CreateOrderMode == CreateOrderMode.BeforePayment ? _squareConnectPaymentFlowSettings.SkipPaymentInfo : false;

        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
            => await _orderTotalCalculationService
                .CalculatePaymentAdditionalFeeAsync(cart,
                 _squareConnectPaymentFlowSettings.AdditionalFee, _squareConnectPaymentFlowSettings.AdditionalFeePercentage);

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var capturePaymentResult = new CapturePaymentResult();
            capturePaymentResult.Errors.Add("Capture method not supported");
            return Task.FromResult(capturePaymentResult);
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>RefundPaymentResult</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            if (refundPaymentRequest == null)
                throw new ArgumentException(nameof(refundPaymentRequest));

            var processResponse = await _squarePaymentManager.RefundPaymentAsync(refundPaymentRequest);

            if (processResponse?.ResponseValue != true)
                throw new NopException(processResponse?.Error);

            return new RefundPaymentResult
            {
                NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded
            };
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();
            result.Errors.Add("Void method not supported.");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var processPaymentResult = new ProcessPaymentResult();
            processPaymentResult.Errors.Add("Recurring payment not supported");
            return Task.FromResult(processPaymentResult);
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            if (cancelPaymentRequest == null)
                throw new ArgumentException(nameof(cancelPaymentRequest));

            var processPaymentResult = new CancelRecurringPaymentResult();
            processPaymentResult.Errors.Add("Recurring payment not supported");
            return Task.FromResult(processPaymentResult);
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return _webHelper.GetStoreLocation() + $"Admin/SquarePaymentFlowSettings/Configure";
        }

        /// <summary>
        /// Gets a name of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component name</returns>
        public string GetPublicViewComponentName()
        {
            return SquarePaymentFlowDefaults.PAYMENT_INFO_VIEW_COMPONENT_NAME;
        }

        #endregion Public
        /// <summary>
        /// Install the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            //install and update plugins locales
            await InstallLocaleResources.InstallAsync();

            //install plugin settings
            await _settingService.SaveSettingAsync(new SquarePaymentFlowSettings
            {
                TransactMode = TransactMode.AuthorizeAndCapture,
                CreateOrderMode = CreateOrderMode.AfterPayment,
                SerialNumber = "",
                AdditionalFee = decimal.Zero,
                showDebugInfo = false,
                SkipPaymentInfo = false,
            });

            //activate plugin
            if (!_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_paymentSettings);
            }

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UninstallAsync()
        {
            //uninstall plugins locales
            await InstallLocaleResources.UnInstallAsync(Defaults.LocaleResourcePrefix);

            //uninstall plugin settings
            await _settingService.DeleteSettingAsync<SquarePaymentFlowSettings>();

            //deactivate plugin 
            if (_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_paymentSettings);
            }

            await base.UninstallAsync();
        }
        #endregion Methods
    }
}
