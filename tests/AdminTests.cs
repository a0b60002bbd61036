using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.StandIn;
using NopHost;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

public class AdminTests : IDisposable
{
    private readonly TestServices _services = new();

    public void Dispose() => _services.Dispose();

    private async Task<bool> TableExistsAsync(string name)
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(_services.Get<NopDataSettings>().ConnectionString);
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
        command.Parameters.AddWithValue("$name", name);
        return (long)(await command.ExecuteScalarAsync())! > 0;
    }

    [Fact]
    public async Task Plugin_installs_and_uninstalls_through_the_host()
    {
        await _services.SeedStoreAsync();
        var descriptor = new PluginDescriptor { SystemName = PluginLog.SystemName, FriendlyName = "Exact Online", PluginType = typeof(ExactOnlinePlugin) };
        var pluginService = _services.Get<PluginService>();
        pluginService.Register(descriptor);
        var plugins = ActivatorUtilities.CreateInstance<HostPlugins>(_services.Scope.ServiceProvider, new HostPluginList { descriptor });

        await plugins.UninstallAsync(descriptor.SystemName);
        await plugins.InstallAsync(descriptor.SystemName);

        Assert.True(descriptor.Installed);
        Assert.NotNull(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName));
        Assert.NotNull(await _services.Get<Nop.Services.ScheduleTasks.IScheduleTaskService>().GetTaskByTypeAsync(ExactOnlineDefaults.TaskType));
        Assert.Equal(DocumentType.SalesInvoice, (await _services.Get<ISettingService>().LoadSettingAsync<ExactOnlineSettings>()).DocumentType);
        Assert.Equal("Exact Online", await _services.Get<ILocalizationService>().GetResourceAsync("Plugins.ZENDATRA.ExactOnline"));
        Assert.True(await TableExistsAsync("ExactLog"));

        await plugins.UninstallAsync(descriptor.SystemName);

        Assert.False(descriptor.Installed);
        Assert.Empty(await _services.Get<IRepository<ScheduleTask>>().Table.ToListAsync());
        Assert.Empty(await _services.Get<IRepository<LocaleStringResource>>().Table.ToListAsync());
        Assert.False(await TableExistsAsync("ExactLog"));
        Assert.True(await TableExistsAsync("ExactOrderSync"));
        Assert.DoesNotContain(await _services.Get<ISettingService>().GetAllSettingsAsync(), setting => setting.Name.StartsWith("exactonlinesettings."));
    }
}
