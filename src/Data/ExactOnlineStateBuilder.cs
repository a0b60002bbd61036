/*
 * Defines the table columns for the ExactOnlineState entity, a name/value store, through
 * FluentMigrator.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.ExactOnline.Data;

/// <summary>
/// Database builder for ExactOnlineState entity
/// </summary>
public class ExactOnlineStateBuilder : NopEntityBuilder<Domain.ExactOnlineState>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Name must be set and fits 200 characters; Value may be null and is effectively unbounded
        // in length.
        table.WithColumn("Name").AsString(200).NotNullable()
            .WithColumn("Value").AsString(int.MaxValue).Nullable();
    }
}
