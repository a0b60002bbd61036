/*
 * Queues orders for upload, either in bulk per store or on order events, and keeps the state of
 * refund sync rows that become credit notes or voids. Refund rows are the shared state. Each
 * helper changes a row, saves it through _orderSyncService and then logs. RegisterFailedAttempt
 * counts attempts and picks the next retry time, and FailRefundAsync turns its answer into
 * Abandoned or Pending. FindCreatedCreditNoteAsync only searches Exact Online when an earlier
 * attempt's outcome is uncertain. It drops candidates that ExcludeOwnedByOtherRefundsAsync shows
 * belong to another refund or to an order's invoice.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    #region Bulk/historic queuing

    /// <summary>
    /// Adds up the counts that QueueQualifyingOrdersAsync returns for each selected store, with
    /// Bulk as the source.
    /// </summary>
    public virtual async Task<(int Queued, int AlreadyQueued)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc)
    {
        int queued = 0;
        int existing = 0;

        var stores = await _storeService.GetAllStoresAsync();
        foreach (var store in stores)
        {
            // A null, zero or negative storeId selects every store.
            if (storeId.HasValue && storeId.Value > 0 && store.Id != storeId.Value)
                continue;

            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(store.Id);
            // A store that is not enabled and configured adds nothing to either count.
            if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
                continue;

            var result = await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, createdToUtc, UploadSource.Bulk);
            queued += result.Queued;
            existing += result.AlreadyExisting;
        }

        return (queued, existing);
    }

    #endregion

    #region Event queuing

    /// <summary>
    /// The four event handlers differ only in the trigger and the event name they pass to
    /// QueueOnEventAsync.
    /// </summary>
    public virtual Task HandleOrderPlacedAsync(Order order) =>
        QueueOnEventAsync(order, ExportTrigger.OrderPlaced, $"{EventNamePrefix}OrderPlaced");

    public virtual Task HandleOrderPaidAsync(Order order) =>
        QueueOnEventAsync(order, ExportTrigger.OrderPaid, $"{EventNamePrefix}OrderPaid");

    public virtual Task HandleOrderShippedAsync(Order order) =>
        QueueOnEventAsync(order, ExportTrigger.OrderShipped, $"{EventNamePrefix}OrderShipped");

    public virtual Task HandleOrderCompletedAsync(Order order) =>
        QueueOnEventAsync(order, ExportTrigger.OrderCompleted, $"{EventNamePrefix}OrderCompleted");

    #endregion

    #region Credit notes

    /// <summary>
    /// Returns true when the refund must not be retried. A MaxUploadAttempts of zero or less is
    /// treated as 1, so the first failure already abandons the refund.
    /// </summary>
    protected static bool RegisterFailedAttempt(ExactRefundSync refund, ExactOnlineSettings settings, string error, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        refund.Attempts++;
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        // A non-retryable error abandons the refund at once, whatever its attempt count.
        if (!retryable || refund.Attempts >= maxAttempts)
        {
            refund.NextAttemptOnUtc = null;
            return true;
        }

        var delays = ExactOnlineDefaults.RetryDelays;
        // The delay index is the attempt count minus one, capped at the last delay. With three
        // delays, attempt 1 waits delays[0] and attempts 3 and later wait delays[2].
        refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(refund.Attempts, delays.Length) - 1]);
        return false;
    }

    protected static string DescribeRefund(ExactRefundSync refund, Order? order)
    {
        // When the order is null, the refund's OrderId stands in, for example "#42".
        var orderReference = order?.CustomOrderNumber ?? $"#{refund.OrderId}";

        if (refund.RefundType == ExactRefundType.Void)
            return $"Void of order {orderReference}";

        // The amount is shown with two decimals, using the current culture's number format.
        return $"Credit note of {refund.Amount.ToString("F2")} for order {orderReference}";
    }

    /// <summary>
    /// A credit note counts only when the row is Created, has a credit note id, and its status is
    /// not "deleted" in any letter case. A null status counts as not deleted.
    /// </summary>
    protected static bool HasCredited(ExactRefundSync refund)
    {
        return refund.Status == ExactRefundStatus.Created &&
            !string.IsNullOrWhiteSpace(refund.CreditNoteId) &&
            !string.Equals(refund.CreditNoteStatus, "deleted", StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Skipping keeps Attempts as they are and clears the schedule. It logs a warning but adds no
    /// order note.
    /// </summary>
    protected virtual async Task SkipRefundAsync(ExactRefundSync refund, Order? order, ExactOnlineSettings settings, string reason)
    {
        refund.Status = ExactRefundStatus.Skipped;
        refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        refund.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, ExactLogType.CreditNote, ExactLogLevel.Warning,
            $"{DescribeRefund(refund, order)} skipped: {reason}", null, refund.OrderId);
    }

    protected virtual async Task FailRefundAsync(ExactRefundSync refund, Order? order, ExactOnlineSettings settings, string error, string? details, bool retryable)
    {
        // A blank error is replaced so that the log and the order note always carry text.
        if (string.IsNullOrWhiteSpace(error))
            error = "Unknown error.";

        // Computed the same way as in RegisterFailedAttempt, so the "attempt x/y" text matches the
        // limit that is applied.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);
        // A retryable row goes back to Pending with the NextAttemptOnUtc that
        // RegisterFailedAttempt set.
        refund.Status = abandoned ? ExactRefundStatus.Abandoned : ExactRefundStatus.Pending;
        await _orderSyncService.UpdateRefundAsync(refund);

        var description = DescribeRefund(refund, order);
        await _logService.LogAsync(settings, refund.StoreId, ExactLogType.CreditNote, ExactLogLevel.Error,
            $"{description} failed (attempt {refund.Attempts}/{maxAttempts}): {error}", details, refund.OrderId);

        // The note ends with the next attempt time in the "u" sortable format, or says that no
        // more automatic attempts follow.
        await AddOrderNoteAsync(refund.OrderId, $"{description} to Exact Online failed (attempt {refund.Attempts}/{maxAttempts}): {error}" +
            (abandoned ? " No further automatic attempts." : $" Next attempt on {refund.NextAttemptOnUtc:u}."));
    }

    /// <summary>
    /// Postponing leaves Status and Attempts unchanged. Only the error and the next attempt time
    /// from GetPostponeUntilUtc change.
    /// </summary>
    protected virtual async Task PostponeRefundAsync(ExactRefundSync refund, ExactOnlineSettings settings, string error, DateTime? retryAtUtc)
    {
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, ExactLogType.CreditNote, ExactLogLevel.Error,
            $"{error} Postponed until {refund.NextAttemptOnUtc:u}.", null, refund.OrderId);
    }

    /// <summary>
    /// Success resets attempts and clears the schedule and the uncertainty flag. A warning is kept
    /// as LastError and lowers the log level to Warning. The order note gets the message without
    /// the warning.
    /// </summary>
    protected virtual async Task CompleteRefundAsync(ExactRefundSync refund, Order? order, ExactOnlineSettings settings, string message, string? details, string? warning = null)
    {
        refund.Status = ExactRefundStatus.Created;
        refund.Attempts = 0;
        refund.LastError = string.IsNullOrEmpty(warning) ? null : CommonHelper.EnsureMaximumLength(warning, 4000);
        refund.NextAttemptOnUtc = null;
        refund.UncertainSinceUtc = null;
        refund.CompletedOnUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, ExactLogType.CreditNote,
            string.IsNullOrEmpty(warning) ? ExactLogLevel.Success : ExactLogLevel.Warning,
            message + (string.IsNullOrEmpty(warning) ? string.Empty : $" {warning}"), details, refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId, message);
    }

    /// <summary>
    /// Only skipped refunds without a credit note id are reset to Pending with a fresh attempt
    /// window.
    /// </summary>
    protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
    {
        var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(orderId);
        foreach (var refund in refunds)
        {
            if (refund.Status != ExactRefundStatus.Skipped || !string.IsNullOrWhiteSpace(refund.CreditNoteId))
                continue;

            refund.Status = ExactRefundStatus.Pending;
            refund.Attempts = 0;
            refund.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateRefundAsync(refund);
        }
    }

    /// <summary>
    /// Drops blank ids and case-insensitive duplicates, then removes ids that another refund row
    /// already owns or that an order sync row has as its InvoiceId. For example, [A, a, B, ""]
    /// becomes [A, B], and if B belongs to refund 7 while refundId is 5, only [A] remains.
    /// </summary>
    protected virtual async Task<IList<string>> ExcludeOwnedByOtherRefundsAsync(IEnumerable<string> creditNoteIds, int refundId)
    {
        var ids = creditNoteIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        if (!ids.Any())
            return ids;

        // The current refund's own row is left out, so an id it already holds stays a valid match.
        var ownedByOthers = (await _orderSyncService.GetRefundsByCreditNoteIdsAsync(ids.ToArray()))
            .Where(item => item.Id != refundId)
            .Select(item => item.CreditNoteId)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        var syncedDocuments = (await _orderSyncService.GetByInvoiceIdsAsync(ids.ToArray()))
            .Select(record => record.InvoiceId)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        return ids.Where(id => !ownedByOthers.Contains(id) && !syncedDocuments.Contains(id)).ToList();
    }

    protected virtual async Task<DocumentLookup> FindCreatedCreditNoteAsync(ExactRefundSync refund, Order order,
        ExactConnection connection, bool isEntry, string yourRef, string description, string? customerId)
    {
        var lookup = new DocumentLookup();

        // Without an uncertain earlier attempt, an empty lookup with no match is returned and
        // nothing is searched.
        if (!refund.UncertainSinceUtc.HasValue)
            return lookup;

        if (isEntry)
        {
            var entriesResponse = await _exactHttpClient.FindSalesEntriesByOrderNumberAsync(connection, order.Id);

            // The customer query is tried only when the order-number query fails with a validation
            // error and a customer id is known.
            if (!entriesResponse.IsSuccess && entriesResponse.IsValidationError && !string.IsNullOrWhiteSpace(customerId))
                entriesResponse = await _exactHttpClient.FindSalesEntriesByCustomerAsync(connection, customerId);

            if (!entriesResponse.IsSuccess)
                return lookup.Fail(entriesResponse);

            // At 60 or more entries the list may not be complete, so the lookup reports Incomplete
            // rather than a missing match.
            if ((entriesResponse.Data?.Count ?? 0) >= 60)
                return lookup.Incomplete();

            // Candidates are credit-note entries or entries with a negative amount that
            // MatchesRefund accepts by description, reference, date and order number.
            var entryIds = (entriesResponse.Data ?? new List<ExactSalesEntry>())
                .Where(entry => entry.Type == ExactOnlineDefaults.EntryTypeCreditNote || entry.AmountFC < 0)
                .Where(entry => MatchesRefund(entry.Description, entry.YourRef, description, yourRef, entry.Created, entry.OrderNumber, order.Id))
                .Select(entry => entry.EntryID);

            var notMine = (await ExcludeOwnedByOtherRefundsAsync(entryIds, refund.Id));
            // The first id left after exclusion becomes the match, or null when none is left.
            lookup.MatchId = notMine.FirstOrDefault();
            return lookup;
        }

        // The invoice path has no customer fallback. Any failed query ends the lookup as failed.
        var invoicesResponse = await _exactHttpClient.FindSalesInvoicesByOrderNumberAsync(connection, order.Id);
        if (!invoicesResponse.IsSuccess)
            return lookup.Fail(invoicesResponse);

        var invoices = invoicesResponse.Data ?? new List<ExactSalesInvoice>();
        // The same 60-item limit applies as for entries.
        if (invoices.Count >= 60)
            return lookup.Incomplete();

        var invoiceIds = invoices
            .Where(invoice => invoice.Type == ExactOnlineDefaults.InvoiceTypeCreditNote || invoice.AmountFC < 0)
            .Where(invoice => MatchesRefund(invoice.Description, invoice.YourRef, description, yourRef, invoice.InvoiceDate, invoice.OrderNumber, order.Id))
            .Select(invoice => invoice.InvoiceID);

        var own = await ExcludeOwnedByOtherRefundsAsync(invoiceIds, refund.Id);
        lookup.MatchId = own.FirstOrDefault();
        return lookup;
    }

    #endregion
}
