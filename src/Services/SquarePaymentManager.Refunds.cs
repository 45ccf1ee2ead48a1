/*
 * Refunds a nopCommerce order through Square and reports the outcome as a PaymentResponse<bool>.
 * The requested amount is converted from the primary store currency into the order currency,
 * optionally rounded, and turned into smallest-unit Money. The Square payment is then fetched, and
 * its status picks the action: a COMPLETED payment is refunded and the refund is polled while it
 * stays PENDING, while an APPROVED payment is cancelled instead. The final status decides between
 * an error and success, and any exception becomes an error response; debug text builds up in one
 * StringBuilder that is logged when debug info is on.
 */
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Square.Models;
using System;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Services;

/// <summary>
/// Represents the plugin manager for Square
/// </summary>
public partial class SquarePaymentManager
{
    #region Utilities

    /// <summary>
    /// Process a payment refund
    /// </summary>
    /// <param name="refundPaymentRequest">Payment info required for an refund</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<PaymentResponse<bool>> RefundPaymentAsync(Nop.Services.Payments.RefundPaymentRequest refundPaymentRequest)
    {
        //get the payment settings for this store
        var paymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(refundPaymentRequest.Order.StoreId);

        // Cart settings are loaded for the order's store only to decide below whether the
        // converted amount gets rounded.
        var shoppingCartSettings = await _settingService.LoadSettingAsync<ShoppingCartSettings>(refundPaymentRequest.Order.StoreId);
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        //try to get an order currency
        var orderCurrency = primaryCurrency;
        // The amount starts in the primary store currency; it is converted even without
        // multi-currency, in which case source and target are both the primary currency.
        var amountToRefund = refundPaymentRequest.AmountToRefund;
        if (paymentSettings.SupportMultiCurrency)
        {
            orderCurrency = await _currencyService.GetCurrencyByCodeAsync(refundPaymentRequest.Order.CustomerCurrencyCode);
        }
        amountToRefund = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amountToRefund, orderCurrency);


        // Rounding uses the order currency, so it is applied after conversion rather than before.
        if (shoppingCartSettings.RoundPricesDuringCalculation)
            amountToRefund = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(amountToRefund, orderCurrency);

        var debugLog = new StringBuilder();
        if (_showDebugInfo)
        {
            debugLog.AppendLine($"Trying to refund {refundPaymentRequest.Order.CaptureTransactionId}, For Order ->{refundPaymentRequest.Order}, Amount -> {refundPaymentRequest.AmountToRefund}");
            debugLog.AppendLine($"Refund Amount in Order currency ->{amountToRefund}, Order Currency -> {orderCurrency}");
            // The builder is never cleared, so every later log call writes this opening text again
            // along with whatever was appended since.
            await LogMessageAsync(debugLog.ToString());
        }

        // The client is built from the store-specific settings loaded above, not from any global
        // configuration.
        var client = CreateSquareClient(paymentSettings);

        // Square takes integer amounts in the currency's smallest unit, and the cast truncates
        // toward zero; with a factor of 100, 12.345 becomes 1234.5 and then 1234.
        var money = new Money((int)(amountToRefund * GetSmallestUnitFactor(orderCurrency.CurrencyCode)), orderCurrency.CurrencyCode);

        // A fresh idempotency key is made per call, so it guards only this one request object and
        // not a second invocation for the same order.
        var refundRequest = new Square.Models.RefundPaymentRequest(idempotencyKey: Guid.NewGuid().ToString(), amountMoney: money, paymentId: refundPaymentRequest.Order.CaptureTransactionId);
        // make the request

        var status = "RETRY";

