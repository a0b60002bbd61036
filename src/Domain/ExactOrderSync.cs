/*
 * Records how one order of a store stands in Exact Online: the sync, payment and document status
 * ids, the invoice and account it maps to, retry bookkeeping and the time of each stage. The enum
 * properties at the end cast to and from the integer columns, so only the ids are stored.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline.Domain;

/// <summary>
/// The export state of one order in Exact Online.
/// </summary>
public class ExactOrderSync : BaseEntity
{
    public int OrderId { get; set; }
    public int StoreId { get; set; }
    public int StatusId { get; set; }
    public int PaymentStatusId { get; set; }
    public int DocumentStatusId { get; set; }
    public int DocumentTypeId { get; set; }
    public int LastSourceId { get; set; }
    /// <summary>
    /// The model factory compares this with ExactOnlineDefaults.InvoiceStatusProcessed, and offers
    /// a PDF only when it matches on an uploaded sales invoice.
    /// </summary>
    public int ExactStatusId { get; set; }
    public int Division { get; set; }
    public string InvoiceId { get; set; }
    public string InvoiceNumber { get; set; }
    public string InvoiceStatus { get; set; }
    public decimal InvoiceTotal { get; set; }
    public string CurrencyCode { get; set; }
    public string AccountId { get; set; }
    public string AccountCode { get; set; }
    public string DocumentId { get; set; }
    public string TaxType { get; set; }
    public string VatCodes { get; set; }
    public int OrderNoteId { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? UncertainSinceUtc { get; set; }
    public DateTime? UploadedOnUtc { get; set; }
    public DateTime? ProcessedOnUtc { get; set; }
    public DateTime? PaidOnUtc { get; set; }
    public DateTime? MarkedPaidOnUtc { get; set; }
    public DateTime? DocumentSentOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// The casts are unchecked, so an id with no matching enum member reads back as that raw number
    /// rather than failing.
    /// </summary>
    public ExactSyncStatus Status { get => (ExactSyncStatus)StatusId; set => StatusId = (int)value; }
    public ExactPaymentStatus PaymentStatus { get => (ExactPaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
    public ExactDocumentStatus DocumentStatus { get => (ExactDocumentStatus)DocumentStatusId; set => DocumentStatusId = (int)value; }
    public DocumentType DocumentType { get => (DocumentType)DocumentTypeId; set => DocumentTypeId = (int)value; }
    public UploadSource LastSource { get => (UploadSource)LastSourceId; set => LastSourceId = (int)value; }
}
