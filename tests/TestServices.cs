using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.StandIn;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

/// <summary>
/// The stand-in's services and the plugin's, as the host joins them, over a new SQLite file with the core and the
/// plugin's migrations applied.
/// </summary>
public sealed class TestServices : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "exo-tests-" + Guid.NewGuid().ToString("N"));

    public TestServices()
    {
        Directory.CreateDirectory(_folder);
        var services = new ServiceCollection().AddLogging();
        services.AddNopStandIn(new NopStandInOptions
        {
            DataFile = Path.Combine(_folder, "test.sqlite"),
            ContentRoot = _folder,
            PaymentMethods = new() { ["Payments.CheckMoneyOrder"] = "Check / Money Order", ["Payments.Manual"] = "Credit card" }
        });
        services.AddScoped<IExactOnlineStateService, ExactOnlineStateService>();
        services.AddScoped<IExactOrderSyncService, ExactOrderSyncService>();
        services.AddScoped<IExactLogService, ExactLogService>();
        services.AddScoped<IExactTaxMappingService, ExactTaxMappingService>();
        services.AddScoped(_ => new ZENDATRALogger(true));
        Provider = services.BuildServiceProvider();
        EngineContext.Create(Provider);

        var migrations = Provider.GetRequiredService<NopMigrationManager>();
        migrations.ApplyUpMigrations(typeof(CoreSchemaMigration).Assembly);
        migrations.ApplyUpMigrations(typeof(ExactOrderSync).Assembly);
        Scope = Provider.CreateScope();
    }

    public ServiceProvider Provider { get; }
    public IServiceScope Scope { get; }
    public string Folder => _folder;

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    public async Task<T> InsertAsync<T>(T entity) where T : Nop.Core.BaseEntity
    {
        await Get<IRepository<T>>().InsertAsync(entity);
        return entity;
    }

    public void Dispose()
    {
        Scope.Dispose();
        Provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
