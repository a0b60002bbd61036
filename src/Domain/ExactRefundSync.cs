/*
 * Holds one refund, void or credit note of an order as sent to Exact Online, with the credit note
 * identifiers, retry bookkeeping and completion time; Status and RefundType cast to and from the
 * stored ids.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline.Domain;

/// <summary>
/// One refund, void or credit note of an order in Exact Online.
/// </summary>
public class ExactRefundSync : BaseEntity
{
    public int OrderId { get; set; }
    public int StoreId { get; set; }
    public int StatusId { get; set; }
    public int RefundTypeId { get; set; }
    public decimal Amount { get; set; }
    public int Division { get; set; }
    public string CreditNoteId { get; set; }
    public string CreditNoteNumber { get; set; }
    public string CreditNoteStatus { get; set; }
    /// <summary>
    /// The admin model offers the credit note PDF when this is set and the credit note is created
    /// on a sales invoice.
    /// </summary>
    public string DocumentId { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? UncertainSinceUtc { get; set; }
    public DateTime? CompletedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public ExactRefundStatus Status { get => (ExactRefundStatus)StatusId; set => StatusId = (int)value; }
    public ExactRefundType RefundType { get => (ExactRefundType)RefundTypeId; set => RefundTypeId = (int)value; }
}
