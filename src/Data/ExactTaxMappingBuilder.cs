/*
 * Defines the FluentMigrator columns for the ExactTaxMapping entity table, pairing a country code
 * with tax category identifiers.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.ExactOnline.Data;

/// <summary>
/// Database builder for ExactTaxMapping entity
/// </summary>
public class ExactTaxMappingBuilder : NopEntityBuilder<Domain.ExactTaxMapping>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Every column is nullable, and CountryISO2 allows 50 characters, more than a two-letter
        // code needs.
        table.WithColumn("CountryISO2").AsString(50).Nullable()
            .WithColumn("TaxCategoryIdMain").AsString(50).Nullable()
            .WithColumn("TaxCategoryIdHighRate").AsString(100).Nullable();
    }
}
