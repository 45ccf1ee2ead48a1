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
        private readonly IWorkContext _workContext;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly CurrencySettings _currencySettings;
        private readonly bool _showDebugInfo;
        private ZENDATRALogger _zendatraLogger;

        #endregion

        #region ctor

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
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        private void HandleErrors(IList<Error> errors)
        {
            if (errors != null && errors.Any())
            {
                var errorString = string.Join(", ", errors.Select(error => error.Detail));
                throw new NopException("Square errors - " + errorString);
            }
        }

        private async Task<string> GetErrorMessage(Exception exception)
        {
            var errorMessage = exception.Message;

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
            var nopCommerceCountry = await _countryService.GetCountryByIdAsync(countryId ?? 1);

            return nopCommerceCountry;
        }

        /// <summary>
        /// Get the state/province
        /// </summary>
        /// <returns>Returns the Nop commerce state by ID</returns>
        private async Task<StateProvince> GetNopCommerceStateProvinceAsync(int? stateProvinceId)
        {
            var nopCommerceState = await _stateProvinceService.GetStateProvinceByIdAsync(stateProvinceId ?? 1);

            return nopCommerceState;
        }

        /// <summary>
        /// Get the Nop Commerce Address
        /// </summary>
        /// <returns>Returns the Nop commerce address by ID</returns>
        private async Task<Nop.Core.Domain.Common.Address> GetNopCommerceAddressAsync(int? addressId)
        {
            var nopCommerceAddress = await _addressService.GetAddressByIdAsync(addressId ?? 1);

            return nopCommerceAddress;
        }

        /// <summary>
        /// Gets the callback url
        /// </summary>
        private string GetCallbackUrl()
        {
            var actionContextAccessor = EngineContext.Current.Resolve<IActionContextAccessor>();
            var urlHelperFactory = EngineContext.Current.Resolve<IUrlHelperFactory>();
            var webHelper = EngineContext.Current.Resolve<IWebHelper>();
            var callbackUrl = urlHelperFactory.GetUrlHelper(actionContextAccessor.ActionContext).RouteUrl(SquarePaymentDefaults.ConfirmPageRoute, null, webHelper.GetCurrentRequestProtocol());
            if (callbackUrl.Contains("localhost") || callbackUrl.Contains("127.0.0.1"))
                callbackUrl = "https://www.webshop.example/";

            return callbackUrl;
        }

        /// <summary>
        /// Add the given Applied Discount to the Discount List if the amount is greater than zero
        /// </summary>
        private decimal AddAppliedDiscountIfTotalIsGreaterThanZero(IList<OrderLineItemDiscount> appliedDiscountsCollection, decimal amountInNopCurrency, string appliedDiscountName, string currency, StringBuilder footer)
        {
            decimal result = Math.Round(amountInNopCurrency, 2);
            if (result > 0)
            {
                Money moneyForDiscount = new Money((int)(result * 100), currency);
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
            decimal result = Math.Round(amountInNopCurrency, 2);
            if (result > 0)
            {
                Money moneyForLineItem = new Money((int)(result * 100), currency);
                if (_showDebugInfo)
                    footer.AppendLine($"\n\tAdding Adding to Line Items \"{lineItemName}\" / {moneyForLineItem}");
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
            var squareClientBuilder = new SquareClient.Builder()
                .Environment(squarePaymentSettings.UseSandbox
                    ? Square.Environment.Sandbox
                    : Square.Environment.Production)
                .AccessToken(squarePaymentSettings.PersonalAccessToken)
                .AddAdditionalHeader("user-agent", SquarePaymentDefaults.UserAgent);
            
            var squareClient = squareClientBuilder.Build();

            return squareClient;
        }

        /// <summary>
        /// Prepare create payment link request based on the specific order
        /// </summary>
        private async Task<CreatePaymentLinkRequest> PrepareCreatePaymentLinkRequestAsync(Nop.Core.Domain.Orders.Order order, string buyerEmail, Square.Models.Address buyerAddress, SquarePaymentFlowSettings squarePaymentSettings)
        {
            order = order ?? throw new NopException("Order is null");
            buyerEmail = buyerEmail ?? throw new NopException("Buyer Email is null");
            buyerAddress = buyerAddress ?? throw new NopException("Buyer Address is null");

            var nopCommerceStoreCurrency = (await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode;
            var note = $"Nop commerce - Order #{order.Id}";
            StringBuilder footer = new StringBuilder();
            var appliedDiscounts = new List<OrderLineItemDiscount>();
            var lineItems = new List<OrderLineItem>();
            var giftCardsUsed = (await _giftCardService.GetGiftCardUsageHistoryAsync(order)).Sum(history => history.UsedValue);
            var rewardPointsEntry = order.RedeemedRewardPointsEntryId.HasValue
                ? await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value)
                : null;
            var subtotal = AddLineItemIfTotalIsGreaterThanZero(lineItems, order.OrderSubTotalExclTax, "Subtotal", nopCommerceStoreCurrency, footer);
            var totalDiscount = AddAppliedDiscountIfTotalIsGreaterThanZero(appliedDiscounts, order.OrderDiscount, "Total Discount", nopCommerceStoreCurrency, footer);
            var paymentFee = AddLineItemIfTotalIsGreaterThanZero(lineItems, order.PaymentMethodAdditionalFeeExclTax, "Payment Fee", nopCommerceStoreCurrency, footer);
            var shipping = AddLineItemIfTotalIsGreaterThanZero(lineItems, order.OrderShippingExclTax, "Shipping", nopCommerceStoreCurrency, footer);
            var taxOnShipping = AddLineItemIfTotalIsGreaterThanZero(lineItems, order.OrderShippingInclTax - order.OrderShippingExclTax, "Tax On Shipping", nopCommerceStoreCurrency, footer);
            var orderTax = AddLineItemIfTotalIsGreaterThanZero(lineItems, order.OrderTax, "Tax", nopCommerceStoreCurrency, footer);
            var giftCardsAmount = AddAppliedDiscountIfTotalIsGreaterThanZero(appliedDiscounts, giftCardsUsed, "Gift card", nopCommerceStoreCurrency, footer);
            var rewardPointsAmount = AddAppliedDiscountIfTotalIsGreaterThanZero(appliedDiscounts, rewardPointsEntry?.UsedAmount ?? 0, "Reward Points", nopCommerceStoreCurrency, footer);
            var orderTotal = subtotal - totalDiscount - giftCardsAmount - rewardPointsAmount + paymentFee + shipping + taxOnShipping + orderTax;
            var callbackUrl = GetCallbackUrl();
            if (_showDebugInfo)
                footer.AppendLine($"Order items will be {string.Join(" + ", lineItems.Select(l => $"{l.Name}({l.BasePriceMoney})"))}");
            if (_showDebugInfo)
                footer.AppendLine($"Discount items will be {string.Join(" + ", appliedDiscounts.Select(l => $"{l.Name}({l.AmountMoney})"))}");
            if (_showDebugInfo)
                footer.AppendLine($"callbackUrl {callbackUrl} ");

            var orderTotalMoney = new Money((int)(orderTotal * 100), nopCommerceStoreCurrency);
            if (_showDebugInfo)
                footer.AppendLine($"Order total of {orderTotalMoney} ");

            var quickPay = new QuickPay(
                name: string.Format(squarePaymentSettings.PaymentLinkDescriptionTemplate, order.Id),
                locationId: squarePaymentSettings.ActiveLocationId,
                priceMoney: orderTotalMoney
            );

            var order1 = new Square.Models.Order(
                locationId: squarePaymentSettings.ActiveLocationId,
                discounts: appliedDiscounts,
                lineItems: lineItems,
                taxes: null,
                rewards: null,
                netAmounts: null
            );

            var paymentLinkBuilder = new CheckoutOptions.Builder();
            paymentLinkBuilder.AskForShippingAddress(true);
            paymentLinkBuilder.AllowTipping(false);
            paymentLinkBuilder.RedirectUrl(callbackUrl);

            var createOrderBuilder = new CreatePaymentLinkRequest.Builder();
            createOrderBuilder.IdempotencyKey(Guid.NewGuid().ToString());
            createOrderBuilder.Description(note);
            createOrderBuilder.CheckoutOptions(paymentLinkBuilder.Build());
            createOrderBuilder.QuickPay(quickPay);
            createOrderBuilder.PrePopulatedData(new PrePopulatedData(buyerEmail, buyerAddress: buyerAddress));
            createOrderBuilder.Order(order1);
            var createLink = createOrderBuilder.Build();

            return createLink;
        }

        /// <summary>
        /// Prepare create payment link request based on the shopping cart
        /// </summary>
        private async Task<CreatePaymentLinkRequest> PrepareCreatePaymentLinkRequestAsync(IList<Nop.Core.Domain.Orders.ShoppingCartItem> cart, int storeId, string buyerEmail, Square.Models.Address buyerAddress, SquarePaymentFlowSettings squarePaymentSettings)
        {
            var orderProcessingService = EngineContext.Current.Resolve<IOrderProcessingService>();
            var placeOrderResult = await orderProcessingService.PlaceOrderAsync(new ProcessPaymentRequest
            {
                StoreId = storeId,
                CustomerId = cart.FirstOrDefault()?.CustomerId ?? 0,
                OrderGuid = Guid.NewGuid()
            });

            var createLink = await PrepareCreatePaymentLinkRequestAsync(placeOrderResult.PlacedOrder, buyerEmail, buyerAddress, squarePaymentSettings);

            return createLink;
        }

        /// <summary>
        /// Prepare Square address
        /// </summary>
        private async Task<Square.Models.Address> PrepareBuyerAddressAsync(Nop.Core.Domain.Common.Address nopAddress)
        {
            nopAddress = nopAddress ?? throw new NopException("Address is null");

            var country = await _countryService.GetCountryByIdAsync(nopAddress.CountryId ?? 0);
            var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(nopAddress.StateProvinceId ?? 0);

            var buyerAddressBuilder = new Square.Models.Address.Builder();
            buyerAddressBuilder.AddressLine1(nopAddress.Address1);
            buyerAddressBuilder.AdministrativeDistrictLevel1(stateProvince?.Name);
            buyerAddressBuilder.Locality(nopAddress.City);
            buyerAddressBuilder.PostalCode(nopAddress.ZipPostalCode);
            buyerAddressBuilder.Country(country?.TwoLetterIsoCode);
            var address = buyerAddressBuilder.Build();

            return address;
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

                var locations = (await squareClient.LocationsApi.ListLocationsAsync())?.Locations?.Where(l => l.Status == SquarePaymentDefaults.ActiveLocationStatus).ToList();

                return (locations, null);
            }
            catch (Exception exception)
            {
                var error = await GetErrorMessage(exception);
                return (null, error);
            }
        }

        /// <summary>
        /// Gets a payment status
        /// </summary>
        /// <param name="status">A status string</param>
        /// <returns>Payment status</returns>
        public PaymentStatus GetPaymentStatus(string status)
        {
            switch (status?.ToUpper())
            {
                case "COMPLETED":
                    return PaymentStatus.Paid;
                case "APPROVED":
                    return PaymentStatus.Authorized;
                case "VOIDED":
                case "FAILED":
                    return PaymentStatus.Voided;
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
            var squareClient = CreateSquareClient(squarePaymentSettings);

            var orderStatusCheckCount = 0;
            var errorMessage = string.Empty;
            while (orderStatusCheckCount <= 16)
            {
                await Task.Delay(500);
                try
                {
                    var orderResponse = await squareClient.OrdersApi.RetrieveOrderAsync(orderId);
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
                    return new PaymentResponse<Square.Models.Order>
                    {
                        ResponseValue = orderResponse.Order
                    };
                }
                catch (Exception exception)
                {
                    errorMessage = exception.Message;
                    if (orderStatusCheckCount == 16)
                        await _logger.ErrorAsync($"Square payment error: {errorMessage}. raw exception.ToString=", exception, await _workContext.GetCurrentCustomerAsync());
                    if (exception is ApiException apiException)
                        errorMessage = string.Join(", ", apiException.Errors.Select(error => error.Detail));
                }
                orderStatusCheckCount++;
            }
            if (_showDebugInfo)
                await LogMessageAsync("Exiting GetOrderAsync without Order");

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

            var orderStatusCheckCount = 0;
            var errorMessage = string.Empty;
            while (orderStatusCheckCount <= 16)
            {
                await Task.Delay(500);
                try
                {
                    var squareClient = CreateSquareClient(squarePaymentSettings);
                    var paymentResponse = await squareClient.PaymentsApi.GetPaymentAsync(paymentId);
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
                    if (orderStatusCheckCount == 16)
                        await _logger.ErrorAsync($"Square payment error: {errorMessage}" + " raw exception.ToString=", exception, await _workContext.GetCurrentCustomerAsync());
                    if (exception is ApiException apiException)
                        errorMessage = string.Join(", ", apiException.Errors.Select(error => error.Detail));
                }
                orderStatusCheckCount++;
            }

            return new PaymentResponse<Square.Models.Payment>
            {
                Error = errorMessage
            };
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create a Square checkout URL
        /// </summary>
        public async Task<(string CheckoutUrl, string OrderID)> CreateCheckoutUrlAsync(MelveVo.Plugin.Payments.SquarePaymentFlow.Domain.SquareCheckoutUrlRequest squareCheckoutUrlRequest)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"Inside PaymentCreateLinkAsync Create Checkout URL. Selected Location: {squareCheckoutUrlRequest.squarePaymentSettings.ActiveLocationId}");
            }
            var squareClient = CreateSquareClient(squareCheckoutUrlRequest.squarePaymentSettings);

            //prepare create payment link request
            //for existing NopOrder or for given shopping cart
            var createLink = squareCheckoutUrlRequest.order != null
                ? await PrepareCreatePaymentLinkRequestAsync(squareCheckoutUrlRequest.order, squareCheckoutUrlRequest.buyerEmail, squareCheckoutUrlRequest.address, squareCheckoutUrlRequest.squarePaymentSettings)
                : await PrepareCreatePaymentLinkRequestAsync(squareCheckoutUrlRequest.cart, squareCheckoutUrlRequest.storeId, squareCheckoutUrlRequest.buyerEmail, squareCheckoutUrlRequest.address, squareCheckoutUrlRequest.squarePaymentSettings);

            //create payment link
            var response = await squareClient.CheckoutApi.CreatePaymentLinkAsync(createLink);

            return (response?.PaymentLink?.Url, response?.PaymentLink?.OrderId);
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="paymentId">The Square Payment ID</param>
        /// <param name="storeId">The Nop store ID</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<PaymentResponse<bool>> CaptureTransactionAsync(string paymentId, int storeId)
        {
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(storeId);

            var body = new CompletePaymentRequest.Builder().Build();
            try
            {
                var squareClient = CreateSquareClient(squarePaymentSettings);

                //complete payment
                var response = await squareClient.PaymentsApi.CompletePaymentAsync(paymentId, body);
                if (response == null)
                    throw new NopException("Complete square payment returned no result");

                //handle errors
                HandleErrors(response.Errors);

                return new PaymentResponse<bool> { ResponseValue = true };
            }
            catch (Exception exception)
            {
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
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(storeId);

            try
            {
                var squareClient = CreateSquareClient(squarePaymentSettings);

                //cancel payment
                var response = await squareClient.PaymentsApi.CancelPaymentAsync(paymentId);
                if (response == null)
                    throw new NopException("Cancel square payment returned no result");

                //handle errors
                HandleErrors(response.Errors);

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

            if (!refundPaymentRequest.IsPartialRefund)
            {
                //if this is not a partial refund, do a cancel payment
                var response = await VoidTransactionAsync(refundPaymentRequest.Order.AuthorizationTransactionId, refundPaymentRequest.Order.StoreId);
                return new PaymentResponse<bool> { Error = response.Error, ResponseValue = response.ResponseValue };
            }

            try
            {
                var refundAmount = (int)(refundPaymentRequest.AmountToRefund * 100);
                if (refundAmount > 0)
                {
                    string refundOrder = $"Nop commerce - Order #{refundPaymentRequest.Order.Id} partial refund";
                    var refundObject = new Square.Models.RefundPaymentRequest.Builder(Guid.NewGuid().ToString(),
                        new Money(refundAmount, refundPaymentRequest.Order.CustomerCurrencyCode),
                        refundPaymentRequest.Order.AuthorizationTransactionId)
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
                var errorMessage = await GetErrorMessage(exception);
                return new PaymentResponse<bool> { Error = errorMessage };
            }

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
