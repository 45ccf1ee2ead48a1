/*
 * Bundles the inputs for building a checkout URL: an optional starting order, the cart items, the
 * plugin settings and the store identifier.
 */
using System.Collections.Generic;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Domain {
    public class SquareCheckoutUrlRequest {
        /// <summary>
        /// InitialOrder starts null and Cart starts as an empty list, while the settings stay null
        /// until assigned.
        /// </summary>
        public SquareCheckoutUrlRequest() {
            InitialOrder = null;
            Cart = new List<ShoppingCartItem>();
        }

        public Order InitialOrder { get; set; }
        public IList<ShoppingCartItem> Cart { get; set; }
        public SquarePaymentFlowSettings SquarePaymentFlowSettings { get; set; }
        public int StoreId { get; set; }
    }
}
