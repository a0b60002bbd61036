using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Exact Online integration — orchestration. All HTTP/API work lives in <see cref="ExactHttpClient"/>.
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    protected virtual async Task<string?> FinishOpenInvoicesAsync(Store store, ExactOnlineSettings settings, ExactConnection connection)
    {
        //invoices started on an earlier run (checkout, document or shipment still to come)
        foreach (var record in await _orderSyncService.GetUnfinishedAsync(store.Id, DateTime.UtcNow, 50))
        {
            //the open invoice lives in one division — a divisional change makes it dead for good
            if (record.Division > 0 && record.Division != connection.Division)
            {
                record.NextAttemptOnUtc = null;
                record.LastError = $"The Exact division of this store changed from {record.Division} to {connection.Division}; the open invoice cannot be finished anymore.";
                await _orderSyncService.UpdateAsync(record);

                continue;
            }

            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order is null)
            {
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
                continue;
            }

            var outcome = await CompleteInvoiceAsync(record, order, settings, connection);
            var fatalError = await ApplyCompletionAsync(record, order, settings, outcome);

            if (outcome.StopRun)
                return fatalError;

            if (outcome.Done)
            {
                await _logService.LogAsync(settings, record.StoreId, ExactLogType.OrderUpload,
                    outcome.Warnings.Any() ? ExactLogLevel.Warning : ExactLogLevel.Success,
                    $"Exported order \"{order.CustomOrderNumber}\" to Exact as {record.InvoiceNumber ?? record.InvoiceStatus}."
                        + (outcome.Warnings.Any() ? " / " + string.Join(" / ", outcome.Warnings) : string.Empty),
                    JoinDetails(outcome.Details.ToArray()),
                    order.Id);

                await RequeueSkippedRefundsAsync(order.Id);
            }
        }

        return null;
    }

    protected virtual async Task ExportOrdersPerStoreAsync(Store store, ExactRunResult runResult, bool waitForRun, ISet<string> checkedDivisions)
    {
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(store.Id);
        if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
            return;

        var storeLock = GetStoreLock(store.Id);
        if (!await storeLock.WaitAsync(waitForRun ? ExactOnlineDefaults.ManualRunWait : TimeSpan.Zero))
        {
            runResult.IsBusy = true;
            return;
        }

        try
        {
            //always go through the store's lock slot — otherwise a manually started run and the scheduled run could export the same order at the same time
            if (!await RunWithStoreLockAsync(store.Id, waitForRun, async () => await ExportStoreQueuesAsync(store, settings, runResult, checkedDivisions)))
                runResult.IsBusy = true;
        }
        finally
        {
            storeLock.Release();
        }
    }

    /// <summary>
    /// Exports everything that is due for one store — fresh orders, unfinished invoices, documents and refunds.
    /// Called while holding the store's lock slot.
    /// </summary>
    /// <param name="store">Store</param>
    /// <param name="settings">Exact Online settings of the store</param>
    /// <param name="runResult">Run result to count this run in</param>
    /// <param name="checkedDivisions">Divisions already checked this run — the pending "PaymentDirectDebit" → "PaymentOnline" check is skipped afterwards</param>
    protected virtual async Task ExportStoreQueuesAsync(Store store, ExactOnlineSettings settings, ExactRunResult runResult, ISet<string> checkedDivisions)
    {
        var lastDaysUtc = DateTime.UtcNow.AddDays(-30);
        var createdFromUtc = settings.ExportFromDateUtc > lastDaysUtc ? settings.ExportFromDateUtc : lastDaysUtc;

        //qualifying orders of the last 30 days are queued
        if (settings.ExportTrigger != ExportTrigger.Manual)
            await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, null, UploadSource.Scheduled);

        //detect refunds the export events missed
        await FindMissedRefundsAsync(store, settings, createdFromUtc);

        //connect once up front — every synced order gets undone/created under the same Exact division
        var connection = await CreateConnectionAsync(settings, store.Id);
        var utcNow = DateTime.UtcNow;
        foreach (var record in await _orderSyncService.GetDueAsync(store.Id, utcNow, 50))
        {
            runResult.Processed++;
            var source = (record.LastSource == UploadSource.Manual || record.LastSource == UploadSource.Bulk)
                ? record.LastSource
                : UploadSource.Scheduled;

            ExactUploadResult result;
            try
            {
                result = await ExportRecordAsync(record, null, settings, source, store, connection);
            }
            catch (Exception exception)
            {
                //a failure of one order must not stop the export of the other orders
                result = await FailUploadAsync(record, null, settings, exception.Message, exception.ToString(), ExactLogType.OrderUpload, true, null);
            }

            CountUploadResult(runResult, result);

            if (result.StopRun)
            {
                await LogMessageAsync(result.ErrorMessage ?? string.Empty);
                return;
            }
        }

        //invoices that started before and only got their next step now
        var finishError = await FinishOpenInvoicesAsync(store, settings, connection);
        if (!string.IsNullOrEmpty(finishError))
        {
            await LogMessageAsync(finishError);
            return;
        }

        //check the pending "PaymentDirectDebit" → "PaymentOnline" switch once per run and division
        var divisionKey = $"{ExactHttpClient.GetHash(settings.ClientId)}|{settings.Division}";
        if (checkedDivisions.Add(divisionKey))
        {
            var statusError = await CheckDocumentStatusAsync(settings, connection, runResult);
            if (!string.IsNullOrEmpty(statusError))
            {
                await LogMessageAsync(statusError);
                return;
            }
        }

        runResult.OrdersMarkedPaid += await RetryMarkOrdersPaidAsync(store.Id, settings);

        foreach (var record in await _orderSyncService.GetDueDocumentsAsync(store.Id, DateTime.UtcNow, 50))
        {
            try
            {
                var (sent, stop, stopMessage) = await SendDocumentAsync(record, null, settings, connection, false);
                if (sent)
                    runResult.DocumentsSent++;

                if (stop)
                {
                    await LogMessageAsync(stopMessage ?? string.Empty);
                    return;
                }
            }
            catch (Exception exception)
            {
                await FailDocumentAsync(record, null, settings, exception.Message, exception.ToString(), true);
            }
        }

        foreach (var refund in await _orderSyncService.GetDueRefundsAsync(store.Id, DateTime.UtcNow, 50))
        {
            try
            {
                var (refundCreated, stop) = await SendRefundAsync(refund, settings, connection, UploadSource.Scheduled);
                if (refundCreated == true)
                    runResult.RefundsCreated++;
                else if (refundCreated == false)
                    runResult.RefundsFailed++;

                if (stop)
                {
                    await LogMessageAsync(refund.LastError ?? string.Empty);
                    return;
                }
            }
            catch (Exception exception)
            {
                runResult.RefundsFailed++;
                await FailRefundAsync(refund, null, settings, exception.Message, exception.ToString(), true);
            }
        }
    }

    /// <summary>
    /// Re-checks a single order after an order event and queues its export if it qualifies; failures are logged.
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="trigger">Export trigger the plugin has to use</param>
    /// <param name="eventName">Name of the event being handled — used for the log message only</param>
    protected virtual async Task QueueOnEventAsync(Order? order, ExportTrigger trigger, string eventName)
    {
        if (order == null) return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(order.StoreId);
            if (settings.ExportTrigger != trigger || order.CreatedOnUtc < settings.ExportFromDateUtc
                || !await IsEnabledAndConfiguredAsync(settings, order.StoreId))
            {
                return;
            }

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (record == null)
            {
                //only qualifying orders become records — otherwise every order of the webshop would pile up as "skipped" rows
                if (GetExportBlocker(order, settings, UploadSource.Event) == null)
                    await _orderSyncService.GetOrCreateAsync(order, ExactSyncStatus.Pending, UploadSource.Event);

                return;
            }

            //a skipped order gets another chance as soon as it qualifies
            if (record.Status == ExactSyncStatus.Skipped && GetExportBlocker(order, settings, UploadSource.Event) == null)
            {
                record.Status = ExactSyncStatus.Pending;
                record.Attempts = 0;
                record.NextAttemptOnUtc = null;
                record.LastSource = UploadSource.Event;
                await _orderSyncService.UpdateAsync(record);
            }
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Queueing on {eventName} for order {order.Id} failed: {exception.Message}");
        }
    }

    #region Synchronization (exporting)

    /// <summary>
    /// Exports the received orders that are due to Exact Online
    /// </summary>
    /// <param name="storeId">Store identifier — pass null to synchronize all stores</param>
    /// <param name="waitForRun">Whether to wait for a run in progress on the same store to finish — manual runs pass true, the scheduled run false</param>
    public virtual async Task<ExactRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false)
    {
        var runResult = new ExactRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            runResult.Errors.Add(licenseError);
            return runResult;
        }

        //per run each division is checked once for the "PaymentDirectDebit" → "PaymentOnline" switch — checking it per batch would ask twice for the same divisional setting
        var checkedDivisions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            if (storeId.HasValue && store.Id != storeId.Value)
                continue;

            try
            {
                await ExportOrdersPerStoreAsync(store, runResult, waitForRun, checkedDivisions);
            }
            catch (Exception exception)
            {
                runResult.Errors.Add(store.Name + ": " + exception.Message);

                await _logger.ErrorAsync($"Exact Online synchronization in store {store.Id} ({store.Name}) failed.", exception);

                //no order is known at connection level — only the error itself counts
                var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(store.Id);
                await _logService.LogAsync(settings, store.Id, ExactLogType.Connection, ExactLogLevel.Error,
                    "Synchronization of store " + store.Name + " failed: " + exception.Message, exception.ToString(), 0);
            }
        }

        return runResult;
    }

    /// <summary>
    /// Exports a single order to Exact Online manually — also for orders that would normally be skipped
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>The order sync record and the upload result</returns>
    public virtual async Task<(ExactOrderSync? Record, ExactUploadResult Result)> ExportOrderManuallyAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order is null || order.Deleted)
            return (null, ErrorResult($"Order {orderId} not found."));

        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(order.StoreId);
        if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
            return (null, ErrorResult("The Exact Online plugin is disabled or not configured."));

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (null, ErrorResult(licenseError));

        var storeLock = GetStoreLock(order.StoreId);
        if (!await storeLock.WaitAsync(ExactOnlineDefaults.ManualRunWait))
            return (null, ErrorResult("Another synchronization is in progress. Please try again in a moment."));

        try
        {
            (ExactOrderSync? Record, ExactUploadResult Result) outcome = (null, ErrorResult("Another synchronization is in progress. Please try again in a moment."));
            //done in the scheduled run's lock slot — the scheduled run never uploads a second order in parallel
            await RunWithStoreLockAsync(order.StoreId, true, async () => outcome = await ExportOrderManuallyCoreAsync(orderId, settings));
            return outcome;
        }
        finally
        {
            storeLock.Release();
        }
    }

    #endregion
}
