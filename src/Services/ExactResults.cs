/*
 * Plain result holders for the order export to Exact: one for each order, one for each run, and
 * one for each step between them, such as the customer account, completing an invoice, finding a
 * document an earlier attempt may have made, and fetching a PDF. Most of them repeat one set of
 * failure fields: an error text, a StopRun flag and often a retry time. Only DocumentLookup has
 * methods; they fill those fields and return the lookup itself.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// The result of exporting one order.
/// </summary>
public class ExactUploadResult
{
    public enum UploadOutcome
    {
        Uploaded,
        AlreadyUploaded,
        AlreadyExists,
        Skipped,
        Failed
    }

    public UploadOutcome Outcome { get; set; }
    public string InvoiceId { get; set; }
    public string InvoiceNumber { get; set; }
    public string InvoiceStatus { get; set; }
    public decimal InvoiceTotal { get; set; }
    public string AccountId { get; set; }
    public string ErrorMessage { get; set; }
    public string ErrorDetails { get; set; }
    public string Sku { get; set; }
    public ExactLogType FailedStep { get; set; }
    public bool Retryable { get; set; }
    public bool StopRun { get; set; }
    public string Warnings { get; set; }
}

/// <summary>
/// What one export run did.
/// </summary>
public class ExactRunResult
{
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int DocumentsSent { get; set; }
    public int RefundsCreated { get; set; }
    public int RefundsFailed { get; set; }
    public int OrdersMarkedPaid { get; set; }
    public bool IsBusy { get; set; }
    public bool DailyLimitReached { get; set; }
    /// <summary>
    /// Get-only and created with the object, so callers add messages to this list instead of
    /// assigning one, and a new run result starts with an empty list.
    /// </summary>
    public IList<string> Errors { get; } = new List<string>();
}

/// <summary>
/// The Exact account of an order's customer: found, created or failed.
/// </summary>
public class AccountOutcome
{
    public string AccountId { get; set; }
    public string AccountCode { get; set; }
    public CacheKey CacheKey { get; set; }
    public bool Created { get; set; }
    public string Error { get; set; }
    public string Details { get; set; }
    public bool StopRun { get; set; }
    public DateTime? RetryAtUtc { get; set; }
}

/// <summary>
/// The result of completing an uploaded invoice (rounding, printing, status).
/// </summary>
public class CompletionOutcome
{
    public bool Done { get; set; }
    public bool StopRun { get; set; }
    /// <summary>
    /// Defaults to true, unlike the other flags in these classes. A CompletionOutcome that fails
    /// without setting it counts as retryable, so a permanent failure must set it to false.
    /// </summary>
    public bool Retryable { get; set; } = true;
    public string Error { get; set; }
    public DateTime? RetryAtUtc { get; set; }
    public List<string> Details { get; } = new();
    public List<string> Warnings { get; } = new();
}

/// <summary>
/// The search for a document an earlier, uncertain attempt may have created.
/// </summary>
public class DocumentLookup
{
    public string MatchId { get; set; }
    public string Error { get; set; }
    public string Details { get; set; }
    public bool StopRun { get; set; }
    public DateTime? RetryAtUtc { get; set; }

    /// <summary>
    /// Copies the response's error, its formatted details, its connection-problem flag (as StopRun)
    /// and its retry time onto this lookup, then returns the same instance so a caller can fail and
    /// return in one statement. MatchId keeps whatever it held.
    /// </summary>
    public DocumentLookup Fail<T>(ExactResponse<T> response)
    {
        Error = response.Error;
        Details = response.FormatDetails();
        StopRun = response.IsConnectionProblem;
        RetryAtUtc = response.RetryAtUtc;
        return this;
    }

    /// <summary>
    /// Sets only Error. MatchId, StopRun and RetryAtUtc keep their earlier values, so StopRun stays
    /// false unless something set it before.
    /// </summary>
    public DocumentLookup Incomplete()
    {
        Error = "Exact returned a full page of documents for this order, so an earlier upload cannot be ruled out";
        return this;
    }
}

/// <summary>
/// An invoice or credit note PDF.
/// </summary>
public class PdfFile
{
    public byte[] Content { get; set; }
    public string FileName { get; set; }
    public string Path { get; set; }
    public string Error { get; set; }
    public bool StopRun { get; set; }
    public bool NotProcessed { get; set; }
    public DateTime? RetryAtUtc { get; set; }
}
