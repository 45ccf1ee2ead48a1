/*
 * Handles the customer's return from the Square payment flow and Square's payment webhooks for a
 * nopCommerce store. ConfirmPage checks that the plugin is loaded and active, then
 * ProcessTransactionResult follows the Square order to its first tender's payment and maps the
 * Square order's ReferenceId to a nop order GUID. It then finds the nop order, or creates it
 * through CreateOrderAsync depending on CreateOrderMode, checks that the amounts match, and
 * records capture data and payment status. WebhookEventsHandler takes payment.updated events,
 * compares the signature header with a keyed hash of the request path plus body, and marks the
 * matching order paid. Debug text goes through LogPayMessage only when the settings flag was on at
 * construction, while errors go to the nop ILogger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Extentions;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Models;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;


namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Controllers
{
    public class SquarePaymentFlowPaymentController : BasePaymentController
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISettingService _settingService;
        private readonly IAddressService _addressService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IStoreContext _storeContext;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;
        private readonly SquarePaymentManager _squarePaymentManager;
        private readonly SquarePaymentFlowSettings _squarePaymentFlowSettings;
        /// <summary>
        /// Copied once from the settings in the constructor, so it stays fixed for the lifetime of
        /// this controller instance.
        /// </summary>
        private readonly bool showDebugInfo;
        /// <summary>
        /// Built in the constructor rather than injected, and it receives the same debug flag.
        /// </summary>
        private readonly ZENDATRALogger _fnsLogger;

        public SquarePaymentFlowPaymentController(IHttpContextAccessor httpContextAccessor,
            ISettingService settingService,
            IAddressService addressService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IShoppingCartService shoppingCartService,
            IGenericAttributeService genericAttributeService,
            IStoreContext storeContext,
            IPaymentPluginManager paymentPluginManager,
            IOrderService orderService, 
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IStoreService storeService,
            IWorkContext workContext,
            ILogger logger,
            SquarePaymentManager squarePaymentManager,
            SquarePaymentFlowSettings squarePaymentFlowSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _settingService = settingService;
            _addressService = addressService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _shoppingCartService = shoppingCartService;
            _genericAttributeService = genericAttributeService;
            _storeContext = storeContext;
            _paymentPluginManager = paymentPluginManager;
            _orderService = orderService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _storeService = storeService;
            _workContext = workContext;
            _logger = logger;
            _squarePaymentManager = squarePaymentManager;
            _squarePaymentFlowSettings = squarePaymentFlowSettings;
            // This must run before the next line, because the logger is constructed with this
            // flag.
            showDebugInfo = _squarePaymentFlowSettings.showDebugInfo;
            _fnsLogger = new ZENDATRALogger(showDebugInfo);
        }

        /// <summary>
        /// Does nothing unless the debug flag is on and the logger exists. Some callers test
        /// showDebugInfo themselves first, which skips building the message string when debugging
        /// is off.
        /// </summary>
        private async Task LogPayMessage(string message)
        {
            if (showDebugInfo && _fnsLogger is not null)
            {
                await _fnsLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// This is public, so it can be reached as an action. It renders the shared error view with
        /// a single warning.
        /// </summary>
        public IActionResult ErrorMessageString(string errorMessage)
        {
            var model = new ErrorMessageModel();

            model.Warnings.Add(errorMessage);
            return View(GetViewPath("ErrorMessage"), model);
        }

        /// <summary>
        /// The result is a view path under the plugin folder, e.g. "ErrorMessage" gives
        /// "Plugins/SquarePaymentFlowPayment/ErrorMessage".
        /// </summary>
        private string GetViewPath(string action)
        {
            return "Plugins/SquarePaymentFlowPayment/" + action;
        }

        private void ShowErrorNotification(string message, bool ensureNotDuplicated = true)
        {
            _notificationService.ErrorNotification(message, ensureNotDuplicated);
        }

        private void ShowSuccessNotification(string message, bool ensureNotDuplicated = true)
        {
            _notificationService.SuccessNotification(message, ensureNotDuplicated);
        }

        /// <summary>
        /// Places a nop order from the current customer's cart in the current store and stamps it
        /// with the given GUID, so the order can later be found from the Square order's
        /// ReferenceId. On success it returns the order with an empty list. Otherwise it returns
        /// null with at least one warning, and callers treat any warning as failure.
        /// </summary>
        private async Task<(Order order, IList<string> warnings)> CreateOrderAsync(Guid orderGuid)
        {
            var warnings = new List<string>();

            await LogPayMessage("Try to Create Order");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            // With an empty cart the method stops before totals are computed and before any
            // attribute is saved.
            if (!cart.Any())
            {
                warnings.Add(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.EmptyCart"));
                return (null, warnings);
            }

            // Only the order total is used, and it includes the payment method's additional fee. A
            // null total means it could not be calculated, so no order is placed.
            var (Amount, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
            if (Amount == null)
            {
                warnings.Add(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderTotal"));
                return (null, warnings);
            }

            try
            {
                // Saves this plugin as the customer's selected payment method for the store before
                // the order is placed.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                // OrderGuid comes from the caller, so the placed order's GUID equals the value
                // parsed from the Square ReferenceId.
                var processPaymentRequest = new ProcessPaymentRequest
                {
                    StoreId = store.Id,
                    CustomerId = customer.Id,
                    PaymentMethodSystemName = PluginLog.SystemName,                    
                    OrderGuid = orderGuid
                };

                var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
                if (placeOrderResult.Success)
                {
                    return (placeOrderResult.PlacedOrder, warnings);
                }
                else
                {
                    // The log receives every placement error joined with commas. The warnings list
                    // gets a generic localized message first and then each error as a separate
                    // entry.
                    await _logger.ErrorAsync("Square Payment Flow: Order placement error. " + string.Join(',', placeOrderResult.Errors));

                    warnings.Add(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.PaymentCreation"));
                    foreach (var error in placeOrderResult.Errors)
                        warnings.Add(string.Format("{0}", error));
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one; otherwise the
                // exception's own message fills the localized template.
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.PaymentException"), ex.InnerException?.Message ?? ex.Message));
            }

            return (null, warnings);
        }

        /// <summary>
        /// Landing action after the Square payment flow. It redirects to the order details page
        /// when an order id comes back, to the home page when there is neither an id nor a warning,
        /// and otherwise to the error view. A missing or inactive plugin throws here and is not
        /// caught.
        /// </summary>
        public async Task<IActionResult> ConfirmPage(ConfirmOrderEventResponce model)
        {
            
            if (await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) is not SquarePaymentFlowProcessor processor
                || !_paymentPluginManager.IsPluginActive(processor))
            {
                throw new NopException("SquarePaymentFlow module cannot be loaded");
            }
            
            var (warnings, custOrderId) = await ProcessTransactionResult(model);
            if(custOrderId != 0)
            {
                return RedirectToRoute("OrderDetails", new { orderId = custOrderId });
            }
            
            // Fallback used when nothing was reported and no order id came back.
            if (!warnings.Any())
                return RedirectToAction("Index", "Home", new { area = "" });

            var sb = new StringBuilder();
            foreach(var warning in warnings)
            {
                sb.AppendLine(string.Format("Warning: {0}", warning));
            }

            // Warnings always go to the nop log. When debugging is on, a second copy under an
            // "Errors:" header also goes to the debug log.
            await _logger.ErrorAsync(sb.ToString());

            if (showDebugInfo)
            {
                sb = new StringBuilder();
                sb.AppendLine("Errors:");
                foreach(var warning in warnings)
                {
                    sb.AppendLine(string.Format("Warning: {0}", warning));
                }
                await LogPayMessage(sb.ToString());
            }

            var errorModel = new ErrorMessageModel();
            errorModel.Warnings = warnings;
            return View(GetViewPath("ErrorMessage"), errorModel);
        }

        /// <summary>
        /// Returns the warnings and the nop order id, where an id of 0 means failure. Inside the
        /// try, each failure is thrown as a NopException and the catch turns it into one localized
        /// warning. The one early return inside the try passes on CreateOrderAsync's own warnings.
        /// </summary>
        private async Task<(IList<string> warnings, int customerOrderId)> ProcessTransactionResult(ConfirmOrderEventResponce model)
        {
            var customerOrderId = 0;

            IList<string> warnings = new List<string>();

            await LogPayMessage($"Square Payment Flow: Receiving confirm order event. Order Id: {model.OrderId}");

            // A blank OrderId stops processing before any Square call, and the warning template is
            // filled with the literal "OrderId".
            if(string.IsNullOrWhiteSpace(model.OrderId))
            {
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderCreation"), "OrderId"));
                return (warnings, customerOrderId);
            }
            
            var customer = await _workContext.GetCurrentCustomerAsync();
            
            var order = default(Order);
            try
            {
                var orderResult = await _squarePaymentManager.GetOrderAsync(model.OrderId, _squarePaymentFlowSettings);

                if (orderResult?.ResponseValue == null)
                {
                    throw new NopException(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderCreation"), model.OrderId) + " " + orderResult?.Error);
                }

                var squareOrder = orderResult.ResponseValue;

                // Only the first tender is used, and its Id is passed as the Square payment id.
                // With no tenders the id is null, and the lookup result decides whether to throw.
                var firstTender = squareOrder.Tenders.FirstOrDefault();
                var tenderId = firstTender?.Id;
                var paymentResult = await _squarePaymentManager.GetPaymentAsync(tenderId, _squarePaymentFlowSettings);
                if (paymentResult?.ResponseValue == null)
                {
                    throw new NopException(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.PaymentCreation"), tenderId) + " " + paymentResult?.Error);
                }

                var payment = paymentResult.ResponseValue;

                if (showDebugInfo)
                {
                    await LogPayMessage("Square Payment Flow: Receiving Payment with Reference ID: " + orderResult.ResponseValue.ReferenceId);
                }

                // The Square order's ReferenceId must parse as a GUID, because it carries the nop
                // order GUID.
                if(!Guid.TryParse(squareOrder.ReferenceId, out Guid orderGuid))
                {
                    throw new NopException(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderGuid"), squareOrder.ReferenceId) ?? "");
                }
                
                order = null;
                // In BeforePayment mode the order is only looked up and never created here. In any
                // other mode it is looked up first and created only when missing, so a repeated
                // confirm for the same Square order reuses the existing nop order.
                if(_squarePaymentFlowSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                {
                    order = await _orderService.GetOrderByGuidAsync(orderGuid);
                }
                else if((order = await _orderService.GetOrderByGuidAsync(orderGuid)) == null)
                {
                    Address billingAddress = null;
                    // A null BillingAddressId and a value of 0 both count as no billing address.
                    if(customer.BillingAddressId != null && customer.BillingAddressId != 0)
                    {
                        billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId.Value);
                    }
                    
                    // When the billing address has an invalid email, it is replaced with the email
                    // from the Square customer record for payment.CustomerId and saved before the
                    // order is placed. This branch does not run when there is no billing address.
                    if(billingAddress != null && CommonHelper.IsValidEmail(billingAddress.Email) == false)
                    {
                        var customerResult = await _squarePaymentManager.GetCustomerInfoAsync(payment.CustomerId, _squarePaymentFlowSettings);
                        if (customerResult?.ResponseValue == null)
                        {
                            throw new NopException(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.CustomerInfo"), payment.CustomerId) + " " + customerResult?.Error);
                        }

                        var cardCustomer = customerResult.ResponseValue;
                        
                        billingAddress.Email = cardCustomer.EmailAddress;

                        await _addressService.UpdateAddressAsync(billingAddress);
                    }

                    var createOrderResult = await CreateOrderAsync(orderGuid);
                    order = createOrderResult.order;
                    // The outer warnings list is replaced with CreateOrderAsync's list. Any entry
                    // ends processing with id 0.
                    warnings = createOrderResult.warnings;
                    if(warnings.Any())
                    {
                        return (warnings, customerOrderId);
                    }
                }

                // This is reached mostly in BeforePayment mode when no nop order has the GUID.
                if(order == null)
                {
                    if(showDebugInfo)
                    {
                        await LogPayMessage($"Order does not exist. Guid: {orderGuid}");
                    }
                    throw new NopException(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderGuid"), orderGuid) ?? "");
                }

                // With multi-currency on, the stored total is converted to the order currency and
                // rounded to 2 decimals. For example, OrderTotal 10.00 at CurrencyRate 1.25 gives
                // 12.50, and with a unit factor of 100 that must equal a Square amount of exactly
                // 1250. A difference of one minor unit throws.
                var orderTotal = _squarePaymentFlowSettings.SupportMultiCurrency ? Math.Round(order.OrderTotal * order.CurrencyRate, 2) : order.OrderTotal;
                if((orderTotal * SquarePaymentManager.GetSmallestUnitFactor(payment.TotalMoney.Currency)) != payment.TotalMoney.Amount)
                {
                    // The message shows both amounts in major units, with the Square amount
                    // divided back by the same factor and rounded to 2 decimals.
                    throw new NopException(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.Error.OrderAndPaymentMatchError"), orderTotal, Math.Round(payment.TotalMoney.Amount.Value / SquarePaymentManager.GetSmallestUnitFactor(payment.TotalMoney.Currency), 2)) ?? "");
                }

                // When nop does not allow marking the order paid, the order is left untouched. Its
                // id is still returned, so the customer is sent to the order details page.
                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    var captureTransactionId = payment.Id;
                    var captureTransactionResult = string.Format("Payment is {0} Payment Status {1}", payment.SourceType, payment.Status);

                    // Maps the Square payment status string to a nop PaymentStatus.
                    var paymentStatus = _squarePaymentManager.GetPaymentStatus(payment.Status);

                    var sb = new StringBuilder();
                    sb.AppendLine($"Payment result: for {payment.Id}! Payment Status {payment.Status}");
                    await _orderService.InsertOrderNoteAsync(new OrderNote
                    {
                        OrderId = order.Id,
                        Note = sb.ToString(),
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow
                    });

                    order.CaptureTransactionId = captureTransactionId;
                    order.CaptureTransactionResult = captureTransactionResult;

                    // A non-Paid status is written directly. Paid is left to MarkOrderAsPaidAsync
                    // below, which runs after UpdateOrderAsync has saved the capture id and
                    // result.
                    if (paymentStatus != PaymentStatus.Paid)
                        order.PaymentStatus = paymentStatus;

                    await _orderService.UpdateOrderAsync(order);

                    if (paymentStatus == PaymentStatus.Paid)
                        await _orderProcessingService.MarkOrderAsPaidAsync(order);
                }

                customerOrderId = order.Id;

                return (warnings, customerOrderId);
            }
            catch (Exception ex)
            {
                // Any id set before the exception is discarded, so the caller shows the error
                // view.
                customerOrderId = 0;
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.GPCPaymentGateways.SquarePaymentFlow.General.Module.Title.ErrorMessage"), ex.InnerException?.Message ?? ex.Message));
            }

            return (warnings, customerOrderId);
        }

        /// <summary>
        /// Returns 200 OK on every path, including ignored event types, a missing or mismatched
        /// signature, an unknown order and exceptions, so the outcome shows only in the logs. The
        /// body is read once into a string, and that same text is used for both deserialization and
        /// the signature check.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> WebhookEventsHandler()
        {
            var requestBody = string.Empty;
            using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                requestBody = await reader.ReadToEndAsync();
            }
            var responce = JsonConvert.DeserializeObject<WebhookEventResponce>(requestBody);

            if(showDebugInfo)
                await LogPayMessage($@"Webhook Event Receiving. MerchantId: {responce.MerchantId} LocationId: {responce.LocationId} EventType: {responce.EventType} EntityId: {responce.EntityId}");

            // Only the exact, case-sensitive event type payment.updated is processed. Every other
            // type is acknowledged and ignored.
            if (!@"payment.updated".Equals(responce.EventType))
                return Ok();

            // A request without the signature header is acknowledged without processing.
            var sqSignHeader = Request.Headers[@"x-square-hmacsha256-signature"];
            if (string.IsNullOrWhiteSpace(sqSignHeader))
                return Ok();

            if(showDebugInfo)
                await LogPayMessage($"Square Payment Flow: Header x-square-hmacsha256-signature {sqSignHeader}");

            try
            {
                if(showDebugInfo)
                    await LogPayMessage(string.Format("Square Payment Flow: Path {0}, Body {1}", Request.Path.ToString(), requestBody));

                // The signed content is the request path (without scheme, host or query string)
                // followed directly by the raw body with no separator, e.g. path "/hook" and body
                // "{...}" give "/hook{...}".
                var content = Request.Path.ToString() + requestBody;

                // The null fallback keeps the hash call from receiving a null key. An empty or
                // missing configured key always rejects the event, whatever the hash.
                var hashString = Cryptography.GetHMACSHA1(content, _squarePaymentFlowSettings.WebhookSignatureKey ?? "");
                if(string.IsNullOrEmpty(_squarePaymentFlowSettings.WebhookSignatureKey) || hashString.Equals((string)sqSignHeader) == false)
                {
                    if(showDebugInfo)
                        await LogPayMessage($"Square Payment Flow: Webhook Security Error. webHMACString is: {hashString} and transaction.webhookInfo.x_signature is: {sqSignHeader}");
                    return Ok();
                }
                
                // EntityId is used as the Square payment id. The payment's OrderId leads to the
                // Square order, whose ReferenceId gives the nop order GUID. A break at any link
                // leaves order null.
                var payment = (await _squarePaymentManager.GetPaymentAsync(responce.EntityId, _squarePaymentFlowSettings)).ResponseValue;
                var squareOrder = payment == null ? null : (await _squarePaymentManager.GetOrderAsync(payment.OrderId, _squarePaymentFlowSettings)).ResponseValue;
                var order = Guid.TryParse(squareOrder?.ReferenceId, out var customerOrderId) ? await _orderService.GetOrderByGuidAsync(customerOrderId) : null;
                if(order == null)
                {
                    if(showDebugInfo) 
                        await LogPayMessage($"Square Payment Flow: Webhook  got Square Payment Flow Orderid {customerOrderId}, but this id was not found in nop.");
                    
                    return Ok();
                }

                // Unlike the confirm page, this path marks the order paid without checking the
                // Square payment status. It stores the raw Square status as the capture result.
                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    var captureTransactionId = payment.Id;
                    var captureTransactionResult = payment.Status;

                    var sb = new StringBuilder();
                    sb.AppendLine($"Webhook Square Payment result: Payment Status {captureTransactionId} is {captureTransactionResult}");
                    await _orderService.InsertOrderNoteAsync(new OrderNote
                    {
                        OrderId = order.Id,
                        Note = sb.ToString(),
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow
                    });

                    order.CaptureTransactionId = captureTransactionId;
                    order.CaptureTransactionResult = captureTransactionResult;

                    await _orderService.UpdateOrderAsync(order);
                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                if(showDebugInfo)
                    await LogPayMessage($"Square Payment Flow: Webhook event ex {ex.Message}");

                // The full exception goes to the nop log, and the request is still acknowledged
                // with 200.
                await _logger.ErrorAsync("Square Payment Flow: Webhook event (exception)", ex);
                
                return Ok();
            }
        }
    }
}
