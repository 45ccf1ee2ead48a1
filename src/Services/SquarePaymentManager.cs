/*
 * Wraps the Square SDK for a nopCommerce payment plugin: it builds Square clients from per-store
 * settings, lists active locations, polls Square for an order or payment, completes, cancels or
 * refunds payments, and maps Square status strings onto nopCommerce payment statuses. Most Square
 * calls return a PaymentResponse that carries either an Error string or a ResponseValue, so
 * exceptions are caught and turned into messages rather than passed to callers. Money amounts are
 * turned into integer counts of a currency's smallest unit through GetSmallestUnitFactor before
 * they go to Square. The debug flag is read once in the constructor and gates both the extra
 * logging and the debug text written into order footers.
 */
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Square;
using Square.Exceptions;
using Square.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Services
{
    /// <summary>
    /// Represents Square Payment Manager
    /// </summary>
    public partial class SquarePaymentManager
    {
        #region fields

        private readonly ISettingService _settingService;
        private readonly ICountryService _countryService;
        private readonly IAddressService _addressService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly IOrderService _orderService;
        private readonly IRewardPointService _rewardPointService;
        private readonly IGiftCardService _giftCardService;
        private readonly ICustomerService _customerService;
        private readonly IProductService _productService;
        private readonly ITaxService _taxService;
        private readonly ICurrencyService _currencyService;
        private readonly ICheckoutAttributeParser _checkoutAttributeParser;
        private readonly ILogger _logger;
        /// <summary>
        /// Used only to attach the current customer to error log entries written after the last
        /// polling attempt fails.
        /// </summary>
        private readonly IWorkContext _workContext;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        /// <summary>
        /// Supplies the primary store currency ID that refunds fall back to when multi-currency
        /// support is off.
        /// </summary>
        private readonly CurrencySettings _currencySettings;
        /// <summary>
        /// Copied from the settings at construction, so a later change to the setting does not
        /// affect an existing instance.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// Created in the constructor with the debug flag; LogMessageAsync forwards to it only when
        /// that flag is on.
        /// </summary>
        private ZENDATRALogger _zendatraLogger;
        private const string PLUGIN_NAME = "Square Payment Flow:";

        #endregion

        #region ctor

        /// <summary>
        /// All dependencies are injected; only the debug flag is taken from the plugin settings,
        /// and it fixes the logger for the instance's lifetime.
        /// </summary>
        public SquarePaymentManager(ISettingService settingService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            IAddressService addressService,
            IOrderService orderService,
            IRewardPointService rewardPointService,
            IGiftCardService giftCardService,
            ICustomerService customerService,
            IProductService productService,
            ITaxService taxService,
            ICurrencyService currencyService,
            ICheckoutAttributeParser checkoutAttributeParser,
            ILogger logger,
            IWorkContext workContext,
            ShoppingCartSettings shoppingCartSettings,
            CurrencySettings currencySettings,
            SquarePaymentFlowSettings squarePaymentFlowSettings)
        {
            _settingService = settingService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _addressService = addressService;
            _orderService = orderService;
            _rewardPointService = rewardPointService;
            _giftCardService = giftCardService;
            _customerService = customerService;
            _productService = productService;
            _taxService = taxService;
            _currencyService = currencyService;
            _checkoutAttributeParser = checkoutAttributeParser;
            _logger = logger;
            _shoppingCartSettings = shoppingCartSettings;
            _currencySettings = currencySettings;
            _workContext = workContext;
            _showDebugInfo = squarePaymentFlowSettings.showDebugInfo;
            _zendatraLogger = new ZENDATRALogger(_showDebugInfo);
        }

        #endregion

        #region util

        public async Task LogMessageAsync(string message)
        {
            // Messages are dropped entirely when debug output is off, so callers may call this
            // without checking the flag themselves.
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        private void HandleErrors(IList<Error> errors)
        {
            // A null or empty list passes without effect; any error throws, so callers inside a
            // try block turn the error into a PaymentResponse error. For example, two errors with
            // details "A" and "B" become "Square errors - A, B".
            if (errors != null && errors.Any())
            {
                var errorString = string.Join(", ", errors.Select(error => error.Detail));
                throw new NopException("Square errors - " + errorString);
            }
        }

        private async Task<string> GetErrorMessage(Exception exception)
        {
            // Non-API exceptions keep their own message.
            var errorMessage = exception.Message;

            // For a Square ApiException the joined error details replace the generic exception
            // message, giving the same "detail, detail" form used elsewhere.
            if (exception is ApiException apiException)
                errorMessage = string.Join(", ", apiException.Errors.Select(error => error.Detail));

            return errorMessage;
        }

        /// <summary>
        /// Get the country
        /// </summary>
        /// <returns>Returns the Nop commerce country by ID</returns>
        private async Task<Country> GetNopCommerceCountryAsync(int? countryId)
        {
            // A null ID is looked up as ID 1 rather than returning nothing.
            return await _countryService.GetCountryByIdAsync(countryId ?? 1);
        }

        /// <summary>
        /// Get the state/province
        /// </summary>
        /// <returns>Returns the Nop commerce state by ID</returns>
        private async Task<StateProvince> GetNopCommerceStateProvinceAsync(int? stateProvinceId)
        {
            // As with countries, a null ID is looked up as ID 1.
            return await _stateProvinceService.GetStateProvinceByIdAsync(stateProvinceId ?? 1);
        }

        /// <summary>
        /// Get the Nop Commerce Address
        /// </summary>
        /// <returns>Returns the Nop commerce address by ID</returns>
        private async Task<Nop.Core.Domain.Common.Address> GetNopCommerceAddressAsync(int? addressId)
        {
            // As with countries, a null ID is looked up as ID 1.
            return await _addressService.GetAddressByIdAsync(addressId ?? 1);
        }

        /// <summary>
        /// Gets the callback url
        /// </summary>
        private string GetCallbackUrl()
        {
            // Services are resolved from the engine container at call time, so this needs an
            // action context for the current request.
            var actionContextAccessor = EngineContext.Current.Resolve<IActionContextAccessor>();
            var urlHelperFactory = EngineContext.Current.Resolve<IUrlHelperFactory>();
            var webHelper = EngineContext.Current.Resolve<IWebHelper>();
            // Passing the current request's protocol makes RouteUrl produce an absolute URL for
            // the confirm page route.
            var callbackUrl = urlHelperFactory.GetUrlHelper(actionContextAccessor.ActionContext).RouteUrl(SquarePaymentDefaults.ConfirmPageRoute, null, webHelper.GetCurrentRequestProtocol());
            // The test is a substring match, so any URL containing either host text anywhere is
            // replaced by the fixed public address.
            if (callbackUrl.Contains("localhost") || callbackUrl.Contains("127.0.0.1"))
                callbackUrl = "https://www.webshop.example/";

            return callbackUrl;
        }

        /// <summary>
        /// Generates a unique key for a Square request
        /// </summary>
        private static string GenerateIdempotencyKey() => Guid.NewGuid().ToString();

        /// <summary>
        /// Gets how many of the currency's smallest units, in which Square counts money, make one unit (100 for USD, 1 for JPY)
        /// </summary>
        public static decimal GetSmallestUnitFactor(string currencyCode) =>
            (decimal)Math.Pow(10, currencyCode != null && _currencyDecimalDigits.Value.TryGetValue(currencyCode, out var digits) ? digits : 2);

        /// <summary>
        /// The decimal digits of each currency, by ISO code, read once from the first culture of its region
        /// </summary>
        private static readonly Lazy<Dictionary<string, int>> _currencyDecimalDigits = new(() => CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .GroupBy(specificCulture => new RegionInfo(specificCulture.Name).ISOCurrencySymbol)
            .ToDictionary(currency => currency.Key, currency => currency.First().NumberFormat.CurrencyDecimalDigits));

        /// <summary>
        /// Add the given Applied Discount to the Discount List if the amount is greater than zero
        /// </summary>
        private decimal AddAppliedDiscountIfTotalIsGreaterThanZero(IList<OrderLineItemDiscount> appliedDiscountsCollection, decimal amountInNopCurrency, string appliedDiscountName, string currency, StringBuilder footer)
        {
            // Rounds to two places whatever the currency and then scales; for example 12.345
            // rounds (to even) to 12.34 and becomes 1234 units in a two-digit currency. The return
            // value is the amount actually added, or 0, so callers can sum what went into the
            // discount list.
            decimal result = Math.Round(amountInNopCurrency, 2);
            if (result > 0)
            {
                // The cast drops any fraction left after scaling, and an amount beyond the int
                // range makes the decimal-to-int conversion throw OverflowException.
                Money moneyForDiscount = new Money((int)(result * GetSmallestUnitFactor(currency)), currency);
                // The footer text is only written in debug mode; the discount is added either way.
                if (_showDebugInfo)
                    footer.AppendLine($"\n\tAdding Applied Discount \"{appliedDiscountName}\" / {moneyForDiscount}");
                appliedDiscountsCollection.Add(new OrderLineItemDiscount(
                    name: appliedDiscountName,
                    amountMoney: moneyForDiscount
                ));
            }
            else
                result = 0;

            return result;
        }

        /// <summary>
        /// Add the given Line Item to the Line Item List if the amount is greater than zero
        /// </summary>
        private decimal AddLineItemIfTotalIsGreaterThanZero(IList<OrderLineItem> lineItemsList, decimal amountInNopCurrency, string lineItemName, string currency, StringBuilder footer)
        {
            // Same rounding and scaling as the discount helper; for example 19.999 rounds to 20.00
            // and becomes 2000 units. The returned value lets callers total what was added.
            decimal result = Math.Round(amountInNopCurrency, 2);
            if (result > 0)
            {
                Money moneyForLineItem = new Money((int)(result * GetSmallestUnitFactor(currency)), currency);
                if (_showDebugInfo)
                    footer.AppendLine($"\n\tAdding Adding to Line Items \"{lineItemName}\" / {moneyForLineItem}");
                // Each extra charge becomes its own line item with quantity "1", so the base price
                // is the whole amount.
                lineItemsList.Add(new OrderLineItem(
                    quantity: "1",
                    name: lineItemName,
                    basePriceMoney: moneyForLineItem
                ));
            }
            else
                result = 0;

            return result;
        }

        /// <summary>
        /// Create Square Client
        /// </summary>
        public SquareClient CreateSquareClient(SquarePaymentFlowSettings squarePaymentSettings)
        {
            // A new client is built on every call; nothing is cached, so changed settings take
            // effect on the next call. The sandbox flag picks the environment and the access token
            // authenticates every request made with this client.
            return new SquareClient.Builder()
                .Environment(squarePaymentSettings.UseSandbox
                    ? Square.Environment.Sandbox
                    : Square.Environment.Production)
                .AccessToken(squarePaymentSettings.PersonalAccessToken)
                .AddAdditionalHeader("user-agent", SquarePaymentDefaults.UserAgent)
                .Build();
        }

        #endregion

        #region Square Client

        /// <summary>
        /// Get Active Locations
        /// </summary>
        /// <param name="squarePaymentSettings">Square Payment Settings</param>
        /// <returns>Locations and error string if not successful</returns>
        public async Task<(IList<Location> locations, string error)> GetActiveLocationsAsync(SquarePaymentFlowSettings squarePaymentSettings)
        {
            try
            {
                var squareClient = CreateSquareClient(squarePaymentSettings);

                // If the response or its location list is null this yields null, so the method can
                // return (null, null) with no error; otherwise only locations whose status equals
                // the active status constant are kept.
                var locations = (await squareClient.LocationsApi.ListLocationsAsync())?.Locations?.Where(l => l.Status == SquarePaymentDefaults.ActiveLocationStatus).ToList();

                return (locations, null);
            }
            catch (Exception exception)
            {
                // Any failure returns no locations and a readable message instead of throwing.
                return (null, await GetErrorMessage(exception));
            }
        }

        /// <summary>
        /// Gets a payment status
        /// </summary>
        /// <param name="status">A status string</param>
        /// <returns>Payment status</returns>
        public PaymentStatus GetPaymentStatus(string status)
        {
            // Upper-casing makes the match case-insensitive, and a null status falls through to
            // Pending.
            switch (status?.ToUpper())
            {
                case "COMPLETED":
                    return PaymentStatus.Paid;
                case "APPROVED":
                    return PaymentStatus.Authorized;
                // A failed payment is reported to nopCommerce as Voided, the same as a voided one.
                case "VOIDED":
                case "FAILED":
                    return PaymentStatus.Voided;
                // Any other status, for example "PENDING" or an unknown value, is treated as
                // Pending.
                default:
                    return PaymentStatus.Pending;
            }
        }

        /// <summary>
        /// Get a specific order 
        /// </summary>
        /// <param name="orderId">The Square Order ID</param>
        /// <param name="squarePaymentSettings">Square Payment Settings</param>
        /// <returns>Success or failure, and the Square order</returns>
        public async Task<PaymentResponse<Square.Models.Order>> GetOrderAsync(string orderId, SquarePaymentFlowSettings squarePaymentSettings)
        {
            if (_showDebugInfo)
                await LogMessageAsync("Calling GetOrderAsync orderId=" + orderId);
            // One client is reused across all polling attempts.
            var squareClient = CreateSquareClient(squarePaymentSettings);

            // The counter runs from 0 to 16 inclusive, giving at most 17 attempts.
            var orderStatusCheckCount = 0;
            var errorMessage = string.Empty;
            while (orderStatusCheckCount <= 16)
            {
                // The delay comes before every attempt, including the first, so even an immediate
                // success waits 500 ms; seventeen failures add up to 8.5 seconds of waiting plus
                // call time.
                await Task.Delay(500);
                try
                {
                    var orderResponse = await squareClient.OrdersApi.RetrieveOrderAsync(orderId);
                    // A null response is turned into an exception so it is retried like any other
                    // failure.
                    if (orderResponse == null)
                        throw new NopException("Get Order status returned no result");

                    //handle errors
                    if (orderResponse.Errors?.Any() ?? false)
                    {
                        var errorString = string.Join(", ", orderResponse.Errors.Select(error => error.ToString()));
                        throw new NopException("Error creating Square Order - " + errorString);
                    }

                    if (_showDebugInfo)
                        await LogMessageAsync("result of GetOrderAsync Order= " + JsonConvert.SerializeObject(orderResponse.Order));
                    // The first successful retrieval ends polling immediately.
                    return new PaymentResponse<Square.Models.Order>
                    {
                        ResponseValue = orderResponse.Order
                    };
                }
                catch (Exception exception)
                {
                    // Only the message from the most recent attempt survives to the final result.
                    errorMessage = exception.Message;
                    // Failures are written to the store log only on the last attempt, with the
                    // current customer attached, to avoid one entry per retry.
                    if (orderStatusCheckCount == 16)
                        await _logger.ErrorAsync($"Square payment error: {errorMessage}. raw exception.ToString=", exception, await _workContext.GetCurrentCustomerAsync());
                    // For Square API exceptions the joined error details replace the message, but
                    // only after the log line above used the original message.
                    if (exception is ApiException apiException)
                        errorMessage = string.Join(", ", apiException.Errors.Select(error => error.Detail));
                }
                orderStatusCheckCount++;
            }
            if (_showDebugInfo)
                await LogMessageAsync("Exiting GetOrderAsync without Order");

            // Reached only after all 17 attempts fail; ResponseValue stays null and Error holds
            // the last attempt's message.
            return new PaymentResponse<Square.Models.Order>
            {
                Error = errorMessage
            };
        }

        /// <summary>
        /// Get a specific payment 
        /// </summary>
        /// <param name="paymentId">The Square Payment ID</param>
        /// <param name="squarePaymentSettings">Square Payment Settings</param>
        /// <returns>Success or failure, and the Square Payment</returns>
        public async Task<PaymentResponse<Square.Models.Payment>> GetPaymentAsync(string paymentId, SquarePaymentFlowSettings squarePaymentSettings)
        {
            if (_showDebugInfo)
                await LogMessageAsync("Calling GetPaymentAsync paymentId=" + paymentId);

            // Same polling scheme as GetOrderAsync: up to 17 attempts, each preceded by a 500 ms
            // delay.
            var orderStatusCheckCount = 0;
            var errorMessage = string.Empty;
            while (orderStatusCheckCount <= 16)
            {
                await Task.Delay(500);
                try
                {
                    // Unlike GetOrderAsync, a fresh client is built on each attempt.
                    var squareClient = CreateSquareClient(squarePaymentSettings);
                    var paymentResponse = await squareClient.PaymentsApi.GetPaymentAsync(paymentId);
                    // A null response or a response with errors is thrown so that the loop tries
                    // again.
                    if (paymentResponse == null)
                        throw new NopException("Get payment status returned no result");

                    //handle errors
                    if (paymentResponse.Errors?.Any() ?? false)
                    {
                        var errorString = string.Join(", ", paymentResponse.Errors.Select(error => error.ToString()));
                        throw new NopException("Error getting Payment  - " + errorString);
                    }

                    if (_showDebugInfo)
                        await LogMessageAsync("result of GetPaymentAsync Payment= " + JsonConvert.SerializeObject(paymentResponse.Payment));

                    //process response
                    return new PaymentResponse<Square.Models.Payment>
                    {
                        ResponseValue = paymentResponse.Payment
                    };
                }
                catch (Exception exception)
                {
                    errorMessage = exception.Message;
                    // As in GetOrderAsync, only the final failed attempt is logged.
                    if (orderStatusCheckCount == 16)
                        await _logger.ErrorAsync($"Square payment error: {errorMessage}" + " raw exception.ToString=", exception, await _workContext.GetCurrentCustomerAsync());
                    if (exception is ApiException apiException)
                        errorMessage = string.Join(", ", apiException.Errors.Select(error => error.Detail));
                }
                orderStatusCheckCount++;
            }

            // After all attempts fail the caller gets the last error message and a null payment.
            return new PaymentResponse<Square.Models.Payment>
            {
                Error = errorMessage
            };
        }

        #endregion

        #region Methods

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="paymentId">The Square Payment ID</param>
        /// <param name="storeId">The Nop store ID</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<PaymentResponse<bool>> CaptureTransactionAsync(string paymentId, int storeId)
        {
            // Settings are loaded for the given store, so each store can use its own token and
            // environment.
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(storeId);

            // The request body has no fields set.
            var body = new CompletePaymentRequest.Builder().Build();
            try
            {
                var squareClient = CreateSquareClient(squarePaymentSettings);

                //complete payment
                var response = await squareClient.PaymentsApi.CompletePaymentAsync(paymentId, body);
                // A missing response is treated as a failure rather than success.
                if (response == null)
                    throw new NopException("Complete square payment returned no result");

                //handle errors
                HandleErrors(response.Errors);

                // True is returned only when the call returned a response with no errors.
                return new PaymentResponse<bool> { ResponseValue = true };
            }
            catch (Exception exception)
            {
                // On failure ResponseValue keeps its default of false and Error carries the
                // message.
                return new PaymentResponse<bool> { Error = await GetErrorMessage(exception) };
            }
        }

        /// <summary>
        /// Voids payment
        /// </summary>
        /// <param name="paymentId">The Square Payment ID</param>
        /// <param name="storeId">The Nop store ID</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<PaymentResponse<bool>> VoidTransactionAsync(string paymentId, int storeId)
        {
            // Follows the same pattern as capture, but cancels the payment instead of completing
            // it.
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(storeId);

            try
            {
                var squareClient = CreateSquareClient(squarePaymentSettings);

                //cancel payment
                var response = await squareClient.PaymentsApi.CancelPaymentAsync(paymentId);
                // A missing response is treated as a failure rather than success.
                if (response == null)
                    throw new NopException("Cancel square payment returned no result");

                //handle errors
                HandleErrors(response.Errors);

                // True is returned only when the cancel call reported no errors.
                return new PaymentResponse<bool> { ResponseValue = true };
            }
            catch (Exception exception)
            {
                return new PaymentResponse<bool> { Error = await GetErrorMessage(exception) };
            }
        }

        /// <summary>
        /// Creates a refund
        /// </summary>
        /// <param name="refundPaymentRequest">Refund payment request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<PaymentResponse<bool>> CreateRefundAsync(Nop.Services.Payments.RefundPaymentRequest refundPaymentRequest)
        {
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(refundPaymentRequest.Order.StoreId);
            var squareClient = CreateSquareClient(squarePaymentSettings);

            // A full refund of a payment with no capture ID is done by cancelling the
            // authorization instead of issuing a refund.
            if (!refundPaymentRequest.IsPartialRefund && string.IsNullOrEmpty(refundPaymentRequest.Order.CaptureTransactionId))
            {
                //if this is not a partial refund of a payment not captured yet, do a cancel payment
                var response = await VoidTransactionAsync(refundPaymentRequest.Order.AuthorizationTransactionId, refundPaymentRequest.Order.StoreId);
                // The void result is copied field by field into a new response of the same shape.
                return new PaymentResponse<bool> { Error = response.Error, ResponseValue = response.ResponseValue };
            }

            try
            {
                // The primary store currency is the default; with multi-currency support on, the
                // order's customer currency replaces it.
                var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
                if (squarePaymentSettings.SupportMultiCurrency)
                    currency = await _currencyService.GetCurrencyByCodeAsync(refundPaymentRequest.Order.CustomerCurrencyCode);
                // The refund amount is converted from the primary store currency into the chosen
                // currency, scaled and truncated; for example 10.00 converted to 9.50 becomes 950
                // units in a two-digit currency.
                var refundAmount = (int)(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(refundPaymentRequest.AmountToRefund, currency) * GetSmallestUnitFactor(currency.CurrencyCode));
                // A zero or negative amount skips the Square call and falls through to the success
                // result at the end.
                if (refundAmount > 0)
                {
                    string refundOrder = $"Nop commerce - Order #{refundPaymentRequest.Order.Id} partial refund";
                    // A new GUID is used as the idempotency key on each call, so calling this
                    // method twice sends two separate refund requests. The payment ID prefers the
                    // capture transaction and falls back to the authorization transaction.
                    var refundObject = new Square.Models.RefundPaymentRequest.Builder(Guid.NewGuid().ToString(),
                        new Money(refundAmount, currency.CurrencyCode),
                        refundPaymentRequest.Order.CaptureTransactionId ?? refundPaymentRequest.Order.AuthorizationTransactionId)
                        .Build();

                    if (_showDebugInfo)
                        await LogMessageAsync($"begin calling refundApi with this object {JsonConvert.SerializeObject(refundObject, Formatting.Indented)}");

                    //create refund
                    var refundResponse = await squareClient.RefundsApi.RefundPaymentAsync(refundObject);
                    if (refundResponse == null)
                        throw new NopException("Refund payment returned no result");

                    if (_showDebugInfo)
                        await LogMessageAsync($"result of call refundApi : {JsonConvert.SerializeObject(refundResponse, Formatting.Indented)}");

                    //handle errors
                    HandleErrors(refundResponse.Errors ?? new List<Error>());
                }
            }
            catch (Exception exception)
            {
                // Any exception, including errors raised by HandleErrors, becomes an error
                // response instead of propagating.
                return new PaymentResponse<bool> { Error = await GetErrorMessage(exception) };
            }

            // Reached after a successful refund and also when the amount was zero or less.
            return new PaymentResponse<bool> { ResponseValue = true };
        }

        #endregion

        #region Nested class

        /// <summary>
        /// Represents service response
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        public class PaymentResponse<T>
        {
            /// <summary>
            /// Gets or sets error message
            /// </summary>
            public string Error { get; set; }

            /// <summary>
            /// Gets or sets a response value
            /// </summary>
            public T ResponseValue { get; set; }
        }

        #endregion
    }
}
