/*
 * Builds a Square hosted-checkout link for either an existing order or the current cart, and
 * returns it as a (url, error) pair instead of throwing. Settings come from the request, unless an
 * order is given; then they are loaded for that order's store. Addresses come from the order or,
 * without one, from the current customer. One of two helpers builds the request, which is sent
 * through the checkout API, and the response is checked for errors and an empty link. If the
 * account lists exactly one merchant, the link is rebuilt from the merchant and link ids against
 * the sandbox or production host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Square.Models;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Services
{
    public partial class SquarePaymentManager
    {
        /// <summary>
        /// Create URL for checkout
        /// </summary>
        /// <param name="squareCheckoutUrlRequest">Parameters to create URL</param>
        /// <returns>
        /// Task item 1: checkoutUrl - URL for checkout
        /// Task item 2: errorMessage - an error message if create URL isn't successful
        /// </returns>
        public async Task<(string checkoutUrl, string errorMessage)> CreateCheckoutUrlAsync(SquareCheckoutUrlRequest squareCheckoutUrlRequest)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"=========================== {nameof(CreateCheckoutUrlAsync)} ===========================");
            }

            // This stays empty on success, so callers get an empty error string beside a valid
            // URL. Each failure path returns an empty URL with a message.
            string responseErrors = "";

            var squarePaymentFlowSettings = squareCheckoutUrlRequest.SquarePaymentFlowSettings;

            // An order's own store settings replace the ones passed in, so flags such as
            // ValidateAddress and UseSandbox, and the client credentials, follow the order's
            // store.
            if (squareCheckoutUrlRequest.InitialOrder is not null)
            {
                //Альтернативный стор - взять sqSettings
                squarePaymentFlowSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(squareCheckoutUrlRequest.InitialOrder.StoreId);
            }

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();

            try
            {
                Square.Models.Address effShippingAddress=null;
                string effBuyerEmail=null;

                // A shipping address is only resolved when validation is on. Otherwise it stays
                // null and is passed as null to the request helpers.
                if (squarePaymentFlowSettings.ValidateAddress) {
					
					if (squareCheckoutUrlRequest.InitialOrder is not null) {
						var shipping = await GetAddressByIdAsync(squareCheckoutUrlRequest.InitialOrder.ShippingAddressId);
						effShippingAddress = await GetAddressAsync(shipping);
					} else {
                    effShippingAddress=await GetAddressAsync(await GetAddressByIdAsync(currentCustomer.ShippingAddressId));
					}
				}
					
				// The buyer email comes from the billing address whatever the validation setting
				// is. A missing billing address leaves the email null.
				if (squareCheckoutUrlRequest.InitialOrder is not null) {
					var billing = await GetAddressByIdAsync(squareCheckoutUrlRequest.InitialOrder.BillingAddressId);
					effBuyerEmail=billing?.Email;
				} else {
					var billing = await GetAddressByIdAsync(currentCustomer.BillingAddressId);
					effBuyerEmail=billing?.Email;
				}
				
                CreatePaymentLinkRequest createPaymentLinkRequest;
                if (squareCheckoutUrlRequest.InitialOrder is not null)
                {
                    createPaymentLinkRequest = await CreateRequestAsync(squareCheckoutUrlRequest.InitialOrder, effBuyerEmail, effShippingAddress, squarePaymentFlowSettings);
                }
                else
                {
                    createPaymentLinkRequest = await GetPaymentRequestAsync(squareCheckoutUrlRequest.Cart, squarePaymentFlowSettings, squareCheckoutUrlRequest.StoreId, effShippingAddress, effBuyerEmail);
                }

                var squareClient = CreateSquareClient(squarePaymentFlowSettings);
                CreatePaymentLinkResponse createPaymentLinkResponse = await squareClient.CheckoutApi.CreatePaymentLinkAsync(createPaymentLinkRequest);

                // Every Square error object is joined with spaces into one message, which is
                // logged and returned with an empty URL.
                if (createPaymentLinkResponse.Errors is not null && createPaymentLinkResponse.Errors.Any())
                {
                    responseErrors = string.Join(" ", createPaymentLinkResponse.Errors);
                    await _logger.ErrorAsync($"{PLUGIN_NAME} Invalid response from checkout URL creation: {responseErrors}.");
                    return ("", responseErrors);
                }

                // A response with no errors but no link, or with a blank URL, still counts as a
                // failure.
                if (createPaymentLinkResponse.PaymentLink is null || string.IsNullOrWhiteSpace(createPaymentLinkResponse.PaymentLink.Url))
                {
                    responseErrors = "Square created an empty response or checkout URL.";
                    await _logger.ErrorAsync($"{PLUGIN_NAME} Invalid response from checkout URL creation: {responseErrors}.");
                    return ("", responseErrors);
                }

                if (_showDebugInfo)
                {
                    await LogMessageAsync($"Square responce: {JsonConvert.SerializeObject(createPaymentLinkResponse.PaymentLink)}");
                }

                var checkoutUrl = createPaymentLinkResponse.PaymentLink.Url;

                if (_showDebugInfo)
                {
                    await LogMessageAsync($"CheckoutUrl: {checkoutUrl}");
                }

                // The merchant lookup runs only after the link exists. With zero or several
                // merchants, or a null response, the URL from the response is kept as it is.
                var merchantsResponse = await squareClient.MerchantsApi.ListMerchantsAsync();
                
                if (_showDebugInfo)
                {
                    await LogMessageAsync($"merchantsResponse: {JsonConvert.SerializeObject(merchantsResponse?.Merchant)}");
                }

                if (merchantsResponse?.Merchant?.Count() == 1)
                {
                    // With one merchant of Id M1 and a link of Id L1, the rebuilt URL ends in
                    // merchants/M1/checkouts/L1. The host depends on UseSandbox.
                    var merchant = merchantsResponse.Merchant.FirstOrDefault();

                    if (squarePaymentFlowSettings.UseSandbox)
                    {
                        checkoutUrl = $"https://connect.squareupsandbox.com/v2/merchants/{merchant.Id}/checkouts/{createPaymentLinkResponse.PaymentLink.Id}";
                    }
                    else
                    {
                        checkoutUrl = $"https://connect.squareup.com/v2/merchants/{merchant.Id}/checkouts/{createPaymentLinkResponse.PaymentLink.Id}";
                    }
                }

                if (_showDebugInfo)
                {
                    await LogMessageAsync($"Right CheckoutUrl: {checkoutUrl}");
                }

                return (checkoutUrl, responseErrors);
            }
            catch (Exception ex)
            {
                // Exceptions raised inside the try, from the address lookup through the merchant
                // call, turn into an empty URL plus the message LogExceptionAsync returns. The
                // settings load and customer lookup above the try are outside this handler.
                return ("", await LogExceptionAsync(ex));
            }
        }
    }
}
