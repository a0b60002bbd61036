/*
 * Checks the plugin's data services against the database that TestServices sets up: the migrated
 * schema, order and refund sync records, tax mappings, per-store state and tokens, the integration
 * log and cache keys. Orders are inserted directly through OrderAsync, so the sync services have
 * real order rows with a store and a payment status to work with.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

public class DataLayerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets fresh services, and
    /// Dispose releases them afterwards.
    /// </summary>
    private readonly TestServices _services = new();

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Store 1 and a pending payment are the defaults; the tests change only these two fields.
    /// </summary>
    private Task<Order> OrderAsync(int storeId = 1, PaymentStatus status = PaymentStatus.Pending) =>
        _services.InsertAsync(new Order { StoreId = storeId, PaymentStatus = status, CreatedOnUtc = DateTime.UtcNow, CustomOrderNumber = "x" });

    [Fact]
    public async Task Migrations_create_the_plugin_tables_with_the_unique_order_index()
    {
        // Assert.Subset passes when every expected table and both indexes are among the schema
        // names; extra names are allowed.
        var names = await _services.SchemaNamesAsync();
        Assert.Subset(names, new HashSet<string> { "ExactOrderSync", "ExactRefundSync", "ExactLog", "ExactTaxMapping",
            "ExactOnlineState", "IX_ZENDATRA_EXO_OrderSync_OrderId", "IX_ZENDATRA_EXO_State_Name_StoreId" });

        var service = _services.Get<IExactOrderSyncService>();
        var order = await OrderAsync();
        // Two calls for the same order return the same record. The second call's source does not
        // replace the first, so LastSource stays Event.
        var first = await service.GetOrCreateAsync(order, ExactSyncStatus.Pending, UploadSource.Event);
        var second = await service.GetOrCreateAsync(order, ExactSyncStatus.Failed, UploadSource.Manual);
        Assert.Equal(first.Id, second.Id);
        Assert.Equal(UploadSource.Event, second.LastSource);
    }

    [Fact]
    public async Task Sync_records_are_stored_with_their_enums_and_found_by_search_and_paging()
    {
        var service = _services.Get<IExactOrderSyncService>();
        for (var i = 0; i < 5; i++)
        {
            // Orders 0 to 2 go to store 1 and orders 3 and 4 to store 2. Only order 0 is then
            // marked Uploaded, which leaves two pending records in store 1.
            var record = await service.GetOrCreateAsync(await OrderAsync(storeId: i < 3 ? 1 : 2), ExactSyncStatus.Pending, UploadSource.Scheduled);
            record.Status = i == 0 ? ExactSyncStatus.Uploaded : ExactSyncStatus.Pending;
            record.DocumentType = DocumentType.SalesEntry;
            // The D4 format pads i to four digits after the prefix, giving 20260000 to 20260004.
            record.InvoiceNumber = $"2026{i:D4}";
            await service.UpdateAsync(record);
        }

        // Called with store 0, the lookup still finds the store-1 record with that number.
        var reloaded = await service.GetByInvoiceNumbersAsync(0, ["20260000"]);
        Assert.Equal(DocumentType.SalesEntry, reloaded.Single().DocumentType);
        Assert.Equal(UploadSource.Scheduled, reloaded.Single().LastSource);

        // There are two pending records in store 1 and the page size is 1. Page 0 reports a next
        // page and page 1 is the last.
        var page = await service.SearchAsync(storeId: 1, statusId: (int)ExactSyncStatus.Pending, pageIndex: 0, pageSize: 1);
        Assert.Equal(2, page.TotalCount);
        Assert.True(page.HasNextPage);
        Assert.False((await service.SearchAsync(storeId: 1, statusId: (int)ExactSyncStatus.Pending, pageIndex: 1, pageSize: 1)).HasNextPage);
        // Only the store-2 record numbered 20260004 matches this text.
        Assert.Single(await service.SearchAsync(invoiceText: "20260004"));
        // The two pending store-1 records are due. The uploaded one is not.
        Assert.Equal(2, (await service.GetDueAsync(1, DateTime.UtcNow, 10)).Count);
    }

    [Fact]
    public async Task Due_records_wait_for_their_next_attempt_and_paid_not_marked_follows_the_paid_date()
    {
        var service = _services.Get<IExactOrderSyncService>();
        // Both failed records are in store 1. The one whose next attempt is an hour ahead is
        // skipped; the one with no next attempt set is due.
        var waiting = await service.GetOrCreateAsync(await OrderAsync(), ExactSyncStatus.Failed, UploadSource.Scheduled);
        waiting.NextAttemptOnUtc = DateTime.UtcNow.AddHours(1);
        await service.UpdateAsync(waiting);
        var due = await service.GetOrCreateAsync(await OrderAsync(), ExactSyncStatus.Failed, UploadSource.Scheduled);
        Assert.Equal([due.Id], (await service.GetDueAsync(1, DateTime.UtcNow, 10)).Select(r => r.Id));

        var paidLongAgo = await service.GetOrCreateAsync(await OrderAsync(), ExactSyncStatus.Uploaded, UploadSource.Scheduled);
        var paidNow = await service.GetOrCreateAsync(await OrderAsync(), ExactSyncStatus.Uploaded, UploadSource.Scheduled);
        var paidInStore = await service.GetOrCreateAsync(await OrderAsync(status: PaymentStatus.Paid), ExactSyncStatus.Uploaded, UploadSource.Scheduled);
        // All three are marked paid in their sync record. The first was paid 30 days ago, before
        // the 7-day cutoff below. The third's order is already Paid in the store.
        foreach (var (record, paidOn) in new[] { (paidLongAgo, DateTime.UtcNow.AddDays(-30)), (paidNow, DateTime.UtcNow), (paidInStore, DateTime.UtcNow) })
        {
            record.PaymentStatus = ExactPaymentStatus.Paid;
            record.PaidOnUtc = paidOn;
            await service.UpdateAsync(record);
        }

        // Only paidNow qualifies: it is paid after the cutoff and its order is not yet paid in the
        // store.
        var found = await service.GetPaidNotMarkedAsync(1, DateTime.UtcNow.AddDays(-7), 10);
        Assert.Equal([paidNow.Id], found.Select(r => r.Id));
    }

    [Fact]
    public async Task Refund_records_keep_their_type_and_are_due_when_pending()
    {
        var service = _services.Get<IExactOrderSyncService>();
        var order = await OrderAsync();
        // The void refund is pending and carries an amount; the partial one is already created
        // with a credit note id.
        await service.InsertRefundAsync(new ExactRefundSync { OrderId = order.Id, StoreId = 1, Status = ExactRefundStatus.Pending,
            RefundType = ExactRefundType.Void, Amount = 12.5m, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
        await service.InsertRefundAsync(new ExactRefundSync { OrderId = order.Id, StoreId = 1, Status = ExactRefundStatus.Created,
            RefundType = ExactRefundType.Partial, CreditNoteId = "cn-1", CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });

        // Only the pending refund is due, and its type and amount come back unchanged.
        var due = Assert.Single(await service.GetDueRefundsAsync(1, DateTime.UtcNow, 10));
        Assert.Equal(ExactRefundType.Void, due.RefundType);
        Assert.Equal(12.5m, due.Amount);
        // Both refunds belong to the order; the credit note lookup finds only the one with cn-1.
        Assert.Equal(2, (await service.GetRefundsByOrderIdAsync(order.Id)).Count);
        Assert.Single(await service.GetRefundsByCreditNoteIdsAsync(["cn-1"]));
    }

    [Fact]
    public async Task Tax_mapping_prefers_the_most_specific_match_and_sees_new_mappings()
    {
        var service = _services.Get<IExactTaxMappingService>();
        // A mapping with only a VAT code and CustomerType.Any acts as the fallback. Resolving
        // before the inserts below, and again after them, shows that new mappings are seen.
        await service.InsertAsync(new ExactTaxMapping { VatCode = "ANY", CustomerType = CustomerType.Any });
        Assert.Equal("ANY", (await service.ResolveAsync(1, 5, isBusiness: true)).VatCode);

        await service.InsertAsync(new ExactTaxMapping { CountryId = 5, CustomerType = CustomerType.Consumer, VatCode = "OSS-BE" });
        await service.InsertAsync(new ExactTaxMapping { CountryId = 5, StoreId = 2, CustomerType = CustomerType.Business, VatCode = "ICL" });

        // Store 1, country 5, consumer picks OSS-BE. A business in store 1 falls back to ANY,
        // because ICL is limited to store 2. Store 2, country 5, business picks ICL. Country 6 has
        // no mapping and gets ANY.
        Assert.Equal("OSS-BE", (await service.ResolveAsync(1, 5, isBusiness: false)).VatCode);
        Assert.Equal("ANY", (await service.ResolveAsync(1, 5, isBusiness: true)).VatCode);
        Assert.Equal("ICL", (await service.ResolveAsync(2, 5, isBusiness: true)).VatCode);
        Assert.Equal("ANY", (await service.ResolveAsync(2, 6, isBusiness: false)).VatCode);
    }

    [Fact]
    public async Task State_values_and_tokens_are_kept_per_store_with_the_shared_value_as_fallback()
    {
        var state = _services.Get<IExactOnlineStateService>();
        // The shared tokens for store 0 are saved first, so store 3, which has none of its own,
        // can fall back to them.
        await state.SaveTokensAsync(0, "shared", "access-0", null);

        // A value saved without a store id is the shared one.
        await state.SetValueAsync("Some.Value", 42);
        await state.SetValueAsync("Some.Value", 7, storeId: 2);
        // The lookup ignores case: "some.value" finds "Some.Value".
        Assert.Equal(7, await state.GetValueAsync<int>("some.value", 2));
        // Store 3 gets the shared 42 only when loadSharedValueIfNotFound is set; otherwise it gets
        // the default 0.
        Assert.Equal(42, await state.GetValueAsync<int>("Some.Value", 3, loadSharedValueIfNotFound: true));
        Assert.Equal(0, await state.GetValueAsync<int>("Some.Value", 3));

        var expires = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc);
        await state.SaveTokensAsync(2, "refresh-2", "access-2", expires);
        // Store 2 has its own tokens, so it reports 2. Store 3 falls back to the shared tokens and
        // reports 0.
        Assert.Equal(2, await state.GetTokenStoreIdAsync(2));
        Assert.Equal(0, await state.GetTokenStoreIdAsync(3));
        Assert.Equal(("refresh-2", "access-2", expires), await state.GetTokensAsync(2));
        Assert.Equal("shared", (await state.GetTokensAsync(3)).RefreshToken);

        // Once its tokens are deleted, store 2 falls back to the shared ones, so it reports 0.
        await state.DeleteTokensAsync(2);
        Assert.Equal(0, await state.GetTokenStoreIdAsync(2));
    }

    [Fact]
    public async Task Log_mode_decides_what_is_written_and_old_rows_are_removed_after_the_retention_days()
    {
        var log = _services.Get<IExactLogService>();
        // In WarningsAndErrors mode with ten retention days, the success message below is expected
        // not to be written.
        var settings = new ExactOnlineSettings { LogMode = IntegrationLogMode.WarningsAndErrors, LogRetentionDays = 10 };
        await _services.Get<ISettingService>().SaveSettingAsync(settings);

        await log.LogAsync(settings, 1, ExactLogType.OrderUpload, ExactLogLevel.Success, "skipped");
        await log.LogAsync(settings, 1, ExactLogType.OrderUpload, ExactLogLevel.Warning, "kept", orderId: 9, sku: "SKU-1");
        // This row is inserted directly, so the log mode does not apply. At 11 days old it is past
        // the 10-day retention.
        await _services.InsertAsync(new ExactLog { StoreId = 1, LogType = ExactLogType.Connection, LogLevel = ExactLogLevel.Error,
            Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-11) });

        // Two rows are expected: the warning and the old error.
        Assert.Equal(2, (await log.SearchAsync()).TotalCount);
        // The message "kept" does not contain SKU, so the warning is matched through its sku
        // value.
        var kept = Assert.Single(await log.SearchAsync(logLevelId: (int)ExactLogLevel.Warning, searchText: "SKU"));
        Assert.Equal(ExactLogType.OrderUpload, kept.LogType);

        // No settings are passed, so the retention saved at the start applies. The 11-day row goes
        // and the warning stays.
        await log.DeleteOldRecordsAsync();
        Assert.Equal(["kept"], (await log.SearchAsync()).Select(l => l.Message));
    }

    [Fact]
    public void Cache_keys_keep_their_parameters()
    {
        var cache = _services.Get<IStaticCacheManager>();
        // The keys differ only in the e-mail, so they must differ, which shows the e-mail is part
        // of the key. The key also starts with the plugin's prefix.
        var first = cache.PrepareKeyForDefaultCache(ExactCacheKeys.AccountIdCacheKey, "hash", 1, "a@example.com");
        var second = cache.PrepareKeyForDefaultCache(ExactCacheKeys.AccountIdCacheKey, "hash", 1, "b@example.com");
        Assert.NotEqual(first.Key, second.Key);
        Assert.StartsWith(ExactCacheKeys.ExactPrefix, first.Key);
    }
}
