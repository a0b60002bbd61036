/*
 * Defines the FluentMigrator columns for the ExactOrderSync entity table: order and marketplace
 * identifiers, business unit and journal details, and invoice references.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.ExactOnline.Data;

/// <summary>
/// Database builder for ExactOrderSync entity
/// </summary>
public class ExactOrderSyncBuilder : NopEntityBuilder<Domain.ExactOrderSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Every column is nullable, so a row can be inserted with any value missing. IsMagnaOrder
        // is stored as text of up to 10 characters. ExactInvoiceNumber is a decimal with 4
        // fractional digits, while InvoiceNumber is text.
        table.WithColumn("OrderGuid").AsString(100).Nullable()
            .WithColumn("MarketplaceOrderId").AsString(100).Nullable()
            .WithColumn("Marketplace").AsString(50).Nullable()
            .WithColumn("IsMagnaOrder").AsString(10).Nullable()
            .WithColumn("BusinessUnit").AsString(50).Nullable()
            .WithColumn("BusinessUnitDescription").AsString(200).Nullable()
            .WithColumn("JournalCode").AsString(100).Nullable()
            .WithColumn("JournalDescription").AsString(50).Nullable()
            .WithColumn("ExactInvoiceId").AsString(100).Nullable()
            .WithColumn("ExactInvoiceNumber").AsDecimal(18, 4).Nullable()
            .WithColumn("InvoiceId").AsString(100).Nullable()
            .WithColumn("InvoiceNumber").AsString(100).Nullable();
    }
}
