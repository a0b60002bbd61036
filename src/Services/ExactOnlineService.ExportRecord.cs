/*
 * Exports a single order sync record to Exact Online as either a sales invoice or a sales entry,
 * plus helpers that pick which orders qualify, queue them and tally run outcomes. A record passes
 * through guards (already uploaded, export blocker, store, availability), then the invoice
 * builder's draft, VAT codes, the account, an optional lookup of a document created by an earlier
 * hanging attempt, item checks and the final create call. Each exit goes through a skip, postpone,
 * fail or link helper that owns saving the record. The record's UncertainSinceUtc is the state
 * shared between attempts: it is saved before the create call and decides whether a later attempt
 * first searches Exact for an existing document. GetTriggerFilters feeds
 * QueueQualifyingOrdersAsync, and CountUploadResult adds each upload result to the run totals.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Exact Online service
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Utilities

    /// <summary>
    /// Exports order to Exact Online
    /// </summary>
    /// <param name="record">Order synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="source">Upload source</param>
    /// <param name="store">Store, used for outbound mail; loaded from the order when not provided</param>
    /// <param name="connection">Connection to Exact Online; a new one is created when not provided</param>
    /// <returns>Upload result</returns>
    protected virtual async Task<ExactUploadResult> ExportRecordAsync(ExactOrderSync record, Order order,
        ExactOnlineSettings settings, UploadSource source, Store store = null, ExactConnection connection = null)
    {
        //the invoice already exists in Exact Online; uploading it again would result in a duplicate invoice
        if ((record.Status == ExactSyncStatus.Uploaded || record.Status == ExactSyncStatus.Voided) &&
            !string.IsNullOrWhiteSpace(record.InvoiceId))
            return GetExistingResult(record);

        // When no order is passed in, it is loaded from the record's order id; it may still be
        // null here, which the blocker check below handles.
        order ??= await _orderService.GetOrderByIdAsync(record.OrderId);

        // Reaching this line means the status is neither Uploaded nor Voided, yet an invoice id is
        // stored, so the status is repaired instead of uploading a second invoice.
        if (order != null && !string.IsNullOrWhiteSpace(record.InvoiceId))
        {
            record.Status = ExactSyncStatus.Uploaded;
            record.LastError = null;
            record.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);
            return GetExistingResult(record);
        }

        var blocker = GetExportBlocker(order, settings, source);
        // A blocker skips the record right away only when the order is missing or no earlier
        // attempt is left uncertain; an uncertain record continues so that Exact can be checked
        // for an invoice that may already exist.
        if (blocker != null && (order == null || record.UncertainSinceUtc == null))
            return await SkipRecordAsync(record, order, settings, blocker);

        store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
        if (store == null)
            return await FailUploadAsync(record, order, settings,
                $"Order {order.CustomOrderNumber} store {order.StoreId} not found", null, ExactLogType.OrderUpload, false);

        // With a connection supplied by the batch run, only the enabled flag, the division and the
        // connection's authorization are checked; without one, the full configuration check runs.
        if (!(connection != null
            ? settings.Enabled && settings.Division > 0 && connection.CanAuthorize
            : await IsEnabledAndConfiguredAsync(settings, order.StoreId)))
            return await SkipRecordAsync(record, order, settings, "Exact Online not available");

        connection ??= await CreateConnectionAsync(settings, order.StoreId);
        // The source is set on the record, so the next save of the record stores it along with the
        // outcome.
        record.LastSource = source;

        //partUNCERTAIN: an order in an invalid state is no reason to skip, the invoice may already exist in Exact
        if (blocker != null)
            return await SkipUncertainRecordAsync(record, order, settings, connection, blocker);

        // Draft errors carry their own failed step, retryable flag and SKU, which are passed on
        // unchanged to the failure.
        var draft = await _invoiceBuilder.BuildAsync(order, settings, store);
        if (!string.IsNullOrEmpty(draft.Error))
            return await FailUploadAsync(record, order, settings, draft.Error, draft.FormatSummary(),
                draft.FailedStep, draft.Retryable, draft.Sku);

        // VAT codes come from a cached list; the lambda receives the connection used to reload it
        // when the cache is empty.
        var (vatCodes, vatError, vatPostpone, vatRetryAt) = await LoadCachedListAsync(settings, order.StoreId,
            ExactCacheKeys.VatCodesCacheKey,
            vatConnection => _exactHttpClient.GetVatCodesAsync(vatConnection), connection);
        // A postpone flag defers the record until the given retry time instead of counting it as
        // failed.
        if (vatPostpone)
            return await PostponeAsync(record, order, settings, vatError, vatRetryAt, draft.FormatSummary());

        if (!string.IsNullOrEmpty(vatError))
            return await FailUploadAsync(record, order, settings,
                "Exact Online tax codes could not be loaded: " + vatError, draft.FormatSummary(),
                ExactLogType.Tax, true);

        // AssignCodes fills the draft's codes from the loaded VAT list and reports problems
        // through the draft's own error fields.
        if (!_invoiceBuilder.AssignCodes(draft, settings, vatCodes))
            return await FailUploadAsync(record, order, settings, draft.Error, draft.FormatSummary(),
                draft.FailedStep, draft.Retryable, draft.Sku);

        // Single-account mode is dropped for drafts that need their own account, so those orders
        // go through account resolution.
        var singleAccount = settings.ContactMode == ContactMode.SingleAccount && !draft.RequiresOwnAccount;

        var account = new AccountOutcome();
        if (singleAccount)
        {
            // An empty account id in single-account mode is a configuration problem, so the
            // failure is not retryable.
            if (string.IsNullOrWhiteSpace(settings.SingleAccountId))
                return await FailUploadAsync(record, order, settings,
                    "Single account mode requires a specific account", draft.FormatSummary(), ExactLogType.Contact, false);

            account.AccountId = settings.SingleAccountId.Trim();
        }
        else
        {
            account = await ResolveAccountAsync(order, settings, connection, draft);
            // StopRun from account resolution postpones the record; an empty account id without
            // StopRun is a retryable failure.
            if (account.StopRun)
                return await PostponeAsync(record, order, settings, account.Error, account.RetryAtUtc,
                    JoinDetails(account.Details, draft.FormatSummary()));

            if (string.IsNullOrWhiteSpace(account.AccountId))
                return await FailUploadAsync(record, order, settings, "Account could not be determined: " + account.Error,
                    JoinDetails(account.Details, draft.FormatSummary()), ExactLogType.Contact, true);
        }

        //partUNCERTAIN: a previous attempt was left hanging, the document may already be there; the previous outcome
        //partUNCERTAIN: must be known before trying to create it again
        if (record.UncertainSinceUtc != null)
        {
            // The search runs with the resolved account; a match is linked instead of created, and
            // no match with no error falls through to creating the document again.
            var found = await FindCreatedDocumentAsync(record, order, settings, connection, account.AccountId);
            if (found.StopRun)
                return await PostponeAsync(record, order, settings, found.Error, found.RetryAtUtc, found.Details);

            // An error while searching fails the record, because creating the document again while
            // the earlier outcome is unknown could produce a duplicate.
            if (!string.IsNullOrEmpty(found.Error))
                return await FailUploadAsync(record, order, settings,
                    $"Order {order.CustomOrderNumber}: uploading the invoice again may create a duplicate; {found.Error}",
                    found.Details, ExactLogType.OrderUpload, true);

            if (!string.IsNullOrWhiteSpace(found.MatchId))
                return await LinkUploadedAsync(record, order, settings, connection, found.MatchId, draft, account, null);
        }

        // Item resolution and the standard item check apply only to sales invoices; sales entries
        // skip them.
        if (settings.DocumentType == DocumentType.SalesInvoice)
        {
            await ResolveItemsAsync(draft, settings, connection, order);

            var (itemsError, itemsPostpone, itemsRetryAt, itemsDetails) =
                await CheckStandardItemsAsync(draft, connection);
            if (itemsPostpone)
                return await PostponeAsync(record, order, settings, itemsError, itemsRetryAt, itemsDetails);

            if (!string.IsNullOrEmpty(itemsError))
                return await FailUploadAsync(record, order, settings, itemsError,
                    JoinDetails(itemsDetails, draft.FormatSummary()), ExactLogType.Item, true);
        }

        // Both names stay null in single-account mode and are only used by BuildInvoice.
        string standardName = null;
        string originalName = null;
        if (!singleAccount)
            (standardName, originalName) = await CreateAccountDetailsAsync(order, settings, connection, draft, account);

        if (settings.DocumentType == DocumentType.SalesEntry)
        {
            // Payment days are looked up only for unpaid drafts with a payment condition, matching
            // the trimmed code case-insensitively; no match leaves them null.
            int? paymentConditionDays = null;
            if (!draft.IsPaid && !string.IsNullOrWhiteSpace(draft.PaymentCondition))
                paymentConditionDays = (await GetPaymentConditionsAsync(settings, order.StoreId)).PaymentConditions.FirstOrDefault(item =>
                    string.Equals(item.Code?.Trim(), draft.PaymentCondition, StringComparison.InvariantCultureIgnoreCase))
                  ?.PaymentDays;

            // BuildEntry returns null on failure, with the reason stored on the draft.
            if (_invoiceBuilder.BuildEntry(draft, settings, order, account.AccountId, paymentConditionDays,
                    singleAccount) == null)
                return await FailUploadAsync(record, order, settings, draft.Error, draft.FormatSummary(),
                    draft.FailedStep, draft.Retryable, draft.Sku);
        }
        else
            _invoiceBuilder.BuildInvoice(draft, settings, order, account.AccountId, standardName,
                originalName, singleAccount);

        // The record is marked uncertain and saved before the create call, so if the response is
        // lost the next attempt searches Exact first instead of creating a duplicate.
        record.UncertainSinceUtc = DateTime.UtcNow;
        record.AccountId = account.AccountId;
        record.AccountCode = account.AccountCode;
        await _orderSyncService.UpdateAsync(record);

        ExactSalesEntry createdEntry = null;
        ExactResponse<object> failure;
        string requestDetails;
        string uploadedId;
        if (settings.DocumentType == DocumentType.SalesEntry)
        {
            var response = await _exactHttpClient.CreateSalesEntryAsync(connection, draft.Entry);
            uploadedId = response.Data?.EntryID;
            createdEntry = response.Data;
            requestDetails = response.FormatDetails();
            // Success needs both a successful response and a non-blank id; a successful response
            // without an id becomes a failure whose IsSuccess is still true.
            failure = response is { IsSuccess: true } && !string.IsNullOrWhiteSpace(uploadedId)
                ? null
                : ToFailure(response);
        }
        else
        {
            var response = await _exactHttpClient.CreateSalesInvoiceAsync(connection, draft.Invoice);
            uploadedId = response.Data?.InvoiceID;
            requestDetails = response.FormatDetails();
            failure = response is { IsSuccess: true } && !string.IsNullOrWhiteSpace(uploadedId)
                ? null
                : ToFailure(response);

            // A 403 on a sales invoice gets a hint about the selected employee added to its error
            // text.
            if (failure is { StatusCode: 403 })
                failure.Error += " - when this error keeps coming, check that the user belongs to the selected employee: sales invoices may run through the employee's user id";
        }

        if (failure == null)
            return await LinkUploadedAsync(record, order, settings, connection, uploadedId, draft, account,
                requestDetails, false, createdEntry);

        // Only a response marked uncertain or accepted without an id keeps the record uncertain; a
        // definite failure clears the mark so the next attempt may create directly.
        var uncertain = failure.IsUncertain || failure.IsSuccess;
        if (!uncertain)
            record.UncertainSinceUtc = null;

        // Connection problems postpone the record until the response's retry time, keeping any
        // uncertainty mark set above.
        if (failure.IsConnectionProblem)
            return await PostponeAsync(record, order, settings, failure.Error, failure.RetryAtUtc,
                JoinDetails(requestDetails, draft.FormatSummary()));

        // The cached account is dropped so that the next attempt resolves the account again
        // instead of reusing it after a failed upload.
        if (account.CacheKey != null)
            await _staticCacheManager.RemoveAsync(account.CacheKey);

        var message = failure.IsSuccess ? "Exact Online accepted the operation but its identifier is missing" : failure.Error ?? "Upload failed";
        if (uncertain)
            message += " - the outcome or the number in Exact is still unknown, uploading it again may create a duplicate; " +
                       "it does not retry right after a change-level error";

        // Every remaining failure is logged as retryable, with the request details and the draft
        // summary attached.
        return await FailUploadAsync(record, order, settings, message,
            JoinDetails(requestDetails, draft.FormatSummary()), ExactLogType.OrderUpload, true);
    }

    /// <summary>
    /// Converts a failed upload response into a failure without the json payload
    /// </summary>
    /// <param name="response">Response</param>
    /// <returns>Failure response</returns>
    protected static ExactResponse<object> ToFailure<T>(ExactResponse<T> response)
    {
        // Only the status fields are copied, leaving the response data out of the failure object.
        return new ExactResponse<object>
        {
            IsSuccess = response.IsSuccess,
            StatusCode = response.StatusCode,
            Error = response.Error,
            IsUncertain = response.IsUncertain,
            IsAuthorizationError = response.IsAuthorizationError,
            IsRateLimited = response.IsRateLimited,
            DailyLimitReached = response.DailyLimitReached,
            RetryAtUtc = response.RetryAtUtc,
            IsValidationError = response.IsValidationError
        };
    }

    /// <summary>
    /// Gets the order, payment and shipping statuses allowed by the configured export trigger
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <returns>Order, payment and shipping status identifiers</returns>
    protected static (List<int> orderStatusIds, List<int> paymentStatusIds, List<int> shippingStatusIds) GetTriggerFilters(ExactOnlineSettings settings)
    {
        // Defaults: every order status except Cancelled, every payment status except Refunded and
        // Voided, and no shipping status list.
        var orderStatusIds = Enum.GetValues<OrderStatus>().Where(status => status != OrderStatus.Cancelled)
            .Select(status => (int)status).ToList();
        var paymentStatusIds = Enum.GetValues<PaymentStatus>()
            .Where(status => status != PaymentStatus.Refunded && status != PaymentStatus.Voided)
            .Select(status => (int)status).ToList();
        List<int> shippingStatusIds = null;

        // Each trigger narrows one list and leaves the others at their defaults; for example
        // OrderPaid gives payment statuses Paid and PartiallyRefunded while Cancelled orders stay
        // excluded. Any other trigger keeps all three defaults.
        switch (settings.ExportTrigger)
        {
            case ExportTrigger.OrderPaid:
                paymentStatusIds = [(int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded];
                break;
            case ExportTrigger.OrderShipped:
                shippingStatusIds = [(int)ShippingStatus.Shipped, (int)ShippingStatus.Delivered];
                break;
            case ExportTrigger.OrderCompleted:
                orderStatusIds = [(int)OrderStatus.Complete];
                break;
        }

        return (orderStatusIds, paymentStatusIds, shippingStatusIds);
    }

    /// <summary>
    /// Queues qualifying orders that do not have a synchronization record yet and returns queued and existing counts
    /// </summary>
    /// <param name="store">Store</param>
    /// <param name="settings">Settings</param>
    /// <param name="createdFromUtc">Creation time lower boundary</param>
    /// <param name="createdToUtc">Creation time upper boundary</param>
    /// <param name="source">Upload source</param>
    /// <returns>Queued and existing counts</returns>
    protected virtual async Task<(int Queued, int AlreadyExisting)> QueueQualifyingOrdersAsync(Store store,
        ExactOnlineSettings settings, DateTime createdFromUtc, DateTime? createdToUtc, UploadSource source)
    {
        var (orderStatusIds, paymentStatusIds, shippingStatusIds) = GetTriggerFilters(settings);

        var queued = 0;
        var existing = 0;
        var pageIndex = 0;
        while (true)
        {
            // Orders are read in pages of 200 until the search reports no next page.
            var orders = await _orderService.SearchOrdersAsync(storeId: store.Id,
                createdFromUtc: createdFromUtc, createdToUtc: createdToUtc,
                osIds: orderStatusIds, psIds: paymentStatusIds, ssIds: shippingStatusIds,
                pageIndex: pageIndex, pageSize: 200);

            // Existing records for the whole page are fetched in one call and keyed by order id
            // for the loop below.
            var records = (await _orderSyncService.GetByOrderIdsAsync(orders.Select(order => order.Id).ToArray()))
                .ToDictionary(record => record.OrderId);

            foreach (var order in orders)
                if (!records.TryGetValue(order.Id, out var record))
                {
                    // Orders without a record become Pending only when nothing blocks their
                    // export; blocked ones get no record and are not counted.
                    if (GetExportBlocker(order, settings, UploadSource.Scheduled) == null)
                    {
                        await _orderSyncService.GetOrCreateAsync(order, ExactSyncStatus.Pending, source);
                        queued++;
                    }

                    continue;
                }
                else if (record.Status == ExactSyncStatus.Skipped
                         && GetExportBlocker(order, settings, UploadSource.Scheduled) == null)
                {
                    // A skipped record that now qualifies is set back to Pending with no retry
                    // delay and counts as queued.
                    record.Status = ExactSyncStatus.Pending;
                    record.NextAttemptOnUtc = null;
                    record.LastSource = source;
                    await _orderSyncService.UpdateAsync(record);
                    queued++;
                }
                else
                    existing++;

            if (!orders.HasNextPage)
                break;

            pageIndex++;
        }

        return (queued, existing);
    }

    /// <summary>
    /// Adds an upload result to the run result
    /// </summary>
    /// <param name="runResult">Run result</param>
    /// <param name="result">Upload result</param>
    protected static void CountUploadResult(ExactRunResult runResult, ExactUploadResult result)
    {
        // Uploaded, AlreadyUploaded and AlreadyExists all count as succeeded; every other outcome
        // counts as failed unless it stopped the run, so a run-stopping result is reported only
        // through the error message it carries.
        switch (result.Outcome)
        {
            case ExactUploadResult.UploadOutcome.Uploaded:
            case ExactUploadResult.UploadOutcome.AlreadyUploaded:
            case ExactUploadResult.UploadOutcome.AlreadyExists:
                runResult.Succeeded++;
                break;
            case ExactUploadResult.UploadOutcome.Skipped:
                runResult.Skipped++;
                break;
            default:
                if (!result.StopRun)
                    runResult.Failed++;
                break;
        }
    }

    #endregion
}
