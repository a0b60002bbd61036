/*
 * Walks the requested orders in sequence and changes each order's sync row through _syncService.
 * Settings and the enabled check are loaded once per store and reused for the rest of the run.
 * Uploaded orders with an invoice take a separate branch that only resets document and refund
 * retries. Other orders are skipped if voided with an invoice or blocked by GetExportBlocker; the
 * rest are set to Pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Tax;
using Nop.Web.Framework.Infrastructure.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    /// <summary>Queues the given orders for upload again, one order after the other.</summary>
    public async Task<(int Queued, int AlreadyQueued)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        // A null list counts as empty, and ids of zero or below and duplicates are dropped, so [4,
        // 4, 0, -1, 7] becomes [4, 7]. Remaining is counted against this cleaned array.
        var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();
        if (!ids.Any()) return (0, 0);

        var processed = 0;
        // store id -> (settings, enabled): cache the settings/enabled lookup per store for the whole run.
        var storeCache = new Dictionary<int, (ExactOnlineSettings Settings, bool Enabled)>();

        // Ids with no matching order never raise processed, so they end up in Remaining.
        var orders = await _orderService.GetOrdersByIdsAsync(ids);
        foreach (var order in orders)
        {
            if (!storeCache.TryGetValue(order.StoreId, out var store))
            {
                var storeSettings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(order.StoreId);
                store = (storeSettings, await IsEnabledAndConfiguredAsync(storeSettings, order.StoreId));
                storeCache[order.StoreId] = store;
            }
            // Orders of a store that is not enabled and configured are left untouched and count as
            // remaining.
            if (!store.Enabled) continue;

            var sync = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // Already uploaded with an invoice: only the follow-up steps are re-armed.
            // - A failed or abandoned document step gets a fresh attempt.
            // - A draft invoice (DocumentType 0, ExactStatusId 20) with an error and no scheduled
            //   attempt is scheduled again for finalizing.
            if (sync?.Status == ExactSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(sync.InvoiceId))
            {
                // An uploaded order counts as processed only if at least one step was actually
                // reset.
                var rearmed = false;
                if (sync.DocumentStatus == ExactDocumentStatus.Failed || sync.DocumentStatus == ExactDocumentStatus.Abandoned)
                {
                    sync.DocumentStatus = ExactDocumentStatus.Pending;
                    // Attempts go back to zero and the schedule is cleared so the step gets a full
                    // new retry window instead of staying at its exhausted count.
                    sync.Attempts = 0;
                    sync.NextAttemptOnUtc = null;
                    sync.LastSource = source;
                    await _orderSyncService.UpdateAsync(sync);
                    rearmed = true;
                }

                if (sync.DocumentType == 0 && sync.ExactStatusId == ExactOnlineDefaults.InvoiceStatusOpen && store.Settings.FinalizeInvoices &&
                    !sync.NextAttemptOnUtc.HasValue && !string.IsNullOrWhiteSpace(sync.LastError))
                {
                    sync.Attempts = 0;
                    // Setting the time to now makes the finalize attempt due at once rather than
                    // leaving it unscheduled.
                    sync.NextAttemptOnUtc = DateTime.UtcNow;
                    await _orderSyncService.UpdateAsync(sync);
                    rearmed = true;
                }

                // Failed, abandoned or skipped refunds of the order are queued again.
                var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                foreach (var refund in refunds)
                {
                    if (refund.Status != ExactRefundStatus.Failed && refund.Status != ExactRefundStatus.Abandoned && refund.Status != ExactRefundStatus.Skipped)
                        continue;

                    refund.Status = ExactRefundStatus.Pending;
                    refund.Attempts = 0;
                    refund.NextAttemptOnUtc = null;
                    await _orderSyncService.UpdateRefundAsync(refund);
                    rearmed = true;
                }

                if (rearmed) processed++;

                // This continue keeps an uploaded order from falling through and being set back to
                // Pending, which would upload it again.
                continue;
            }
            // Because && binds tighter than ||, the order is skipped when it is voided with an
            // invoice, or whenever an export blocker is reported.
            if (sync?.Status == ExactSyncStatus.Voided && !string.IsNullOrWhiteSpace(sync.InvoiceId) ||
                GetExportBlocker(order, store.Settings, source) is not null) continue;
            // Creates a sync row only when none exists; an existing row is reused.
            sync ??= await _orderSyncService.GetOrCreateAsync(order, ExactSyncStatus.Pending, source);
            // Abandoned + Skipped must be reactivatable: otherwise
            // some rows never get through.
            if (sync.Status == ExactSyncStatus.Abandoned || sync.Status == ExactSyncStatus.Skipped)
                sync.Attempts = 0; // fresh attempt window — the backlog explicitly asks again
            // Every status that reaches this point, including Failed, is forced to Pending with no
            // scheduled time.
            sync.Status = ExactSyncStatus.Pending;
            sync.NextAttemptOnUtc = null;
            sync.LastSource = source;
            await _orderSyncService.UpdateAsync(sync);
            processed++;
        }

        // For example, 5 cleaned ids with 3 queued returns (3, 2).
        return (processed, ids.Length - processed);
    }
}
