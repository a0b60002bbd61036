/*
 * Stores and queries the per-order and per-refund Exact Online sync records, using a third
 * repository only to check the shop's own order state. Lookups return null or an empty list for a
 * zero id or a null or empty key array, without querying. The due-work queries filter by store,
 * status and a retry gate on NextAttemptOnUtc. They sort by order id or record id and take at most
 * batchSize rows, so a polling task gets a predictable batch. Updates stamp UpdatedOnUtc before
 * saving without publishing entity events, and GetOrCreateAsync inserts only after a lookup finds
 * nothing.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Persists order sync records and provides the queries used by the upload task.
/// </summary>
public class ExactOrderSyncService(
    IRepository<ExactOrderSync> orderSyncRepository, IRepository<ExactRefundSync> refundSyncRepository,
    IRepository<Order> orderRepository) : IExactOrderSyncService
{
    private readonly IRepository<ExactOrderSync> _orderSyncRepository = orderSyncRepository;
    private readonly IRepository<ExactRefundSync> _refundSyncRepository = refundSyncRepository;
    /// <summary>
    /// Only GetPaidNotMarkedAsync reads this, joining it to check that the shop order is not
    /// deleted and still unpaid.
    /// </summary>
    private readonly IRepository<Order> _orderRepository = orderRepository;

    /// <inheritdoc />
    public virtual async Task<ExactOrderSync> GetByOrderIdAsync(int orderId)
    {
        // An id of zero is treated as no order and short-circuits to null; otherwise the first
        // matching row is returned, or null.
        return orderId == 0
            ? null
            : await _orderSyncRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        // A null or empty array yields an empty list rather than an empty IN query; Contains
        // becomes an IN filter.
        return orderIds?.Length > 0
            ? await _orderSyncRepository.Table.Where(record => orderIds.Contains(record.OrderId)).ToListAsync()
            : [];
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactOrderSync>> GetByInvoiceIdsAsync(string[] invoiceIds)
    {
        return invoiceIds?.Length > 0
            ? await _orderSyncRepository.Table.Where(record => invoiceIds.Contains(record.InvoiceId)).ToListAsync()
            : [];
    }

    /// <inheritdoc />
    public virtual async Task<ExactOrderSync> GetByIdAsync(int id)
    {
        return id == 0 ? null : await _orderSyncRepository.GetByIdAsync(id);
    }

    /// <inheritdoc />
    public virtual async Task UpdateAsync(ExactOrderSync record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Stamping here keeps the UpdatedOnUtc ordering in SearchAsync current for every change
        // made through this method.
        record.UpdatedOnUtc = DateTime.UtcNow;

        await _orderSyncRepository.UpdateAsync(record, false);
    }

    /// <inheritdoc />
    public virtual async Task<IPagedList<ExactOrderSync>> SearchAsync(int? storeId = null,
        int? statusId = null, int? paymentStatusId = null, int? orderId = null, string invoiceText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _orderSyncRepository.Table;

        // Each filter applies only when its argument has a value, so calling with no arguments
        // returns all records.
        if (storeId.HasValue)
            query = query.Where(record => record.StoreId == storeId.Value);

        if (statusId.HasValue)
            query = query.Where(record => record.StatusId == statusId.Value);

        if (paymentStatusId.HasValue)
            query = query.Where(record => record.PaymentStatusId == paymentStatusId.Value);

        if (orderId.HasValue)
            query = query.Where(record => record.OrderId == orderId.Value);

        // Whitespace-only text is ignored. Trimmed text must equal InvoiceId exactly but need only
        // be a substring of InvoiceNumber, so "1234" also matches "INV-12345".
        if (!string.IsNullOrWhiteSpace(invoiceText))
        {
            var text = invoiceText.Trim();
            query = query.Where(record =>
                record.InvoiceId == text || record.InvoiceNumber.Contains(text));
        }

        // The Id tie-break keeps paging stable when timestamps are equal; the default pageSize of
        // int.MaxValue returns everything as one page.
        return await query.OrderByDescending(record => record.UpdatedOnUtc)
            .ThenByDescending(record => record.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // The table stores statuses as integer columns, so the enum values are cast to constants
        // for the query.
        const int pending = (int)ExactSyncStatus.Pending;
        const int failed = (int)ExactSyncStatus.Failed;

        // An unset NextAttemptOnUtc makes a record eligible at once. A value five minutes after
        // utcNow keeps it out until a later poll passes that time.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                (record.StatusId == pending || record.StatusId == failed) &&
                (!record.NextAttemptOnUtc.HasValue || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.OrderId)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // ExactStatusId is compared against plain integer constants here, not enum casts, so these
        // must match the values written elsewhere.
        const int uploaded = (int)ExactSyncStatus.Uploaded;
        const int invoice = (int)DocumentType.SalesInvoice;
        const int processed = 50;
        const int pending = (int)ExactDocumentStatus.Pending;
        const int failed = (int)ExactDocumentStatus.Failed;

        // Only uploaded sales invoices in the processed Exact state whose document step is pending
        // or failed qualify, behind the same retry gate.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                record.StatusId == uploaded && record.DocumentTypeId == invoice &&
                record.ExactStatusId == processed &&
                (record.DocumentStatusId == pending || record.DocumentStatusId == failed) &&
                (!record.NextAttemptOnUtc.HasValue || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.OrderId)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactOrderSync>> GetUnfinishedAsync(int storeId, DateTime utcNow, int batchSize)
    {
        const int uploaded = (int)ExactSyncStatus.Uploaded;
        const int invoice = (int)DocumentType.SalesInvoice;
        const int open = 20;

        // Unlike the other due queries, a record with no NextAttemptOnUtc is never returned here;
        // only scheduled rechecks whose time has come are picked up.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                record.StatusId == uploaded && record.DocumentTypeId == invoice &&
                record.ExactStatusId == open &&
                (record.NextAttemptOnUtc.HasValue && record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.OrderId)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactOrderSync>> GetByInvoiceNumbersAsync(int division,
        string[] invoiceNumbers)
    {
        // Invoice numbers match only within the given division, so the same number stored under
        // another division is not returned.
        return invoiceNumbers?.Length > 0
            ? await _orderSyncRepository.Table
                .Where(record => record.Division == division &&
                    invoiceNumbers.Contains(record.InvoiceNumber))
                .ToListAsync()
            : [];
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactOrderSync>> GetPaidNotMarkedAsync(int storeId,
        DateTime paidFromUtc, int batchSize)
    {
        const int uploaded = (int)ExactSyncStatus.Uploaded;
        const int paid = (int)ExactPaymentStatus.Paid;
        const int pending = (int)PaymentStatus.Pending;
        const int authorized = (int)PaymentStatus.Authorized;

        // The inner join drops sync rows with no matching order. A null PaidOnUtc fails the >=
        // comparison, so such rows are excluded. Rows are ordered and projected before Take, so
        // the batch is the lowest order ids.
        return await _orderSyncRepository.Table.Join(_orderRepository.Table, record => record.OrderId,
                order => order.Id, (record, order) => new { record, order })
            .Where(pair => pair.record.StoreId == storeId && pair.record.StatusId == uploaded &&
                pair.record.PaymentStatusId == paid && !pair.record.MarkedPaidOnUtc.HasValue &&
                pair.record.PaidOnUtc >= paidFromUtc && !pair.order.Deleted &&
                (pair.order.PaymentStatusId == pending || pair.order.PaymentStatusId == authorized))
            .OrderBy(pair => pair.record.OrderId)
            .Select(pair => pair.record)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<ExactOrderSync> GetOrCreateAsync(Order order,
        ExactSyncStatus initialStatus, UploadSource source)
    {
        ArgumentNullException.ThrowIfNull(order);

        // An existing record is returned as-is; initialStatus and source are then ignored and
        // nothing is updated.
        var record = await GetByOrderIdAsync(order.Id);
        if (record is not null)
            return record;

        var now = DateTime.UtcNow;

        // New records start with no payment or document progress and share one timestamp for
        // created and updated.
        record = new ExactOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = initialStatus,
            PaymentStatus = ExactPaymentStatus.None,
            DocumentStatus = ExactDocumentStatus.None,
            LastSource = source,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        try
        {
            // The insert can fail if another worker created the same order's record first; the
            // catch reloads instead of failing.
            await _orderSyncRepository.InsertAsync(record, false);
        }
        catch
        {
            // A unique-key violation means another worker created the record concurrently.
            record = await GetByOrderIdAsync(order.Id);
            // Any exception from the insert lands here; if the reload still finds nothing, a
            // NopException naming the order replaces the original error.
            return record ?? throw new NopException(FormattableString.Invariant(
                $"Could not create or load the Exact Online sync record for order {order.Id}."));
        }

        return record;
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactRefundSync>> GetRefundsByOrderIdAsync(int orderId)
    {
        // Zero yields an empty list rather than null, unlike GetByOrderIdAsync.
        return orderId == 0
            ? []
            : await _refundSyncRepository.Table.Where(record => record.OrderId == orderId)
                .OrderBy(record => record.Id)
                .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds)
    {
        return orderIds?.Length > 0
            ? await _refundSyncRepository.Table.Where(record => orderIds.Contains(record.OrderId))
                .OrderBy(record => record.Id)
                .ToListAsync()
            : [];
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactRefundSync>> GetRefundsByCreditNoteIdsAsync(string[] creditNoteIds)
    {
        return creditNoteIds?.Length > 0
            ? await _refundSyncRepository.Table
                .Where(record => creditNoteIds.Contains(record.CreditNoteId))
                .ToListAsync()
            : [];
    }

    /// <inheritdoc />
    public virtual async Task<ExactRefundSync> GetRefundByIdAsync(int id)
    {
        // Mirrors GetByIdAsync for refunds: zero returns null without a database call.
        return id == 0 ? null : await _refundSyncRepository.GetByIdAsync(id);
    }

    /// <inheritdoc />
    public virtual async Task InsertRefundAsync(ExactRefundSync refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        // No timestamps are set here, so the caller must fill CreatedOnUtc and UpdatedOnUtc before
        // inserting.
        await _refundSyncRepository.InsertAsync(refund, false);
    }

    /// <inheritdoc />
    public virtual async Task UpdateRefundAsync(ExactRefundSync refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        // Stamped the same way as UpdateAsync, so refund edits also record their time.
        refund.UpdatedOnUtc = DateTime.UtcNow;

        await _refundSyncRepository.UpdateAsync(refund, false);
    }

    /// <inheritdoc />
    public virtual async Task<IList<ExactRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow,
        int batchSize)
    {
        const int pending = (int)ExactSyncStatus.Pending;
        const int failed = (int)ExactSyncStatus.Failed;

        // Same pending-or-failed retry gate as GetDueAsync, but sorted by record id because one
        // order can have several refunds.
        return await _refundSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                (record.StatusId == pending || record.StatusId == failed) &&
                (!record.NextAttemptOnUtc.HasValue || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }
}
