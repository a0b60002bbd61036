/*
 * Updates an order's local sync record from what Exact reports and keeps the cursors used for
 * change polling. Invoice and payment results are written to the record and saved through the
 * order sync service; reaching the processed invoice status also resets retry state and requeues
 * skipped refunds. Cursors are read from the state store, and when none is stored one is requested
 * from Exact. Failed requests are counted in a static dictionary shared by every service instance
 * in the process.
 */
using System.Collections.Concurrent;
using System.Globalization;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Represents the Exact Online service that syncs orders, invoices, payments, and webhooks.
    /// </summary>
    public partial class ExactOnlineService : IExactOnlineService
    {
        #region Fields

        /// <summary>
        /// Static, so one semaphore per int key is shared by all service instances.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _refundLocks = new();
        /// <summary>
        /// Counts failed timestamp lookups per setting key; the count is removed once a timestamp
        /// is stored.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _timestampRetryCounts = new();

        #endregion

        #region Methods

        protected virtual async Task<bool> ApplyInvoiceStatusAsync(ExactOrderSync record, ExactSalesInvoice invoice, ExactOnlineSettings settings)
        {
            // Snapshot of the fields ApplyInvoice may change, used below to decide whether
            // anything must be saved.
            var initialStatusId = record.ExactStatusId;
            var initialInvoice = record.InvoiceNumber;
            var initialTotal = record.InvoiceTotal;
            var initialDocId = record.DocumentId;

            ApplyInvoice(record, invoice);
            // True only on the transition into the processed status, not when the record was
            // already processed.
            var processedNow = initialStatusId != ExactOnlineDefaults.InvoiceStatusProcessed && record.ExactStatusId == ExactOnlineDefaults.InvoiceStatusProcessed;
            // Returns false without a database write when the invoice changed nothing.
            if (!processedNow && initialStatusId == record.ExactStatusId && initialInvoice == record.InvoiceNumber && initialTotal == record.InvoiceTotal && initialDocId == record.DocumentId)
                return false;

            if (processedNow)
            {
                record.NextAttemptOnUtc = null;
                record.Attempts = 0;
                record.LastError = null;
                // Document delivery is queued only for sales invoices that have not started it,
                // and only when emailing or adding to order notes is enabled.
                if (record.DocumentType == DocumentType.SalesInvoice && record.DocumentStatus == ExactDocumentStatus.None && (settings.SendInvoiceEmail || settings.AddInvoiceToOrderNotes))
                    record.DocumentStatus = ExactDocumentStatus.Pending;
                if (record.PaymentStatus == ExactPaymentStatus.None)
                    record.PaymentStatus = ExactPaymentStatus.Open;
            }

            await _orderSyncService.UpdateAsync(record);

            if (processedNow)
            {
                // Runs after the save, so the requeued refunds see the order already processed.
                await RequeueSkippedRefundsAsync(record.OrderId);
                await _logService.LogAsync(settings, record.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Success,
                    $"Order #{record.OrderId} processed as invoice {record.InvoiceNumber}.", null, record.OrderId, null);
            }

            return true;
        }

        protected virtual async Task<bool> ApplyPaymentStatusAsync(ExactOrderSync record, bool paid, DateTime? paidOnUtc, ExactOnlineSettings settings)
        {
            // Voided records are never changed and report false.
            if (record.Status == ExactSyncStatus.Voided)
                return false;

            if (!paid)
            {
                // An unpaid result moves any other payment status back to open; the method still
                // returns false.
                if (record.PaymentStatus != ExactPaymentStatus.Open)
                {
                    record.PaymentStatus = ExactPaymentStatus.Open;
                    await _orderSyncService.UpdateAsync(record);
                }

                return false;
            }

            if (record.PaymentStatus != ExactPaymentStatus.Paid)
            {
                record.PaymentStatus = ExactPaymentStatus.Paid;
                // The paid date is set only on the first move to paid; without a date from Exact
                // the current UTC time is used.
                record.PaidOnUtc = paidOnUtc ?? DateTime.UtcNow;
                await _orderSyncService.UpdateAsync(record);
            }

            // Called on every paid result, even when the record was already paid, so its outcome
            // alone decides the return value.
            var marked = await TryMarkOrderPaidAsync(record, settings);
            return marked;
        }

        protected virtual async Task<long?> GetSyncTimestampAsync(string settingKey, ExactConnection connection, string endPoint)
        {
            var value = await _stateService.GetValueAsync(settingKey, 0, false);
            // Only a positive stored value is used; zero or unparsable text asks Exact again.
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var storedTimestamp) && storedTimestamp > 0)
                return storedTimestamp;

            var resolved = await _exactHttpClient.GetSyncTimestampAsync(connection, endPoint, DateTime.UtcNow.AddDays(-ExactOnlineDefaults.StatusCheckInitialDays));

            if (!resolved.HasValue)
            {
                // Example with SyncTimestampAttempts at 3: the first two failures return null, and
                // the third stores 1 as the cursor.
                var retries = _timestampRetryCounts.AddOrUpdate(settingKey, 1, (_, count) => count + 1);
                if (retries < ExactOnlineDefaults.SyncTimestampAttempts)
                    return null;

                resolved = 1;
            }

            _timestampRetryCounts.TryRemove(settingKey, out _);
            // Persisted so later runs read the cursor from the store instead of asking Exact.
            await _stateService.SetValueAsync(settingKey, resolved.Value.ToString(CultureInfo.InvariantCulture), 0);
            return resolved;
        }

        #endregion
    }
}
