/*
 * Carries everything the admin configuration page shows and posts back for linking a nopCommerce
 * store to the accounting service: setting values, per-store override checkboxes, the option lists
 * behind each dropdown, and read-only connection, division and licence status. Most settings come
 * as a group: the value, a bool with the same name plus _OverrideForStore, and often an Available
 * list whose SelectListItem values the chosen setting must match. ActiveStoreScopeConfiguration
 * tells which scope the page is editing, and the override flags only carry meaning when that scope
 * is a single store. Status fields ride along without override flags. The constructor makes every
 * collection start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ExactOnline.Models
{
    /// <summary>
    /// Declared as a record, so two instances compare equal by property values, and a
    /// with-expression copy shares the same list instances as the original instead of getting its
    /// own.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// Model binding creates the instance through this parameterless constructor, so any
        /// collection the request does not carry stays an empty list rather than null. Code that
        /// fills dropdowns can call Add at once, and a form that posts no excluded payment methods
        /// yields an empty selection, not a null one.
        /// </summary>
        public ConfigurationModel()
        {
            SetupWarnings = new List<string>();
            AvailableRegions = new List<SelectListItem>();
            AvailableDivisions = new List<SelectListItem>();
            AvailableDocumentTypes = new List<SelectListItem>();
            AvailableExportTriggers = new List<SelectListItem>();
            AvailablePaymentMethods = new List<SelectListItem>();
            SelectedExcludedPaymentMethods = new List<string>();
            AvailableLayouts = new List<SelectListItem>();
            AvailableInvoiceDateSources = new List<SelectListItem>();
            AvailableShippingDateSources = new List<SelectListItem>();
            AvailableSalesTypes = new List<SelectListItem>();
            AvailableDocumentLanguages = new List<SelectListItem>();
            AvailableJournals = new List<SelectListItem>();
            AvailablePaymentConditions = new List<SelectListItem>();
            AvailableExactDocumentTypes = new List<SelectListItem>();
            AvailableContactModes = new List<SelectListItem>();
            AvailableAccounts = new List<SelectListItem>();
            AvailableItemSyncModes = new List<SelectListItem>();
            AvailableProductKeys = new List<SelectListItem>();
            AvailableItems = new List<SelectListItem>();
            AvailableOptionalItems = new List<SelectListItem>();
            AvailableGLAccounts = new List<SelectListItem>();
            AvailableOptionalGLAccounts = new List<SelectListItem>();
            AvailableVatCodes = new List<SelectListItem>();
            AvailableLogModes = new List<SelectListItem>();
        }

        /// <summary>
        /// By nopCommerce's convention zero means the all-stores scope; any other value is the id
        /// of the store being edited, and only then does each _OverrideForStore flag decide whether
        /// that store keeps its own value for the paired setting.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Every _OverrideForStore flag pairs with the setting just above it by name. It is bound
        /// from the checkbox beside that field and has no effect on the all-stores scope.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.Region")]
        public int RegionId { get; set; }
        public bool RegionId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableRegions { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        /// <summary>
        /// NoTrim keeps leading and trailing spaces that nopCommerce's binder would otherwise trim
        /// from strings, so the secret is kept exactly as typed. The Password data type makes the
        /// default editor render a masked input.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ClientSecret")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }
        /// <summary>
        /// A separate flag, not derived from ClientSecret. Nothing in this model keeps the two in
        /// step, so whoever builds the model must set it.
        /// </summary>
        public bool HasClientSecret { get; set; }

        /// <summary>
        /// Has no override flag, so this field is not part of the per-store override pattern on
        /// this page.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.RedirectUri")]
        public string RedirectUri { get; set; }

        /// <summary>
        /// The connection fields below have no display names or override flags and carry status
        /// only. ConnectedOn is nullable, so null means no connection time was supplied.
        /// </summary>
        public bool IsConnected { get; set; }
        public string ConnectedUserName { get; set; }
        public string ConnectedUserEmail { get; set; }
        public string PackageCode { get; set; }
        public DateTime? ConnectedOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.Division")]
        public int Division { get; set; }
        public bool Division_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDivisions { get; set; }
        public string DivisionName { get; set; }
        public string DivisionCurrency { get; set; }
        public string DivisionCountry { get; set; }
        public string DivisionVatNumber { get; set; }

        /// <summary>
        /// SetupWarnings can hold any number of messages. ListsError is a single string, so only
        /// one error text fits there.
        /// </summary>
        public IList<string> SetupWarnings { get; set; }
        public string ListsError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.DocumentType")]
        public int DocumentTypeId { get; set; }
        public bool DocumentTypeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDocumentTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ExportTrigger")]
        public int ExportTriggerId { get; set; }
        public bool ExportTriggerId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableExportTriggers { get; set; }

        /// <summary>
        /// UIHint picks the DateTime editor template. The property is not nullable, so a post
        /// without this field leaves it at DateTime.MinValue rather than null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ExportFromDateUtc")]
        [UIHint("DateTime")]
        public DateTime ExportFromDateUtc { get; set; }
        public bool ExportFromDateUtc_OverrideForStore { get; set; }

        /// <summary>
        /// The paired override flag is named ExcludedPaymentMethods_OverrideForStore and not after
        /// this property, so any code that pairs values and flags by name has to use that spelling.
        /// Each string here should match an option value in AvailablePaymentMethods.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ExcludedPaymentMethods")]
        public IList<string> SelectedExcludedPaymentMethods { get; set; }
        public bool ExcludedPaymentMethods_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePaymentMethods { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SkipZeroTotalOrders")]
        public bool SkipZeroTotalOrders { get; set; }
        public bool SkipZeroTotalOrders_OverrideForStore { get; set; }

        /// <summary>
        /// No range attribute is applied, so binding accepts zero or negative numbers. Any limit
        /// has to be enforced by the code that reads this value.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.MaxUploadAttempts")]
        public int MaxUploadAttempts { get; set; }
        public bool MaxUploadAttempts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.FinalizeInvoices")]
        public bool FinalizeInvoices { get; set; }
        public bool FinalizeInvoices_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ExactSendsEmail")]
        public bool ExactSendsEmail { get; set; }
        public bool ExactSendsEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.InvoiceLayoutId")]
        public string InvoiceLayoutId { get; set; }
        public bool InvoiceLayoutId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLayouts { get; set; }
        public bool LayoutsAvailable { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.InvoiceDateSource")]
        public int InvoiceDateSourceId { get; set; }
        public bool InvoiceDateSourceId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableInvoiceDateSources { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ShippingDateSource")]
        public int ShippingDateSourceId { get; set; }
        public bool ShippingDateSourceId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableShippingDateSources { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SalesType")]
        public int SalesTypeId { get; set; }
        public bool SalesTypeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableSalesTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.DocumentLanguage")]
        public int DocumentLanguageId { get; set; }
        public bool DocumentLanguageId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDocumentLanguages { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.InvoiceDescription")]
        public string InvoiceDescription { get; set; }
        public bool InvoiceDescription_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.InvoiceRemarks")]
        public string InvoiceRemarks { get; set; }
        public bool InvoiceRemarks_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SalesJournalCode")]
        public string SalesJournalCode { get; set; }
        public bool SalesJournalCode_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableJournals { get; set; }

        /// <summary>
        /// Both the paid and unpaid payment conditions draw on the one AvailablePaymentConditions
        /// list declared after them.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.PaidPaymentCondition")]
        public string PaidPaymentCondition { get; set; }
        public bool PaidPaymentCondition_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.UnpaidPaymentCondition")]
        public string UnpaidPaymentCondition { get; set; }
        public bool UnpaidPaymentCondition_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePaymentConditions { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.UnitCode")]
        public string UnitCode { get; set; }
        public bool UnitCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.AttachPdfToEntry")]
        public bool AttachPdfToEntry { get; set; }
        public bool AttachPdfToEntry_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SalesInvoiceDocumentType")]
        public int SalesInvoiceDocumentType { get; set; }
        public bool SalesInvoiceDocumentType_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableExactDocumentTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ContactMode")]
        public int ContactModeId { get; set; }
        public bool ContactModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableContactModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SingleAccountId")]
        public string SingleAccountId { get; set; }
        public bool SingleAccountId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.UseCompanyAsAccountName")]
        public bool UseCompanyAsAccountName { get; set; }
        public bool UseCompanyAsAccountName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.CreateContactPersons")]
        public bool CreateContactPersons { get; set; }
        public bool CreateContactPersons_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SyncDeliveryAddress")]
        public bool SyncDeliveryAddress { get; set; }
        public bool SyncDeliveryAddress_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ItemSyncMode")]
        public int ItemSyncModeId { get; set; }
        public bool ItemSyncModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableItemSyncModes { get; set; }

        /// <summary>
        /// An int chosen from AvailableProductKeys, unlike the string item ids that follow.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ProductKey")]
        public int ProductKeyId { get; set; }
        public bool ProductKeyId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableProductKeys { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.GenericProductItemId")]
        public string GenericProductItemId { get; set; }
        public bool GenericProductItemId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ShippingItemId")]
        public string ShippingItemId { get; set; }
        public bool ShippingItemId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.PaymentFeeItemId")]
        public string PaymentFeeItemId { get; set; }
        public bool PaymentFeeItemId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.DiscountItemId")]
        public string DiscountItemId { get; set; }
        public bool DiscountItemId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.GiftCardItemId")]
        public string GiftCardItemId { get; set; }
        public bool GiftCardItemId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.RoundingItemId")]
        public string RoundingItemId { get; set; }
        public bool RoundingItemId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableItems { get; set; }
        public IList<SelectListItem> AvailableOptionalItems { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SalesAccountId")]
        public string SalesAccountId { get; set; }
        public bool SalesAccountId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.ShippingAccountId")]
        public string ShippingAccountId { get; set; }
        public bool ShippingAccountId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.PaymentFeeAccountId")]
        public string PaymentFeeAccountId { get; set; }
        public bool PaymentFeeAccountId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.DiscountAccountId")]
        public string DiscountAccountId { get; set; }
        public bool DiscountAccountId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.GiftCardAccountId")]
        public string GiftCardAccountId { get; set; }
        public bool GiftCardAccountId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.RoundingAccountId")]
        public string RoundingAccountId { get; set; }
        public bool RoundingAccountId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableGLAccounts { get; set; }
        public IList<SelectListItem> AvailableOptionalGLAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VatCodeHigh")]
        public string VatCodeHigh { get; set; }
        public bool VatCodeHigh_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VatCodeLow")]
        public string VatCodeLow { get; set; }
        public bool VatCodeLow_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VatCodeZero")]
        public string VatCodeZero { get; set; }
        public bool VatCodeZero_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VatCodeIntraCommunityGoods")]
        public string VatCodeIntraCommunityGoods { get; set; }
        public bool VatCodeIntraCommunityGoods_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VatCodeIntraCommunityServices")]
        public string VatCodeIntraCommunityServices { get; set; }
        public bool VatCodeIntraCommunityServices_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VatCodeExport")]
        public string VatCodeExport { get; set; }
        public bool VatCodeExport_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VatCodeExempt")]
        public string VatCodeExempt { get; set; }
        public bool VatCodeExempt_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableVatCodes { get; set; }

        /// <summary>
        /// UseOss and SmallBusinessScheme are plain flags with their own override checkboxes.
        /// Nothing in this model ties them to the VAT code selections above.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.UseOss")]
        public bool UseOss { get; set; }
        public bool UseOss_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SmallBusinessScheme")]
        public bool SmallBusinessScheme { get; set; }
        public bool SmallBusinessScheme_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.MarkOrdersPaid")]
        public bool MarkOrdersPaid { get; set; }
        public bool MarkOrdersPaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SyncRefunds")]
        public bool SyncRefunds { get; set; }
        public bool SyncRefunds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.VoidCancelledOrders")]
        public bool VoidCancelledOrders { get; set; }
        public bool VoidCancelledOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SendInvoiceEmail")]
        public bool SendInvoiceEmail { get; set; }
        public bool SendInvoiceEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.AddInvoiceToOrderNotes")]
        public bool AddInvoiceToOrderNotes { get; set; }
        public bool AddInvoiceToOrderNotes_OverrideForStore { get; set; }
        /// <summary>
        /// Has no display name and no override flag. It is a plain int that stays 0 when not
        /// posted.
        /// </summary>
        public int MessageTemplateId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.LogMode")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLogModes { get; set; }

        /// <summary>
        /// LogRetentionDays has no override flag and no range attribute, so the same binding rules
        /// as MaxUploadAttempts apply: any int is accepted.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        /// <summary>
        /// The property name and the resource key both use lowercase showDebugInfo, and this exact
        /// casing is the name the form field binds to.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// SerialNumber and StoreUrl have no override flags, so they sit outside the per-store
        /// pattern.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Fields.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// The property shares its name with its type, which C# allows. Inside this record the name
        /// LicenseStatus can refer to either, depending on how it is used.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Held as a string, not a DateTime, so nothing here parses or checks it. It is passed
        /// through as text.
        /// </summary>
        public string TrialPeriodEnd { get; set; }
    }
}
