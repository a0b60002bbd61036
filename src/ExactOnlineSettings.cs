/*
 * Holds the Exact Online plugin's configuration as a flat nopCommerce settings object with no
 * behaviour of its own. Because it implements ISettings, nopCommerce's settings service can load
 * and save each public property as a separate setting. The properties fall into groups: the
 * connection and division details, how and when orders are exported as documents, how customers
 * map to accounts and contacts, the item, ledger account and VAT code mappings, and logging.
 * Callers read and write these values; nothing here validates them or keeps them consistent with
 * each other.
 */
using System;
using Nop.Core;
using Nop.Core.Configuration;
using MelveVo.Plugin.Misc.ExactOnline.Domain;

namespace MelveVo.Plugin.Misc.ExactOnline
{
    /// <summary>
    /// Represents the Exact Online plugin settings.
    /// </summary>
    public class ExactOnlineSettings : ISettings
    {
        public bool Enabled { get; set; }
        public ExactRegion Region { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// Holds a credential in plain string form like every other property here, so it is
        /// persisted by the settings service in the same way.
        /// </summary>
        public string ClientSecret { get; set; }
        public int Division { get; set; }
        public string DivisionName { get; set; }
        public string DivisionCurrency { get; set; }
        public string DivisionCountry { get; set; }
        public string DivisionVatNumber { get; set; }
        public string ConnectedUserName { get; set; }
        public string ConnectedUserEmail { get; set; }
        public string PackageCode { get; set; }
        /// <summary>
        /// Nullable, so it can hold no timestamp at all, unlike ExportFromDateUtc, which is a plain
        /// DateTime and reads as DateTime.MinValue when never set.
        /// </summary>
        public DateTime? ConnectedOnUtc { get; set; }

        public DocumentType DocumentType { get; set; }
        public ExportTrigger ExportTrigger { get; set; }
        public DateTime ExportFromDateUtc { get; set; }
        /// <summary>
        /// A single string rather than a collection, so any list of payment methods has to be split
        /// by whatever code reads it.
        /// </summary>
        public string ExcludedPaymentMethods { get; set; }
        public bool SkipZeroTotalOrders { get; set; }
        /// <summary>
        /// Defaults to 0 when no setting has been saved, so readers see a zero limit rather than a
        /// missing value.
        /// </summary>
        public int MaxUploadAttempts { get; set; }
        public bool FinalizeInvoices { get; set; }
        public bool ExactSendsEmail { get; set; }
        public string InvoiceLayoutId { get; set; }
        public InvoiceDateSource InvoiceDateSource { get; set; }
        public ShippingDateSource ShippingDateSource { get; set; }
        public SalesType SalesType { get; set; }
        public DocumentLanguage DocumentLanguage { get; set; }
        public string InvoiceDescription { get; set; }
        public string InvoiceRemarks { get; set; }
        public string SalesJournalCode { get; set; }
        public string PaidPaymentCondition { get; set; }
        public string UnpaidPaymentCondition { get; set; }

        public string UnitCode { get; set; }
        public bool AttachPdfToEntry { get; set; }

        /// <summary>
        /// Stored as a raw integer, unlike the enum-typed DocumentType above.
        /// </summary>
        public int SalesInvoiceDocumentType { get; set; }

        public ContactMode ContactMode { get; set; }
        public string SingleAccountId { get; set; }
        public bool UseCompanyAsAccountName { get; set; }
        public bool CreateContactPersons { get; set; }
        public bool SyncDeliveryAddress { get; set; }

        public ItemSyncMode ItemSyncMode { get; set; }
        public ProductKey ProductKey { get; set; }
        /// <summary>
        /// These item and ledger account identifiers are stored as strings, so each may be null or
        /// empty when unconfigured.
        /// </summary>
        public string GenericProductItemId { get; set; }
        public string ShippingItemId { get; set; }
        public string PaymentFeeItemId { get; set; }
        public string DiscountItemId { get; set; }
        public string GiftCardItemId { get; set; }
        public string RoundingItemId { get; set; }
        public string SalesAccountId { get; set; }
        public string ShippingAccountId { get; set; }
        public string PaymentFeeAccountId { get; set; }
        public string DiscountAccountId { get; set; }
        public string GiftCardAccountId { get; set; }
        public string RoundingAccountId { get; set; }
        public string VatCodeHigh { get; set; }
        public string VatCodeLow { get; set; }
        public string VatCodeZero { get; set; }
        public string VatCodeIntraCommunityGoods { get; set; }
        public string VatCodeIntraCommunityServices { get; set; }
        public string VatCodeExport { get; set; }
        public string VatCodeExempt { get; set; }
        public bool UseOss { get; set; }
        public bool SmallBusinessScheme { get; set; }
        public bool MarkOrdersPaid { get; set; }
        public bool SyncRefunds { get; set; }
        public bool VoidCancelledOrders { get; set; }
        public bool SendInvoiceEmail { get; set; }
        public bool AddInvoiceToOrderNotes { get; set; }

        public IntegrationLogMode LogMode { get; set; }
        public int LogRetentionDays { get; set; }

        /// <summary>
        /// Lower-case name kept as is; renaming it would change the stored setting key.
        /// </summary>
        public bool showDebugInfo { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// Persisted separately from the compile-time constant PluginLog.ReleaseVersion, so the
        /// stored value and the constant can differ.
        /// </summary>
        public int Version { get; set; }
    }
}
