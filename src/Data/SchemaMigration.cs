/*
 * Creates the plugin's order sync, refund sync, log and tax mapping tables, then adds lookup
 * indexes on the sync and log tables. Up checks for each table and each index before it creates
 * it, so running it against a database that already holds some of them creates only what is not
 * there yet. Tables are created before their indexes because every index names a table that must
 * exist. Down drops the log and tax mapping tables when they are present.
 */
using System;
using FluentMigrator;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.ExactOnline.Data;

/// <summary>
/// Base table migration for the Exact Online plugin (order sync, refund sync, activity log, tax mapping).
/// </summary>
[NopMigration("2026/10/21 09:47:13:0000000", "MelveVo.ExactOnline base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    #region Properties

    /// <summary>
    /// Each table name is resolved through NameCompatibilityManager on every access, so the
    /// existence checks, index targets and Down all use the same name the data layer maps for the
    /// entity.
    /// </summary>
    private static string OrderSyncTableName => NameCompatibilityManager.GetTableName(typeof(ExactOrderSync));
    private static string RefundSyncTableName => NameCompatibilityManager.GetTableName(typeof(ExactRefundSync));
    private static string LogTableName => NameCompatibilityManager.GetTableName(typeof(ExactLog));
    private static string TaxMappingTableName => NameCompatibilityManager.GetTableName(typeof(ExactTaxMapping));

    #endregion

    #region Methods

    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        // TableFor builds the table's columns from the entity's mapping, so the column names used
        // by the indexes below come from the same entity properties through nameof.
        if (!Schema.Table(OrderSyncTableName).Exists())
            Create.TableFor<ExactOrderSync>();
        if (!Schema.Table(RefundSyncTableName).Exists())
            Create.TableFor<ExactRefundSync>();
        if (!Schema.Table(LogTableName).Exists())
            Create.TableFor<ExactLog>();
        if (!Schema.Table(TaxMappingTableName).Exists())
            Create.TableFor<ExactTaxMapping>();

        // Order sync indexes.
        if (!Schema.Table(OrderSyncTableName).Index("IX_ZENDATRA_EXO_OrderSync_OrderId").Exists())
            Create.Index("IX_ZENDATRA_EXO_OrderSync_OrderId")
                .OnTable(OrderSyncTableName).OnColumn(nameof(ExactOrderSync.OrderId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
        // Composite index with StoreId first. It serves lookups by store alone or by store and
        // status together, but not by status alone.
        if (!Schema.Table(OrderSyncTableName).Index("IX_ZENDATRA_EXO_OrderSync_StoreId_StatusId").Exists())
            Create.Index("IX_ZENDATRA_EXO_OrderSync_StoreId_StatusId")
                .OnTable(OrderSyncTableName)
                .OnColumn(nameof(ExactOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(ExactOrderSync.StatusId)).Ascending()
                .WithOptions().NonClustered();
        // Same layout as the store and status index, but keyed on the document status column.
        if (!Schema.Table(OrderSyncTableName).Index("IX_ZENDATRA_EXO_OrderSync_StoreId_DocumentStatusId").Exists())
            Create.Index("IX_ZENDATRA_EXO_OrderSync_StoreId_DocumentStatusId")
                .OnTable(OrderSyncTableName)
                .OnColumn(nameof(ExactOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(ExactOrderSync.DocumentStatusId)).Ascending()
                .WithOptions().NonClustered();
        // Non-unique, so more than one sync row may carry the same invoice id.
        if (!Schema.Table(OrderSyncTableName).Index("IX_ZENDATRA_EXO_OrderSync_InvoiceId").Exists())
            Create.Index("IX_ZENDATRA_EXO_OrderSync_InvoiceId")
                .OnTable(OrderSyncTableName).OnColumn(nameof(ExactOrderSync.InvoiceId)).Ascending()
                .WithOptions().NonClustered();
        // Separate from the invoice id index so that rows can be found by invoice number alone.
        if (!Schema.Table(OrderSyncTableName).Index("IX_ZENDATRA_EXO_OrderSync_InvoiceNumber").Exists())
            Create.Index("IX_ZENDATRA_EXO_OrderSync_InvoiceNumber")
                .OnTable(OrderSyncTableName).OnColumn(nameof(ExactOrderSync.InvoiceNumber)).Ascending()
                .WithOptions().NonClustered();

        // Refund sync indexes.
        if (!Schema.Table(RefundSyncTableName).Index("IX_ZENDATRA_EXO_RefundSync_OrderId").Exists())
            Create.Index("IX_ZENDATRA_EXO_RefundSync_OrderId")
                .OnTable(RefundSyncTableName).OnColumn(nameof(ExactRefundSync.OrderId)).Ascending()
                .WithOptions().NonClustered();
        // The refund OrderId index above has no Unique option, unlike the order sync one, so a
        // single order can have several refund rows.
        if (!Schema.Table(RefundSyncTableName).Index("IX_ZENDATRA_EXO_RefundSync_StoreId_StatusId").Exists())
            Create.Index("IX_ZENDATRA_EXO_RefundSync_StoreId_StatusId")
                .OnTable(RefundSyncTableName)
                .OnColumn(nameof(ExactRefundSync.StoreId)).Ascending()
                .OnColumn(nameof(ExactRefundSync.StatusId)).Ascending()
                .WithOptions().NonClustered();
        // Non-unique index for finding refund rows by credit note id.
        if (!Schema.Table(RefundSyncTableName).Index("IX_ZENDATRA_EXO_RefundSync_CreditNoteId").Exists())
            Create.Index("IX_ZENDATRA_EXO_RefundSync_CreditNoteId")
                .OnTable(RefundSyncTableName).OnColumn(nameof(ExactRefundSync.CreditNoteId)).Ascending()
                .WithOptions().NonClustered();

        // Log indexes.
        if (!Schema.Table(LogTableName).Index("IX_ZENDATRA_EXO_Log_CreatedOnUtc").Exists())
            Create.Index("IX_ZENDATRA_EXO_Log_CreatedOnUtc")
                .OnTable(LogTableName).OnColumn(nameof(ExactLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();
        // The CreatedOnUtc index above is stored in descending order, while this one orders log
        // rows by order id ascending.
        if (!Schema.Table(LogTableName).Index("IX_ZENDATRA_EXO_Log_OrderId").Exists())
            Create.Index("IX_ZENDATRA_EXO_Log_OrderId")
                .OnTable(LogTableName).OnColumn(nameof(ExactLog.OrderId)).Ascending()
                .WithOptions().NonClustered();
    }

    /// <summary>
    /// Collects the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        // Each drop is guarded by an existence check, so running Down when a table is already gone
        // does not fail.
        if (Schema.Table(LogTableName).Exists())
            Delete.Table(LogTableName);
        if (Schema.Table(TaxMappingTableName).Exists())
            Delete.Table(TaxMappingTableName);
    }

    #endregion
}
