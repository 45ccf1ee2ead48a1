using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    public class SquarePaymentFlowSettings: ISettings
    {
        //Personal Access Token
        public string PersonalAccessToken { get; set; }
        public string ApplicationID { get; set; }
        public string LocationId { get; set; }
        public bool UseSandbox { get; set; }
        public TransactMode TransactMode { get; set; }

        public bool IgnoreOrderItems { get; set; }
        public CreateOrderMode CreateOrderMode { get; set; }
        public bool SkipPaymentInfo { get; set; }

        /// <summary>
        /// Gets or sets a value of used fee
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Gets or sets an additional fee
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Validate Billing & shipping addresses
        /// </summary>
        public bool ValidateAddress { get; set; }

        /// <summary>
        /// Gets or sets a value of Support MultiCurrency
        /// </summary>
        public bool SupportMultiCurrency { get; set; }

        /// <summary>
        /// Show Debug Info
        /// </summary>
        public bool showDebugInfo { get; set; }
        /// <summary>
        /// Serial nubmer
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the signature key of the Square webhook subscription
        /// </summary>
        public string WebhookSignatureKey { get; set; }
        
    }
}
