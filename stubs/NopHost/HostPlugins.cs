// Host example (not nopCommerce): plugin discovery, install and uninstall, the plugin's services and consumers,
// the seed import that stands in for checkouts, and the scheduled task runner.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.StandIn;

namespace NopHost;

public class HostPluginList : List<PluginDescriptor>;

public class HostPlugins(IServiceProvider services, HostPluginList descriptors, PluginService pluginService,
    NopMigrationManager migrationManager, INotificationService notificationService)
{
    /// <summary>Reads Plugins/*/plugin.json and finds each plugin's IPlugin type in its assembly.</summary>
    public static HostPluginList Discover(string contentRoot)
    {
        var list = new HostPluginList();
        var folder = Path.Combine(contentRoot, "Plugins");
        if (!Directory.Exists(folder))
            return list;
        foreach (var file in Directory.GetFiles(folder, "plugin.json", SearchOption.AllDirectories))
        {
            var json = JObject.Parse(File.ReadAllText(file));
            // Assembly.Load by name only finds an assembly the host can already resolve, unlike
            // nopCommerce, which loads the DLL named by FileName from the plugin's own folder.
            var assembly = Assembly.Load(Path.GetFileNameWithoutExtension((string)json["FileName"]));
            var type = assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t));
            if (type == null)
                continue;
            // Only five plugin.json fields are read here. nopCommerce's descriptor also carries
            // fields such as SupportedVersions and DependsOn, which it checks and this stub never
            // sets.
            list.Add(new PluginDescriptor
            {
                SystemName = (string)json["SystemName"], FriendlyName = (string)json["FriendlyName"], Group = (string)json["Group"],
                Version = (string)json["Version"], PluginType = type
            });
        }
        return list;
    }

    /// <summary>What nopCommerce does for a plugin assembly: its NopStartup, its event consumers.</summary>
    public static void AddPluginServices(IServiceCollection services, IConfiguration configuration, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
        {
            if (typeof(INopStartup).IsAssignableFrom(type))
                ((INopStartup)Activator.CreateInstance(type)).ConfigureServices(services, configuration);
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.TryAddEnumerable(ServiceDescriptor.Scoped(consumer, type));
        }
    }

    /// <summary>Core tables and seed; the plugins installed on first start, their migrations and updates run on every start.</summary>
    public static async Task StartAsync(IServiceProvider provider)
    {
        var migrationManager = provider.GetRequiredService<NopMigrationManager>();
        migrationManager.ApplyUpMigrations(typeof(CoreSchemaMigration).Assembly);
        var pluginService = provider.GetRequiredService<PluginService>();
        var firstStart = !File.Exists(Path.Combine(provider.GetRequiredService<NopStandInOptions>().ContentRoot, "App_Data", "installedPlugins.json"));
        foreach (var descriptor in provider.GetRequiredService<HostPluginList>())
            pluginService.Register(descriptor);

        using var scope = provider.CreateScope();
        var seed = scope.ServiceProvider.GetRequiredService<SeedData>();
        await seed.ImportStaticDataAsync(scope.ServiceProvider);
        var plugins = scope.ServiceProvider.GetRequiredService<HostPlugins>();
        foreach (var descriptor in pluginService.Descriptors)
        {
            if (firstStart)
                await plugins.InstallAsync(descriptor.SystemName);
            else if (descriptor.Installed)
            {
                migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly);
                await plugins.UpdateAsync(descriptor);
            }
        }
        await seed.ImportOrdersAsync(scope.ServiceProvider);
    }

    public IPlugin CreatePlugin(PluginDescriptor descriptor)
    {
        var plugin = (IPlugin)ActivatorUtilities.CreateInstance(services, descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;
        return plugin;
    }

    public PluginDescriptor Find(string systemName) =>
        descriptors.FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Migrations and the plugin's InstallAsync run at once within the call. nopCommerce only marks
    /// a plugin for install and performs the install on the next application restart.
    /// UninstallAsync below differs from nopCommerce in the same way.
    /// </summary>
    public async Task InstallAsync(string systemName)
    {
        var descriptor = Find(systemName);
        if (descriptor == null || descriptor.Installed)
            return;
        migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly);
        await CreatePlugin(descriptor).InstallAsync();
        pluginService.SetInstalled(descriptor, true);
        notificationService.SuccessNotification($"The plugin {descriptor.FriendlyName} has been installed");
    }

    /// <summary>As nopCommerce at start: an installed plugin whose plugin.json version differs from the recorded one is updated.</summary>
    public async Task UpdateAsync(PluginDescriptor descriptor)
    {
        var installedVersion = pluginService.GetInstalledVersion(descriptor);
        if (installedVersion == descriptor.Version)
            return;
        await CreatePlugin(descriptor).UpdateAsync(installedVersion, descriptor.Version);
        pluginService.SetInstalled(descriptor, true);
    }

    public async Task UninstallAsync(string systemName)
    {
        var descriptor = Find(systemName);
        if (descriptor == null || !descriptor.Installed)
            return;
        await CreatePlugin(descriptor).UninstallAsync();
        migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
        pluginService.SetInstalled(descriptor, false);
        notificationService.SuccessNotification($"The plugin {descriptor.FriendlyName} has been uninstalled");
    }
}

