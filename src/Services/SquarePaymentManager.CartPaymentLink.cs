/*
 * Builds a Square payment link request for the current shopping cart. It picks a currency,
 * computes the nopCommerce cart total and then either breaks that total down into Square line
 * items and order-level discounts or sends it as a single line item. During the breakdown a
 * running decimal total is kept next to the lists, and any gap between it and the order total is
 * closed with one adjusting discount or line item. Debug text gathers in a StringBuilder and is
 * logged only when `_showDebugInfo` is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Square.Models;
using ISettingService = Nop.Services.Configuration.ISettingService;
using Order = Square.Models.Order;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Services;

/// <summary>
/// Represents manager for payments with the Square service
/// </summary>
public partial class SquarePaymentManager
{
    #region Methods

    /// <summary>
    /// Gets a payment request for order placing
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <param name="squarePaymentSettings">Plugin settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="buyerAddress">Customer's address</param>
    /// <param name="buyerEmail">Customer's email</param>
    /// <returns>Payment request</returns>
    public async Task<CreatePaymentLinkRequest> GetPaymentRequestAsync(IList<ShoppingCartItem> cart, SquarePaymentFlowSettings squarePaymentSettings, int storeId, Address buyerAddress, string buyerEmail)
    {
        //get currency
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // With multi-currency on, the customer's working currency replaces the primary store
        // currency, and every amount below is converted from primary to this currency.
        if (squarePaymentSettings.SupportMultiCurrency)
            currency = await _workContext.GetWorkingCurrencyAsync();
        var currencyCode = currency.CurrencyCode;

        //get customer instance
        var customer = await _workContext.GetCurrentCustomerAsync();

        // The builder is always created, but lines are appended and logged only while
        // `_showDebugInfo` is true.
        var debugLog = new StringBuilder();
        if (_showDebugInfo)
            debugLog.AppendLine(PluginNopResourceDisplayName.GetField(PluginLog.DebugLog));

        //get order total
        var (orderTotal, orderDiscount, _, appliedGiftCards, _, redeemedRewardPoints) = await EngineContext.Current.Resolve<IOrderTotalCalculationService>().GetShoppingCartTotalAsync(cart);
        // A null total means the cart total could not be calculated, so the method throws before
        // anything is built.
        if (!orderTotal.HasValue)
            throw new NopException(PluginNopResourceDisplayName.GetField(PluginLog.OrderTotalError));
        var orderTotalValue = orderTotal.Value;
        // Without multi-currency, `currency` is still the primary store currency, so no conversion
        // is needed.
        if (squarePaymentSettings.SupportMultiCurrency)
            orderTotalValue = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotalValue, currency);
        if (_shoppingCartSettings.RoundPricesDuringCalculation)
            orderTotalValue = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(orderTotalValue, currency);
        // Rounding to two decimals makes this value comparable with the two-decimal sums in
        // `calculatedTotal`, for example 19.999 becomes 20.00.
        orderTotalValue = Math.Round(orderTotalValue, 2);

        //init calculated breakdowns
        var calculatedTotal = 0M;
        // The amount is scaled by the currency's smallest-unit factor and cast to int, which drops
        // any fraction left over; if the factor is 100, 12.34 becomes 1234. The value is only used
        // in the debug log.
        var calcTotal = new Money((int)(GetSmallestUnitFactor(currencyCode) * orderTotalValue), currencyCode);

        if (_showDebugInfo)
            debugLog.AppendLine(string.Format(PluginNopResourceDisplayName.GetField(PluginLog.OrderTotal), calcTotal));

        //init result lists
        List<OrderLineItem> lineItems = new List<OrderLineItem>();
        List<OrderLineItemDiscount> discounts = new List<OrderLineItemDiscount>();

        //if required use order line items instead of order total
        if (!squarePaymentSettings.IgnoreOrderItems)
        {
            // The breakdown below mirrors nopCommerce's totals piece by piece so that the Square
            // order sums to `orderTotalValue`.
            if (_showDebugInfo)
                debugLog.AppendLine(PluginNopResourceDisplayName.GetField(PluginLog.BreakdownItems));

            foreach (var cartItem in cart)
            {
                // The unit price is fetched without discounts, because the item's discount is sent
                // separately as `totalDiscountMoney`.
                var (cartItemUnitPrice, _, _) = await EngineContext.Current.Resolve<IShoppingCartService>().GetUnitPriceAsync(cartItem, false);
                var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
                // Tax is applied to the unit price so that the line items add up to a
                // tax-inclusive total.
                var (unitPrice, _) = await _taxService.GetProductPriceAsync(product, cartItemUnitPrice, true, customer);

                var itemUnitPrice = Math.Round(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(unitPrice, currency), 2);
                var itemPriceMoney = new Money((int)(GetSmallestUnitFactor(currencyCode) * itemUnitPrice), currencyCode);
                var itemLineItemDiscounts = new List<OrderLineItemAppliedDiscount>();
                // The second element of the subtotal tuple is the item's discount amount, which is
                // then taxed and converted in the same way as the price.
                var (_, itemDiscount, _, _) = await EngineContext.Current.Resolve<IShoppingCartService>().GetSubTotalAsync(cartItem, true);
                (unitPrice, _) = await _taxService.GetProductPriceAsync(product, itemDiscount, true, customer);
                var discount = Math.Round(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(unitPrice, currency), 2);
                Money itemDiscountMoney = null;
                // A zero discount leaves `totalDiscountMoney` null, so Square receives no discount
                // for that line.
                if (discount != decimal.Zero)
                    itemDiscountMoney = new Money((int)(GetSmallestUnitFactor(currencyCode) * discount), currencyCode);

                if (_showDebugInfo)
                    debugLog.AppendLine(string.Format(PluginNopResourceDisplayName.GetField(PluginLog.ItemBreakdown), product.Name, cartItem.Quantity, itemPriceMoney, discount));

                // `appliedDiscounts` is passed empty, and the item's discount travels only in
                // `totalDiscountMoney`.
                lineItems.Add(new OrderLineItem(
                    quantity: cartItem.Quantity.ToString(),
                    name: product.Name,
                    basePriceMoney: itemPriceMoney,
                    appliedDiscounts: itemLineItemDiscounts,
                    totalDiscountMoney: itemDiscountMoney));

                // Example: a quantity of 3 at 9.99 with a 2.00 discount adds 29.97 - 2.00 = 27.97.
                calculatedTotal += Math.Round(cartItem.Quantity * itemUnitPrice, 2) - discount;
            }

            //calculate for checkoutAttributesXml
            var checkoutAttributesXml = await EngineContext.Current.Resolve<IGenericAttributeService>()
                .GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
            // Checkout attributes are read from the customer's generic attribute for this store. A
            // null parse result adds nothing.
            var attributeValues = _checkoutAttributeParser.ParseCheckoutAttributeValues(checkoutAttributesXml);
            if (attributeValues != null)
            {
                await foreach (var (attribute, values) in attributeValues)
                {
                    await foreach (var attributeValue in values)
                    {
                        var (attributePriceBase, _) = await _taxService.GetCheckoutAttributePriceAsync(attribute, attributeValue, true, customer);
                        // Each selected value is taxed, converted and labelled "Value
                        // (Attribute)", and whatever amount the helper returns is added to the
                        // running total.
                        calculatedTotal += AddLineItemIfTotalIsGreaterThanZero(lineItems, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(attributePriceBase, currency), $"{attributeValue.Name} ({attribute.Name})", currencyCode, debugLog);
                    }
                }
            }

            //calculate for shipping
            var (shippingTotal, _, _) = await EngineContext.Current.Resolve<IOrderTotalCalculationService>().GetShoppingCartShippingTotalAsync(cart, true);
            // A shipping total that cannot be calculated aborts the request with an exception.
            if (shippingTotal == null || !shippingTotal.HasValue)
                throw new NopException(PluginNopResourceDisplayName.GetField(PluginLog.ShippingTotalError));
            calculatedTotal += AddLineItemIfTotalIsGreaterThanZero(lineItems, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shippingTotal.Value, currency), PluginNopResourceDisplayName.GetField(PluginLog.BreakdownShipping), currencyCode, debugLog);

            //calculate for additional fees
            var orderProcessingPaymentFeeBase = await EngineContext.Current.Resolve<IPaymentService>().GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);
            (var paymentMethodAdditionalFeeWithTaxBase, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(orderProcessingPaymentFeeBase, true, customer);
            // The payment method's handling fee for this plugin's system name is taxed and
            // converted before it is added.
            calculatedTotal += AddLineItemIfTotalIsGreaterThanZero(lineItems, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(paymentMethodAdditionalFeeWithTaxBase, currency), PluginNopResourceDisplayName.GetField(PluginLog.BreakdownPaymentFee), currencyCode, debugLog);
            // The order discount, the redeemed reward points and each gift card amount are taken
            // off the running total by whatever amount the discount helper returns.
            calculatedTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(discounts, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderDiscount, currency), PluginNopResourceDisplayName.GetField(PluginLog.BreakdownOrderDiscount), currencyCode, debugLog);
            calculatedTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(discounts, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(redeemedRewardPoints, currency), PluginNopResourceDisplayName.GetField(PluginLog.BreakdownRewardPoint), currencyCode, debugLog);
            if (appliedGiftCards != null && appliedGiftCards.Any())
            {
                foreach (var item in appliedGiftCards)
                {
                    calculatedTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(discounts, await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(item.AmountCanBeUsed, currency), PluginNopResourceDisplayName.GetField(PluginLog.BreakdownGiftCard), currencyCode, debugLog);
                }
            }

            //fix possible mismatch
            if (calculatedTotal != orderTotalValue)
            {
                // Per-line rounding and the int truncation of money can leave the breakdown a few
                // cents away from the order total.
                if (_showDebugInfo)
                    debugLog.AppendLine(string.Format(PluginNopResourceDisplayName.GetField(PluginLog.BreakdownMismatch), calculatedTotal, orderTotalValue));
                // An excess is sent as an extra discount and a shortfall as an extra line item;
                // for example, 50.03 against 50.00 adds a 0.03 discount.
                if (calculatedTotal > orderTotalValue)
                    calculatedTotal -= AddAppliedDiscountIfTotalIsGreaterThanZero(discounts, calculatedTotal - orderTotalValue, PluginNopResourceDisplayName.GetField(PluginLog.BreakdownMismatchRemove), currencyCode, debugLog);
                else
                    calculatedTotal += AddLineItemIfTotalIsGreaterThanZero(lineItems, orderTotalValue - calculatedTotal, PluginNopResourceDisplayName.GetField(PluginLog.BreakdownMismatchAdjust), currencyCode, debugLog);
            }
        }
        else
        {
            //otherwise use order total
            calculatedTotal += AddLineItemIfTotalIsGreaterThanZero(lineItems, orderTotalValue, PluginNopResourceDisplayName.GetField(PluginLog.BreakdownOrderTotal), currencyCode, debugLog);
        }

        // The final review lists only the line items, not the order-level discounts.
        if (_showDebugInfo)
        {
            debugLog.AppendLine(PluginNopResourceDisplayName.GetField(PluginLog.FinalReview));
            foreach (var item in lineItems)
            {
                debugLog.AppendLine(string.Format(PluginNopResourceDisplayName.GetField(PluginLog.ItemBreakdown), item.Name, item.Quantity, item.BasePriceMoney, item.TotalDiscountMoney));
            }

            await LogMessageAsync(debugLog.ToString());
        }

        // A fresh GUID becomes the Square order's reference id.
        var refId = Guid.NewGuid().ToString();
        var keyVal = GenerateIdempotencyKey();
        if (_showDebugInfo)
            await LogMessageAsync(PluginNopResourceDisplayName.GetField(PluginLog.BreakdownKeys) + buyerEmail + PluginNopResourceDisplayName.GetField(PluginLog.BreakdownIKeys) + keyVal);

        // The idempotency key is another new GUID, so each call produces a distinct request. The
        // order belongs to the configured location, the buyer's email and address are prefilled,
        // checkout redirects to the callback URL, and Square asks for a shipping address only when
        // `ValidateAddress` is set.
        return new CreatePaymentLinkRequest.Builder()
            .IdempotencyKey(Guid.NewGuid().ToString())
            .Order(new Order.Builder(squarePaymentSettings.LocationId)
                .ReferenceId(refId)
                .LineItems(lineItems)
                .Discounts(discounts)
                .Build()
            )
            .PrePopulatedData(new PrePopulatedData(buyerEmail, null, buyerAddress))
            .CheckoutOptions(new CheckoutOptions(redirectUrl: GetCallbackUrl(), askForShippingAddress: squarePaymentSettings.ValidateAddress))
            .Build();
    }
    #endregion
}
