/*
 * Builds a full service container for one test over its own SQLite file in a unique temp folder.
 * It offers helpers to resolve services, insert entities, list schema names and seed a known store
 * and order. The constructor registers services, builds the provider, points the global engine
 * context at it, runs the migrations and opens one scope. Get resolves from that scope, so
 * services within a test share scoped instances. The seed relies on the fresh database numbering
 * rows from 1, and the tests use those numbers as fixed ids.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using NopHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Data;
using Nop.StandIn;
using Xunit;

// The nopCommerce engine context and the plugin's static settings are process-wide, as in nopCommerce.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

/// <summary>
/// The stand-in's services and the plugin's, joined by the host's wiring (NopStartup, event consumers), over a new SQLite file with the core and the
/// plugin's migrations applied.
/// </summary>
public sealed class TestServices : IDisposable
{
    /// <summary>
    /// A unique folder per instance keeps each test's database apart and also serves as the content
    /// root.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "exo-tests-" + Guid.NewGuid().ToString("N"));

    public TestServices(Dictionary<string, string> configuration = null)
    {
        Directory.CreateDirectory(_folder);
        var services = new ServiceCollection().AddLogging();
        services.AddNopStandIn(new NopStandInOptions
        {
            DataFile = Path.Combine(_folder, "test.sqlite"),
            ContentRoot = _folder,
            PaymentMethods = new() { ["Payments.CheckMoneyOrder"] = "Check / Money Order", ["Payments.Manual"] = "Credit card" }
        });
        // Values passed to the constructor, or none, reach the plugin's services through an
        // in-memory configuration.
        HostPlugins.AddPluginServices(services, new ConfigurationBuilder().AddInMemoryCollection(configuration ?? []).Build(),
            typeof(ExactOnlinePlugin).Assembly);
        Provider = services.BuildServiceProvider();
        // The global engine context is set after the provider is built and before migrations run;
        // each new instance replaces the previous one.
        EngineContext.Create(Provider);

        var migrations = Provider.GetRequiredService<NopMigrationManager>();
        // Core schema migrations run before the plugin's, each assembly found through a type it
        // contains.
        migrations.ApplyUpMigrations(typeof(CoreSchemaMigration).Assembly);
        migrations.ApplyUpMigrations(typeof(ExactOrderSync).Assembly);
        // The long-lived scope behind Get; callers needing fresh scoped services create their own
        // from Provider.
        Scope = Provider.CreateScope();
    }

    public ServiceProvider Provider { get; }
    public IServiceScope Scope { get; }
    public string Folder => _folder;

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Inserts through the entity's repository and returns the instance passed in, so callers keep
    /// working with it, as the tests do with the order's Id.
    /// </summary>
    public async Task<T> InsertAsync<T>(T entity) where T : Nop.Core.BaseEntity
    {
        await Get<IRepository<T>>().InsertAsync(entity);
        return entity;
    }

    /// <summary>The names of the tables and indexes in the database.</summary>
    public async Task<HashSet<string>> SchemaNamesAsync()
    {
        // Opens a separate connection with the configured connection string instead of going
        // through the repositories.
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(Get<NopDataSettings>().ConnectionString);
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','index')";
        var names = new HashSet<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>A store in the Netherlands with customers in NL, BE, DE and the US, and three products.</summary>
    public async Task SeedStoreAsync()
    {
        // Insertion order fixes the ids the tests use: store 1, English 1 and Dutch 2, countries
        // NL 1, BE 2, DE 3 and US 4, currency 1, and products mug 1 and book 2.
        await InsertAsync(new Store { Name = "Test store", Url = "http://127.0.0.1/" });
        await InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true });
        await InsertAsync(new Language { Name = "Nederlands", LanguageCulture = "nl-NL", Published = true });
        foreach (var (name, code) in new[] { ("Netherlands", "NL"), ("Belgium", "BE"), ("Germany", "DE"), ("United States", "US") })
            await InsertAsync(new Country { Name = name, TwoLetterIsoCode = code, Published = true });
        await InsertAsync(new Currency { Name = "Euro", CurrencyCode = "EUR" });
        await Get<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = 1 });
        // Address and customer n both get id n and lie in country n, which lets OrderAsync use one
        // number for all three.
        for (var country = 1; country <= 4; country++)
        {
            await InsertAsync(new Address { FirstName = "First" + country, LastName = "Last" + country, Email = $"c{country}@example.com", CountryId = country, City = "City", Address1 = "Street 1", ZipPostalCode = "1000" });
            await InsertAsync(new Customer { Email = $"c{country}@example.com", BillingAddressId = country });
        }
        await InsertAsync(new Product { Name = "Coffee mug", Sku = "MUG-01" });
        await InsertAsync(new Product { Name = "Cookbook", Sku = "BOOK-01" });
        await InstallLocaleResources.InstallAsync();
    }

    /// <summary>The Dutch order of the host's seed: a mug at 21 %, a book at 9 % and shipping.</summary>
    public async Task<Order> InsertDutchOrderAsync()
    {
        // CustomerLanguageId 2 is the Dutch language. The incl-tax prices encode the rates: 20 to
        // 24.2 is 21 %, 20 to 21.8 is 9 % and shipping 5 to 6.05 is 21 %. That gives 7.05 tax and
        // 52.05 in total.
        var order = await InsertAsync(new Order
        {
            CustomOrderNumber = "1001", StoreId = 1, CustomerId = 1, BillingAddressId = 1, ShippingAddressId = 1, CustomerLanguageId = 2,
            PaymentMethodSystemName = "Payments.CheckMoneyOrder", PaymentStatus = PaymentStatus.Paid, OrderStatus = OrderStatus.Processing,
            CreatedOnUtc = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), PaidDateUtc = new DateTime(2026, 12, 1, 10, 5, 0, DateTimeKind.Utc),
            OrderSubtotalExclTax = 40m, OrderSubtotalInclTax = 46m, OrderShippingExclTax = 5m, OrderShippingInclTax = 6.05m,
            OrderTax = 7.05m, TaxRates = "9:1.80;21:5.25;", OrderTotal = 52.05m, OrderGuid = Guid.NewGuid()
        });
        await InsertAsync(new OrderItem { OrderId = order.Id, ProductId = 1, Quantity = 2, PriceExclTax = 20m, PriceInclTax = 24.2m });
        await InsertAsync(new OrderItem { OrderId = order.Id, ProductId = 2, Quantity = 1, PriceExclTax = 20m, PriceInclTax = 21.8m });
        return order;
    }

    public void Dispose()
    {
        // The scope goes before the provider that created it. Clearing the SQLite pools closes
        // pooled connections that keep the file open, and an IOException on delete is ignored.
        Scope.Dispose();
        Provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
