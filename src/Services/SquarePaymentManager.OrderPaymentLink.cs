/*
 * Builds the Square request that creates a hosted payment link for a nopCommerce order. It picks a
 * currency, converts and rounds the order total, and then either itemizes the order or sends one
 * "Total" line. Itemized mode adds products, checkout attributes, shipping and payment fee as line
 * items, and adds order discount, redeemed reward points and gift cards as order-level discounts.
 * A running subTotal tracks what has been sent so that a final "Rounding" entry can make it match
 * the total. Debug text is gathered in one StringBuilder and logged once, and then the request
 * builder adds the location, order reference, buyer data and redirect URL.
 */
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Square.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Core.Domain.Catalog;
using Nop.Services.Customers;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Services
{
    public partial class SquarePaymentManager
    {
        /// <summary>
        /// Create request to create a payment link
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="buyerEmail">Email of buyer</param>
        /// <param name="buyerAddress">Customer's address</param>
        /// <returns>Result of the operation</returns>
        public async Task<CreatePaymentLinkRequest> CreateRequestAsync(Nop.Core.Domain.Orders.Order order, string buyerEmail,
            Square.Models.Address buyerAddress, SquarePaymentFlowSettings squarePaymentSettings)
        {
            //get currency
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // In multi-currency mode the customer's currency, found by the order's currency code,
            // replaces the primary store currency for every later conversion and Money value.
            if (squarePaymentSettings.SupportMultiCurrency)
                currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);

            var currencyCode = currency.CurrencyCode;
            var log = new StringBuilder();
            if (_showDebugInfo)
                log.AppendLine($"ID = {order.Id}");

            //get total
            var total = order.OrderTotal;
            // The order total is converted only in multi-currency mode, while the per-item and
            // per-fee amounts below always pass through ConvertFromPrimaryStoreCurrencyAsync with
            // the chosen currency.
            if (squarePaymentSettings.SupportMultiCurrency)
                total = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(total, currency);

            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                total = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(total, currency);

            // Rounds to two decimals so that the equality check against subTotal compares like
            // with like. Math.Round uses banker's rounding by default, so 2.345 becomes 2.34.
            total = Math.Round(total, 2);

            if (_showDebugInfo)
                log.AppendLine($"Total = {total}");

            // The sum of everything sent to Square so far: line items are added and discounts are
            // subtracted, and it is then reconciled with total.
            var subTotal = decimal.Zero;

            var orderLineItems = new List<OrderLineItem>() { };
            // These discounts are attached to the Square order as a whole rather than to any one
            // line item.
            var orderLineItemDiscounts = new List<OrderLineItemDiscount>() { };

            //get subTotal
            if (!squarePaymentSettings.IgnoreOrderItems)
            {
                if (_showDebugInfo)
                    log.AppendLine($"Get Products");

                foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                {
                    //get unit price
                    var unitPrice = Math.Round(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(item.UnitPriceInclTax, currency), 2);
                    // Money takes an integer count of the smallest currency unit. If
                    // GetSmallestUnitFactor gives 100, then 12.35 becomes 1235, and the (int) cast
                    // truncates any remaining fraction toward zero.
                    var unitPriceMoney = new Money((int)(unitPrice * GetSmallestUnitFactor(currency.CurrencyCode)), currency.CurrencyCode);

                    // This list stays empty, because the per-item discount is carried by
                    // totalDiscountMoney instead.
                    var appliedDiscounts = new List<OrderLineItemAppliedDiscount>() { };
                    var discountAmount = Math.Round(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(item.DiscountAmountInclTax, currency), 2);
                    Money discountAmountMoney = null;
                    // A zero discount leaves totalDiscountMoney null, so no discount field is sent
                    // for that line.
                    if (discountAmount != decimal.Zero)
                        discountAmountMoney = new Money((int)(discountAmount * GetSmallestUnitFactor(currency.CurrencyCode)), currency.CurrencyCode);

                    // If no product is found, the line item name is null through the
                    // null-conditional access.
                    var product = await _productService.GetProductByIdAsync(item.ProductId);
                    if (_showDebugInfo)
                    {
                        log.AppendLine($"Product = {product?.Name}; " +
                                          $"Qty = {item.Quantity}; " +
                                          $"Unit Price = {unitPrice}; " +
                                          $"Inc. Tax = {item.UnitPriceInclTax}; " +
                                          $"Inc. Tax Discount = {item.DiscountAmountInclTax}");
                    }

                    // Quantity is passed as a string, as the Square OrderLineItem constructor
                    // expects.
                    orderLineItems.Add(new OrderLineItem(
                         quantity: item.Quantity.ToString(),
                         name: product?.Name,
                         basePriceMoney: unitPriceMoney,
                         appliedDiscounts: appliedDiscounts,
                         totalDiscountMoney: discountAmountMoney
                        )
                    );

                    //calculation 
                    subTotal += Math.Round(item.Quantity * unitPrice, 2) - discountAmount;
                }

                //calculation 
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                // Checkout attribute values are parsed from the order's stored XML, and each
                // selected value becomes its own priced line.
                var customAttributesCollection = _checkoutAttributeParser.ParseCheckoutAttributeValues(order.CheckoutAttributesXml);
                if (customAttributesCollection != null)
                {
                    await foreach (var (ca, values) in customAttributesCollection)
                        await foreach (var cav in values)
                        {
                            var attributeValuePrice = (await _taxService.GetCheckoutAttributePriceAsync(ca, cav, true, customer)).price;
                            // The label has the form "Value (Attribute)", and the amount is
                            // converted to the chosen currency before the helper decides whether
                            // to add it.
                            subTotal += AddLineItemIfTotalIsGreaterThanZero(orderLineItems, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(attributeValuePrice, currency), $"{cav.Name} ({ca.Name})", currencyCode, log);
                        }
                }

                //shipping cost
                subTotal += AddLineItemIfTotalIsGreaterThanZero(orderLineItems, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(order.OrderShippingInclTax, currency), "Shipping", currencyCode, log);
                //payment method additional fee
                subTotal += AddLineItemIfTotalIsGreaterThanZero(orderLineItems, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(order.PaymentMethodAdditionalFeeInclTax, currency), "Payment Charge", currencyCode, log);

                //subtract order discount
                subTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(orderLineItemDiscounts, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(order.OrderDiscount, currency), "Discount", currencyCode, log);

                //subtract redeemed reward points amount
                if (order.RedeemedRewardPointsEntryId is not null)
                {
                    // If the redeemed-points entry id no longer resolves to an entry, nothing is
                    // subtracted for reward points.
                    var usedReward = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
                    if (usedReward is not null)
                        subTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(orderLineItemDiscounts, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(usedReward.UsedAmount, currency), "Redeemed", currencyCode, log);
                }

                //subtract used gift cards
                var applieGiftCards = await _giftCardService.GetGiftCardUsageHistoryAsync(order);
                // Each recorded gift card usage on the order becomes a separate "Gift Card"
                // discount.
                foreach (var giftCard in applieGiftCards)
                    subTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(orderLineItemDiscounts, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(giftCard.UsedValue, currency), "Gift Card", currencyCode, log);

                // Per-line rounding can leave subTotal a few cents off the rounded order total.
                // For example, with total 10.00 and subTotal 10.01, a 0.01 "Rounding" discount is
                // added; with subTotal 9.99, a 0.01 "Rounding" line item is added.
                if (subTotal != total)
                {
                    if (subTotal > total)
                        subTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(orderLineItemDiscounts, subTotal - total, "Rounding", currencyCode, log);
                    else
                        subTotal += AddLineItemIfTotalIsGreaterThanZero(orderLineItems, total - subTotal, "Rounding", currencyCode, log);
                }
            }
            else
            {
                if (_showDebugInfo)
                    log.AppendLine($"Get Total Amounts");

                // With item details ignored, the whole converted total is sent as one "Total" line
                // and no discounts are sent.
                subTotal += AddLineItemIfTotalIsGreaterThanZero(orderLineItems, total, "Total", currencyCode, log);
            }

            if (_showDebugInfo)
            {
                log.AppendLine($"OrderLineItems");
                // Lists the final line items, including the Shipping, Rounding and Total entries,
                // so the logged data matches what Square receives.
                foreach (var orderLineItem in orderLineItems)
                {
                    log.AppendLine($"Name = {orderLineItem.Name}; " +
                                      $"Qty = {orderLineItem.Quantity}; " +
                                      $"BasePriceMoney = {orderLineItem.BasePriceMoney}; " +
                                      $"totalDiscountMoney = {orderLineItem.TotalDiscountMoney}");
                    if (orderLineItem.AppliedDiscounts is not null && orderLineItem.AppliedDiscounts.Any())
                        foreach (var appliedDiscounts in orderLineItem.AppliedDiscounts)
                            log.AppendLine($"AppliedDiscounts = {appliedDiscounts.Uid}; " +
                                      $"Amount = {appliedDiscounts.AppliedMoney?.Amount}");
                }

                // All debug lines collected above are written as a single log message.
                await LogMessageAsync(log.ToString());
            }

            //the success redirect URL after the payment succeeds
            var redirectUrl = GetCallbackUrl();

            if (_showDebugInfo)
                await LogMessageAsync($"Buyer email = {buyerEmail}; RedirectUrl = {redirectUrl}");


            // A new GUID idempotency key on every call means repeated calls create separate links.
            // The order GUID as ReferenceId ties the Square order back to the nopCommerce order,
            // and the shipping address is requested only when ValidateAddress is set.
            return new CreatePaymentLinkRequest.Builder()
                      .IdempotencyKey(Guid.NewGuid().ToString())
                      .Order(new Square.Models.Order.Builder(squarePaymentSettings.LocationId)
                          .ReferenceId(order.OrderGuid.ToString())
                          .LineItems(orderLineItems)
                          .Discounts(orderLineItemDiscounts)
                          .Build())
                      .PrePopulatedData(new PrePopulatedData(buyerEmail, null, buyerAddress))
                      .CheckoutOptions(new CheckoutOptions.Builder()
                          .AskForShippingAddress(squarePaymentSettings.ValidateAddress) //If `true`, the payment page will collect a shipping address from the buyer
                          .RedirectUrl(redirectUrl)
                          .Build())
                      .Build();
        }
    }
}
