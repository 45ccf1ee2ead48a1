/*
 * Carries the plugin's settings between the admin configuration form and the store settings, as a
 * record derived from BaseNopModel that implements ISettingsModel. Most settings come in pairs:
 * the value and a matching _OverrideForStore flag that, under the nopCommerce multi-store
 * convention, marks whether the value is stored for the store in ActiveStoreScopeConfiguration
 * rather than inherited. The select-list properties hold dropdown options alongside the ids they
 * choose between. Display names come from the locale resource keys in the NopResourceDisplayName
 * attributes.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Models
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        /// <summary>
        /// Only Locations is given an empty list here, so a view can enumerate it before any
        /// options are added; TransactModeValues and CreateOrderModeValues stay null until
        /// assigned.
        /// </summary>
        public ConfigurationModel()
        {
            Locations = new List<SelectListItem>();
        }

        /// <summary>
        /// Gets or sets the active store scope configuration
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.PersonalAccessToken")]
        public string PersonalAccessToken { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag belongs to the property above it and follows the naming that
        /// ISettingsModel-based settings forms pair with that property.
        /// </summary>
        public bool PersonalAccessToken_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.ApplicationID")]
        public string ApplicationID { get; set; }
        public bool ApplicationID_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.LocationId")]
        public string LocationId { get; set; }
        public bool LocationId_OverrideForStore { get; set; }

        /// <summary>
        /// Holds the dropdown options for LocationId; it has no display attribute or override flag
        /// of its own.
        /// </summary>
        public IList<SelectListItem> Locations { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.ValidateAddress")]
        public bool ValidateAddress { get; set; }
        public bool ValidateAddress_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.IgnoreOrderItems")]
        public bool IgnoreOrderItems { get; set; }
        public bool IgnoreOrderItems_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.WebhookUrl")]
        public string WebhookUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.WebhookSignatureKey")]
        public string WebhookSignatureKey { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SquareVersion")]
        public string SquareVersion { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquarePaymentFlow.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// Has no display attribute, unlike the settings above it.
        /// </summary>
        public bool IsRegisted { get; set; }
    }
}