/// <summary>The seed file: the store's static data, and orders that are imported as checkouts would place them.</summary>
public class SeedData
{
    private string _file;
    public List<Store> Stores { get; set; } = new();
    public List<Language> Languages { get; set; } = new();
    public List<Country> Countries { get; set; } = new();
    public List<Currency> Currencies { get; set; } = new();
    public List<EmailAccount> EmailAccounts { get; set; } = new();
    public Dictionary<string, string> Settings { get; set; } = new();
    public Dictionary<string, string> PaymentMethods { get; set; } = new();
    public Dictionary<string, string> Resources { get; set; } = new();
    public List<Address> Addresses { get; set; } = new();
    public List<Customer> Customers { get; set; } = new();
    public List<Product> Products { get; set; } = new();
    public List<SeedOrder> Orders { get; set; } = new();

    public class SeedOrder : Order
    {
        public List<OrderItem> Items { get; set; } = new();
    }

    public static SeedData Load(string file)
    {
        var seed = File.Exists(file) ? JsonConvert.DeserializeObject<SeedData>(File.ReadAllText(file)) : new SeedData();
        seed._file = file;
        return seed;
    }

    private static async Task InsertAllAsync<T>(IServiceProvider provider, IEnumerable<T> entities) where T : Nop.Core.BaseEntity
    {
        var repository = provider.GetRequiredService<IRepository<T>>();
        foreach (var entity in entities.OrderBy(e => e.Id))
            await repository.InsertAsync(entity);
    }

    public async Task ImportStaticDataAsync(IServiceProvider provider)
    {
        if (await provider.GetRequiredService<IRepository<Store>>().Table.AnyAsync())
            return;
        await InsertAllAsync(provider, Stores);
        await InsertAllAsync(provider, Languages);
        await InsertAllAsync(provider, Countries);
        await InsertAllAsync(provider, Currencies);
        await InsertAllAsync(provider, EmailAccounts);
        await InsertAllAsync(provider, Addresses);
        await InsertAllAsync(provider, Customers);
        await InsertAllAsync(provider, Products);
        await InsertAllAsync(provider, Settings.Select(s => new Setting { Name = s.Key, Value = s.Value }));
        await provider.GetRequiredService<Nop.Services.Localization.ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>Imports the orders of the seed file not in the store yet, raising the events of a checkout.</summary>
    public async Task<int> ImportOrdersAsync(IServiceProvider provider)
    {
        var orders = Load(_file).Orders;
        var orderRepository = provider.GetRequiredService<IRepository<Order>>();
        var itemRepository = provider.GetRequiredService<IRepository<OrderItem>>();
        var eventPublisher = provider.GetRequiredService<IEventPublisher>();
        var imported = 0;
        foreach (var seedOrder in orders)
        {
            if (await orderRepository.Table.AnyAsync(o => o.CustomOrderNumber == seedOrder.CustomOrderNumber))
                continue;
            var order = JsonConvert.DeserializeObject<Order>(JsonConvert.SerializeObject(seedOrder));
            order.OrderGuid = Guid.NewGuid();
            order.Id = 0;
            await orderRepository.InsertAsync(order);
            foreach (var item in seedOrder.Items)
            {
                item.OrderId = order.Id;
                await itemRepository.InsertAsync(item);
            }
            imported++;
            await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
            if (order.PaymentStatus == PaymentStatus.Paid)
                await eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }
        return imported;
    }
}

/// <summary>Runs each enabled ScheduleTask row when its interval has passed, as nopCommerce's task thread does.</summary>
public class ScheduleTaskRunner(IServiceProvider provider, IConfiguration configuration, ILogger<ScheduleTaskRunner> logger) : BackgroundService
{
    /// <summary>
    /// This loop runs the tasks in-process from a hosted service. nopCommerce's task scheduler
    /// instead starts each run with an HTTP request to the site.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var interval = TimeSpan.FromSeconds(configuration.GetValue("Host:TaskRunnerSeconds", 10));
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(interval, stoppingToken);
            using var scope = provider.CreateScope();
            var tasks = await scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().Table.Where(t => t.Enabled).ToListAsync();
            foreach (var task in tasks.Where(t => t.LastStartUtc == null || t.LastStartUtc.Value.AddSeconds(t.Seconds) <= DateTime.UtcNow))
                await RunAsync(provider, task, logger);
        }
    }

    public static async Task RunAsync(IServiceProvider provider, ScheduleTask task, ILogger logger)
    {
        using var scope = provider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>();
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(task.Type)).FirstOrDefault(t => t != null);
        task.LastStartUtc = DateTime.UtcNow;
        await repository.UpdateAsync(task);
        try
        {
            if (type == null)
                throw new InvalidOperationException($"The task type {task.Type} is not found");
            await ((IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type)).ExecuteAsync();
            task.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Scheduled task {Name} failed", task.Name);
            if (task.StopOnError)
                task.Enabled = false;
        }
        task.LastEndUtc = DateTime.UtcNow;
        await repository.UpdateAsync(task);
    }
}
