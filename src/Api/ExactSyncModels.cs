/*
 * Plain data shapes for rows read from the accounting service: sales invoice rows, payment term
 * rows and a receivable summary. Every number and flag is nullable, so a field missing from the
 * input stays null instead of becoming zero or false.
 */
using System.Text.Json.Serialization;

namespace MelveVo.Plugin.Misc.ExactOnline.Api;

public class ExactSyncSalesInvoiceRow
{
    /// <summary>
    /// Unlike the other fields, Timestamp is not nullable, so a row without one reads as 0.
    /// </summary>
    public long Timestamp { get; set; }
    public string InvoiceID { get; set; }
    public int? LineNumber { get; set; }
    public int? InvoiceNumber { get; set; }
    public int? Status { get; set; }
    public int? Type { get; set; }
    public decimal? AmountFC { get; set; }
    public string Document { get; set; }
    public int? OrderNumber { get; set; }
    public string YourRef { get; set; }
    public string Modified { get; set; }
}

public class ExactSyncPaymentTermRow
{
    public long Timestamp { get; set; }
    public string ID { get; set; }
    public int? LineType { get; set; }
    public int? Status { get; set; }
    public bool? IsFullyPaid { get; set; }
    /// <summary>
    /// EndDate, LastPaymentDate and Modified stay raw strings, and nothing here parses them into
    /// dates.
    /// </summary>
    public string EndDate { get; set; }
    public string LastPaymentDate { get; set; }
    public int? InvoiceNumber { get; set; }
    public int? EntryNumber { get; set; }
    public string Journal { get; set; }
    public string TransactionEntryID { get; set; }
    public decimal? TransactionAmountDC { get; set; }
    public decimal? AmountDC { get; set; }
    public string Account { get; set; }
    public string YourRef { get; set; }
}

/// <summary>
/// Has the payment term row's fields minus Timestamp, LineType, EndDate, Journal and
/// TransactionEntryID.
/// </summary>
public class ExactReceivable
{
    public string ID { get; set; }
    public int? InvoiceNumber { get; set; }
    public int? EntryNumber { get; set; }
    public bool? IsFullyPaid { get; set; }
    public int? Status { get; set; }
    public string LastPaymentDate { get; set; }
    public decimal? AmountDC { get; set; }
    public decimal? TransactionAmountDC { get; set; }
    public string YourRef { get; set; }
    public string Account { get; set; }
}
