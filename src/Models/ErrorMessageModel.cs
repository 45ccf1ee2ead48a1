/*
 * Carries warning messages to a view as a record model whose constructor starts Warnings as an
 * empty list.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Models {
    public record ErrorMessageModel : BaseNopModel {
        public ErrorMessageModel() {
            Warnings = new List<string>();
        }
        #region Properties
        public IList<string> Warnings { get; set; }
        #endregion
    }
}
