/*
 * Defines the FluentMigrator columns for the ExactRefundSync entity table, holding refund
 * identifiers and status alongside credit note references.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.ExactOnline.Data;

/// <summary>
/// Database builder for ExactRefundSync entity
/// </summary>
public class ExactRefundSyncBuilder : NopEntityBuilder<Domain.ExactRefundSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // All columns accept null. ExactCreditNoteNumber is decimal(18,4), which leaves up to 14
        // integer digits. The other identifiers are strings of at most 100 characters, and status
        // is limited to 50.
        table.WithColumn("RefundId").AsString(100).Nullable()
            .WithColumn("RefundNumber").AsString(100).Nullable()
            .WithColumn("RefundStatus").AsString(50).Nullable()
            .WithColumn("ExactCreditNoteID").AsString(100).Nullable()
            .WithColumn("ExactCreditNoteNumber").AsDecimal(18, 4).Nullable()
            .WithColumn("CreditNoteId").AsString(100).Nullable();
    }
}
