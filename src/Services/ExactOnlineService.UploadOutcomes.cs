using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Exact Online integration service.
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Utilities

    /// <summary>
    /// Handles a queue record for an order whose create outcome is uncertain.
    /// Searches Exact Online for the created document first: found → linked as uploaded;
    /// not found → the record is skipped.
    /// </summary>
    /// <returns>The upload result for the caller.</returns>
    protected virtual async Task<ExactUploadResult> SkipUncertainRecordAsync(ExactOrderSync record,
        Order order,
        ExactOnlineSettings settings,
        ExactConnection connection,
        string blocker)
    {
        var lookup = await FindCreatedDocumentAsync(record, order, settings, connection, record.AccountId);

        if (lookup.StopRun)
            return await PostponeAsync(record, order, settings, lookup.Error, lookup.RetryAtUtc, lookup.Details);

        if (!string.IsNullOrEmpty(lookup.Error))
        {
            return await FailUploadAsync(record, order, settings,
                $"{T("MelveVo.ExactOnline.ExactOnlineService.SkipUncertain.LookupFailed")} [{order.CustomOrderNumber}]: {lookup.Error}",
                lookup.Details, ExactLogType.OrderUpload, retryable: true);
        }

        if (!string.IsNullOrWhiteSpace(lookup.MatchId))
        {
            return await LinkUploadedAsync(record, order, settings, connection, lookup.MatchId);
        }

        // The document does not exist in Exact.
        record.UncertainSinceUtc = null;

        return await SkipRecordAsync(record, order, settings, blocker);
    }

    /// <summary>
    /// Postpones the record without counting an attempt: stores the error and
    /// sets NextAttemptOnUtc to the time returned by GetPostponeUntilUtc.
    /// </summary>
    /// <returns>The upload result for the caller.</returns>
    protected virtual async Task<ExactUploadResult> PostponeAsync(ExactOrderSync record, Order order,
        ExactOnlineSettings settings, string error, DateTime? retryAtUtc, string details = null)
    {
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, ExactLogType.OrderUpload, ExactLogLevel.Warning,
            $"{T("MelveVo.ExactOnline.ExactOnlineService.Postpone")}: {error} [{GetOrderNumber(order, record)}] {T("MelveVo.ExactOnline.ExactOnlineService.Postpone.Next")} {record.NextAttemptOnUtc:yyyy-MM-dd HH:mm:ss}.",
            details, orderId: record.OrderId, sku: null);

        return new ExactUploadResult
        {
            Outcome = ExactUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            StopRun = true
        };
    }

    /// <summary>
    /// Registers a real failure for the record and stores it in 'Pending' or 'Abandoned' status.
    /// </summary>
    protected virtual async Task<ExactUploadResult> FailUploadAsync(ExactOrderSync record,
        Order order,
        ExactOnlineSettings settings,
        string error,
        string details,
        ExactLogType logType,
        bool retryable,
        string sku = null)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = T("MelveVo.ExactOnline.ExactOnlineService.FailUpload.NoDetail");

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(record, settings, error, retryable);

        record.Status = abandoned ? ExactSyncStatus.Abandoned : ExactSyncStatus.Pending;

        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, logType, ExactLogLevel.Warning,
            $"{T("MelveVo.ExactOnline.ExactOnlineService.FailUpload.Prefix")} [{GetOrderNumber(order, record)}] ({T("MelveVo.ExactOnline.ExactOnlineService.FailUpload.Attempt")} {record.Attempts}/{maxAttempts}): {error}",
            details, orderId: record.OrderId, sku: sku);

        await AddOrderNoteAsync(record.OrderId,
            $"{T("MelveVo.ExactOnline.ExactOnlineService.FailUpload.NotePrefix")} ({record.Attempts}/{maxAttempts}): " +
            $"{error}{(abandoned ? $". {T("MelveVo.ExactOnline.ExactOnlineService.FailUpload.NoteOutcome.Abandoned")}" : $". {T("MelveVo.ExactOnline.ExactOnlineService.FailUpload.NoteOutcome.Retry")} {record.NextAttemptOnUtc:yyyy-MM-dd HH:mm}. {T("MelveVo.ExactOnline.ExactOnlineService.FailUpload.NoteOutcome.Auto")}")}");

        return new ExactUploadResult
        {
            Outcome = ExactUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = logType,
            Retryable = retryable,
            Sku = sku
        };
    }
    #endregion
}