        // Everything that talks to Square sits inside the try, so the NopExceptions thrown below
        // also end up in the catch and come back as error responses rather than propagating.
        try
        {
            var getPayment = await client.PaymentsApi.GetPaymentAsync(refundPaymentRequest.Order.CaptureTransactionId);
            if (getPayment == null)
            {
                if (_showDebugInfo)
                {
                    debugLog.AppendLine($"ERROR: Could not retrieve Square Payment.");
                    await LogMessageAsync(debugLog.ToString());
                }
                throw new NopException($"Square Order Refund Failed.");
            }

            if (_showDebugInfo)
            {
                debugLog.AppendLine($"Square Get Payment Result -> {getPayment}");
            }

            // Errors carried in the response go to HandleErrors before the payment status is read.
            HandleErrors(getPayment.Errors);

            // Upper-casing makes the status checks case-insensitive; a null status stays null and
            // falls to the default branch.
            status = getPayment.Payment.Status?.ToUpper();
            switch (status)
            {
                case "COMPLETED":
                    if (_showDebugInfo)
                    {
                        debugLog.AppendLine($"Processing Payment Approved Refund - Step 1.");
                        debugLog.AppendLine($"About to make a Approved Payment refund Request. {refundRequest.ToString()}");
                    }

                    // This path runs only for COMPLETED payments and sends the converted amount,
                    // so it can refund part of the payment.
                    var refundPaymentResponse = await client.RefundsApi.RefundPaymentAsync(refundRequest);

                    if (refundPaymentResponse == null)
                    {
                        if (_showDebugInfo)
                        {
                            debugLog.AppendLine($"ERROR: Square Refund turned up empty");
                            await LogMessageAsync(debugLog.ToString());
                        }
                        throw new NopException($"Square Order Refund Failed.");
                    }

                    if (_showDebugInfo)
                    {
                        debugLog.AppendLine($"Square Refund Result, By Approved Payment -> {refundPaymentResponse.ToString()}");
                    }

                    var retreivedStatus = refundPaymentResponse.Refund.Status?.ToUpper();
                    status = retreivedStatus;

                    // Additional attempts to get a status update.
                    for (int attempt = 0; !string.IsNullOrWhiteSpace(status) && (status == "PENDING") && (attempt <= 10); attempt++)
                    {
                        // Attempt 0 queries immediately; attempts 1 to 10 each wait 500 ms first,
                        // so a refund that stays PENDING is checked 11 times over about 5 seconds
                        // before the loop gives up.
                        if (attempt > 0)
                            await Task.Delay(500);

                        var retreiveRefund = await client.RefundsApi.GetPaymentRefundAsync(refundPaymentResponse.Refund.Id);

                        if (retreiveRefund == null)
                        {
                            if (_showDebugInfo)
                            {
                                debugLog.AppendLine($"ERROR: Square Refund turned up empty");
                                await LogMessageAsync(debugLog.ToString());
                            }
                            throw new NopException($"Square Order Refund Failed.");
                        }

                        if (_showDebugInfo)
                        {
                            debugLog.AppendLine($"Processing Payment Approved Refund - Step 3 - Attempt {attempt}. Square retrieve refund Result, By Approved Payment -> {retreiveRefund.ToString()}");
                        }

                        retreivedStatus = retreiveRefund.Refund.Status?.ToUpper();
                        status = retreivedStatus;

                        // Reaching COMPLETED or APPROVED stops polling early; any other
                        // non-PENDING status also ends the loop through its condition.
                        if ((retreivedStatus == "COMPLETED") || (retreivedStatus == "APPROVED"))
                            break;
                    }
                    break;
                // An APPROVED payment is cancelled rather than refunded, and only the payment id
                // is passed to CancelPaymentAsync.
                case "APPROVED":
                    if (_showDebugInfo)
                    {
                        debugLog.AppendLine($"Processing Payment Void Refund - Step 1.");
                    }

                    var cancelVoidResponse = await client.PaymentsApi.CancelPaymentAsync(refundPaymentRequest.Order.CaptureTransactionId);

                    if (cancelVoidResponse == null)
                    {
                        if (_showDebugInfo)
                        {
                            debugLog.AppendLine($"ERROR: Square Refund turned up empty");
                            await LogMessageAsync(debugLog.ToString());
                        }
                        throw new NopException($"Square Order Refund Failed.");
                    }

                    if (_showDebugInfo)
                    {
                        debugLog.AppendLine($"Square Refund Result, By Void Payment -> {cancelVoidResponse.ToString()}");
                    }
                    retreivedStatus = cancelVoidResponse.Payment.Status?.ToUpper();
                    status = retreivedStatus;
                    break;
                // Any other status, including null, throws and is turned into an error response by
                // the catch.
                default:
                    throw new NopException($"Square Order Refund Failed. Payment Status -> {status}");
            }
            // A status still PENDING after polling counts as failure along with empty, TERMINATED,
            // REJECTED and FAILED; any other value, for example COMPLETED, APPROVED or a cancelled
            // status, counts as success.
            if ((string.IsNullOrWhiteSpace(status)) || (status == "PENDING") || (status == "TERMINATED") || (status == "REJECTED") || (status == "FAILED"))
            {
                if (_showDebugInfo)
                {
                    debugLog.AppendLine($"ERROR: Square Refund Status -> {status}");
                    await LogMessageAsync(debugLog.ToString());
                }
                return new PaymentResponse<bool>
                {
                    Error = $"Square Processor Error - {status}",
                };
            }

            if (_showDebugInfo)
            {
                await LogMessageAsync(debugLog.ToString());
            }
            return new PaymentResponse<bool>
            {
                ResponseValue = true
            };
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
            {
                debugLog.AppendLine($"ERROR: Error Message -> {ex.Message}");
                await LogMessageAsync(debugLog.ToString());
            }
            return new PaymentResponse<bool> { Error = await GetErrorMessage(ex) };
        }
    }

    #endregion
}
