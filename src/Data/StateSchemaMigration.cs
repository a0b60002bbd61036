/*
 * Adds the plugin's state table and a unique index on its Name and StoreId columns, checking for
 * both first so that Up can run again without error. Down drops the table.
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
/// Adds the Exact Online state table.
/// </summary>
[NopMigration("2026/11/12 20:14:37:4186293", "MelveVo.ExactOnline state table", MigrationProcessType.NoMatter)]
public class StateSchemaMigration : Migration
{
    #region Properties

    /// <summary>The resolved table name.</summary>
    private static string TableName => NameCompatibilityManager.GetTableName(typeof(ExactOnlineState));

    #endregion

    #region Methods

    /// <summary>
    /// Collect the UP migration expressions.
    /// </summary>
    public override void Up()
    {
        // The table is created from the entity's mapping, and only when it is missing.
        if (!Schema.Table(TableName).Exists())
            Create.TableFor<ExactOnlineState>();

        // Checked separately from the table, so the index is added even when the table already
        // exists. Being unique, it rejects a second row with the same Name and StoreId.
        if (!Schema.Table(TableName).Index("IX_ZENDATRA_EXO_State_Name_StoreId").Exists())
            Create.Index("IX_ZENDATRA_EXO_State_Name_StoreId")
                .OnTable(TableName).OnColumn(nameof(ExactOnlineState.Name)).Ascending()
                .OnColumn(nameof(ExactOnlineState.StoreId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
    }

    /// <summary>
    /// Collects the DOWN migration expressions.
    /// </summary>
    public override void Down()
    {
        // Dropping the table also removes its index.
        if (Schema.Table(TableName).Exists())
            Delete.Table(TableName);
    }

    #endregion
}
