/*
 * Carries a checkout URL and warning messages to a payment-info view; Warnings starts empty while
 * CheckOutUrl stays null until set.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Models {
    public record PaymentInfoModel : BaseNopModel {
        public PaymentInfoModel() {
            Warnings = new List<string>();
        }

        #region Properties
        public string CheckOutUrl {
            get;
            set;
        }

        public IList<string> Warnings { get; set; }
        #endregion
    }
}
