/*
 * Exports queued refund tracking records to Exact and finds refunds that were booked in the shop
 * without a tracking record. SendRefundAsync checks the order, its uploaded mapping, the settings
 * and the division, then hands the record to the credit entry or the credit note sender depending
 * on the mapping's document type. Records that fail these checks are either skipped or postponed.
 * FindMissedRefundsAsync pages through refunded or cancelled orders and uses GetMissedRefund to
 * compare each order's refunded amount or cancellation with its tracking records. Any gap becomes
 * an Abandoned record through AddMissedRefundAsync, with a log entry and an order note.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Exact Online integration service
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    /// <summary>
    /// Every early exit here returns (null, false); only the senders called at the end decide
    /// Handled and DataChanged.
    /// </summary>
    protected virtual async Task<(bool? Handled, bool DataChanged)> SendRefundAsync(ExactRefundSync refund,
        ExactOnlineSettings settings, ExactConnection connection, UploadSource source)
    {
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
        if (order == null)
        {
            await SkipRefundAsync(refund, null, settings, "Order no longer exists.");
            return (null, false);
        }

        var record = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);
        // A record that already has a CreditNoteId goes straight to completion, ahead of the
        // settings and division checks below.
        if (record != null && !string.IsNullOrWhiteSpace(refund.CreditNoteId))
            return await CompleteKnownCreditNoteAsync(refund, record, order, settings, connection);

        // The property pattern also matches a null record, so a missing mapping and a mapping in
        // any status other than Uploaded both enter this block.
        if (record is not { Status: ExactSyncStatus.Uploaded } || string.IsNullOrWhiteSpace(record.InvoiceId))
        {
            if (record is not null)
            {
                // A local row without an Exact invoice waits while its upload is still pending or failed
                if (record.Status is ExactSyncStatus.Pending or ExactSyncStatus.Failed)
                {
                    refund.LastError = "Waiting for the sales invoice sync to finish.";
                    // The record is postponed by ten minutes instead of skipped, so it is retried
                    // once the invoice upload settles.
                    refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(10);
                    await _orderSyncService.UpdateRefundAsync(refund);
                    return (null, false);
                }
            }

            // A voided mapping gets the cancellation reason; a missing mapping or any other status
            // gets the generic reason.
            await SkipRefundAsync(refund, order, settings, record?.Status == ExactSyncStatus.Voided
                ? "The order was cancelled before Exact accepted the sales invoice."
                : "The sales invoice was not synchronized.");

            return (null, false);
        }

        // A void is a cancellation — gated by VoidCancelledOrders, not SyncRefunds: the refund type
        // alone tells the two apart. Manual queue actions bypass merchant preferences deliberately
        var preferenceEnabled = refund.RefundType == ExactRefundType.Void
            ? settings.VoidCancelledOrders
            : settings.SyncRefunds;

        if (!preferenceEnabled && source != UploadSource.Manual)
        {
            await SkipRefundAsync(refund, order, settings,
                refund.RefundType == ExactRefundType.Void
                    ? "Void synchronization is disabled in the plugin settings."
                    : "Refund synchronization is disabled in the plugin settings.");

            return (null, false);
        }

        // The credit note must not be written to a different Exact division than the one holding the invoice
        if (record.Division > 0 && connection.Division > 0 && record.Division != connection.Division)
        {
            await SkipRefundAsync(refund, order, settings,
                $"Invoice {record.InvoiceNumber} belongs to division {record.Division}, but the stored Exact token is connected to division {connection.Division}.");

            return (null, false);
        }

        // All of the order's tracking records are passed on, so the senders can see the refunds
        // booked earlier.
        var orderRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
        return record.DocumentType == DocumentType.SalesEntry
            ? await SendCreditEntryAsync(refund, record, order, settings, connection, orderRefunds)
            : await SendCreditNoteAsync(refund, record, order, settings, connection, orderRefunds);
    }

    /// <summary>
    /// Matches the missing refund records with the refunded amount and the missing void
    /// </summary>
    protected static (ExactRefundType RefundType, decimal Amount, string Reason)? GetMissedRefund(Order order, ExactOrderSync record,
        IList<ExactRefundSync> orderRefunds, bool cancellation)
    {
        // For a cancellation, a void is needed unless any void record exists, whatever its status,
        // or a full refund that was not skipped.
        if (cancellation)
        {
            var alreadyHandled = orderRefunds.Any(refund => refund.RefundType == ExactRefundType.Void)
                || orderRefunds.Any(refund => refund.RefundType == ExactRefundType.Full && refund.Status != ExactRefundStatus.Skipped);

            // The void amount is the invoice total stored on the mapping.
            return alreadyHandled ? null : (ExactRefundType.Void, record.InvoiceTotal, "Void");
        }

        // Voids do not count towards the refunded amount
        var bookedRefunds = orderRefunds.Where(refund => refund.RefundType != ExactRefundType.Void).ToList();
        // Example: RefundedAmount 50.00 with booked refunds of 30.00 gives a gap of 20.00, rounded
        // to two decimals away from zero.
        var result = Math.Round(order.RefundedAmount - bookedRefunds.Sum(refund => refund.Amount), 2, MidpointRounding.AwayFromZero);
        // A zero or negative gap means the booked refunds already cover the refunded amount.
        if (result <= 0)
            return null;

        // The gap counts as full only when nothing was booked before and it reaches the order
        // total within half a cent; for example, a total of 100.00 refunded in one go is Full,
        // while 60.00 is Partial.
        var refundType = bookedRefunds.Count == 0 && result >= order.OrderTotal - 0.005m
            ? ExactRefundType.Full
            : ExactRefundType.Partial;

        return (refundType, result,
            $"Missed refund: nopCommerce RefundedAmount is {order.RefundedAmount:0.00}, the recorded refunds are {bookedRefunds.Sum(refund => refund.Amount):0.00}");
    }

    protected virtual async Task AddMissedRefundAsync(Order order, ExactOnlineSettings settings, ExactRefundType refundType,
        decimal amount, string reason)
    {
        var now = DateTime.UtcNow;
        // The record is stored as Abandoned rather than Pending, so it documents the gap;
        // EnsureMaximumLength caps the reason at 4000 characters.
        var refund = new ExactRefundSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            RefundType = refundType,
            Status = ExactRefundStatus.Abandoned,
            Amount = Math.Round(amount, 4),
            LastError = CommonHelper.EnsureMaximumLength(reason + ". The refund was recorded directly on the order, the plugin did not export it to Exact", 4000),
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        await _orderSyncService.InsertRefundAsync(refund);

        await _logService.LogAsync(settings, order.StoreId, ExactLogType.CreditNote, ExactLogLevel.Warning,
            $"{DescribeRefund(refund, order)}. {refund.LastError}", null, order.Id);

        await AddOrderNoteAsync(order.Id, $"{DescribeRefund(refund, order)}. {refund.LastError}");
    }

    protected virtual async Task FindMissedRefundsAsync(Nop.Core.Domain.Stores.Store store, ExactOnlineSettings settings,
        DateTime createdFromUtc)
    {
        // With both options off there is nothing to search for.
        if (!settings.SyncRefunds && !settings.VoidCancelledOrders)
            return;

        // Payment statuses: 35 Partially Refunded, 40 Refunded. Order status: 40 Cancelled
        var searches = new List<(List<int> OrderStatusIds, List<int> PaymentStatusIds)>();
        // Each enabled option adds one search: refunded payment statuses, or the cancelled order
        // status.
        if (settings.SyncRefunds)
            searches.Add((null, new List<int> { 35, 40 }));
        if (settings.VoidCancelledOrders)
            searches.Add((new List<int> { 40 }, null));

        foreach (var (orderStatusIds, paymentStatusIds) in searches)
        {
            // Pages of 200 orders are read until HasNextPage is false.
            for (var pageIndex = 0; ; pageIndex++)
            {
                var orders = await _orderService.SearchOrdersAsync(store.Id, createdFromUtc: createdFromUtc,
                    osIds: orderStatusIds, psIds: paymentStatusIds,
                    pageIndex: pageIndex, pageSize: 200, getOnlyTotalCount: false);

                var orderIds = orders.Select(order => order.Id).ToArray();
                // Keying by OrderId expects one mapping per order, since ToDictionary throws on
                // duplicate keys.
                var records = (await _orderSyncService.GetByOrderIdsAsync(orderIds)).ToDictionary(record => record.OrderId);
                // The lookup yields an empty list for orders that have no tracking records.
                var refunds = (await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);

                foreach (var order in orders)
                {
                    // Only orders whose invoice reached Exact can have a missed refund or void.
                    if (!records.TryGetValue(order.Id, out var record)
                        || record.Status != ExactSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
                    {
                        continue;
                    }

                    // The cancellation search is the one built without payment status ids.
                    var cancellation = paymentStatusIds is null;
                    // This first check uses the batch-loaded records, so the per-order reads below
                    // happen only for likely gaps.
                    if (GetMissedRefund(order, record, refunds[order.Id].ToList(), cancellation) is null)
                        continue;

                    // A refund which was just recorded by nopCommerce is usually already being exported
                    if ((await _orderService.GetOrderNotesByOrderIdAsync(order.Id))
                        .Any(note => note.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-10)))
                    {
                        continue;
                    }

                    // Read the refunds again, they may have been recorded in the meantime
                    if (GetMissedRefund(order, record, await _orderSyncService.GetRefundsByOrderIdAsync(order.Id), cancellation) is { } missed)
                        await AddMissedRefundAsync(order, settings, missed.RefundType, missed.Amount, missed.Reason);
                }

                // Ends the paging for this search; the next search, if any, starts again from page
                // zero.
                if (!orders.HasNextPage)
                    break;
            }
        }
    }
}
