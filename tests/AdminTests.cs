/*
 * Admin-side tests of the plugin, each running against its own TestServices container, seeded
 * store and controllers built from its scope. One test takes the plugin through the HostPlugins
 * install, update, uninstall and reinstall path and checks tables, settings, resources and tasks
 * after each step. The other tests call the tax mapping, log, order sync and settings controllers
 * and the view component directly, reading their ViewResult, JsonResult or FileContentResult. They
 * also publish the admin menu and system warning events and inspect what the plugin's consumers
 * added. One test points the licence calls at an ExactReplacement server to see refusals surface.
 */
using MelveVo.Plugin.Misc.ExactOnline.Components;
using MelveVo.Plugin.Misc.ExactOnline.Controllers;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Newtonsoft.Json.Linq;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;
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
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets a fresh
    /// container, which Dispose releases afterwards.
    /// </summary>
    private readonly TestServices _services = new();

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Reads the schema names afresh on each call, so a check made after uninstall sees whether the
    /// migration's down step dropped the table.
    /// </summary>
    private async Task<bool> TableExistsAsync(string name) => (await _services.SchemaNamesAsync()).Contains(name);

    /// <summary>
    /// The descriptor is registered with PluginService and given alone to HostPlugins through the
    /// HostPluginList argument. HostPlugins.Find then only ever sees this plugin.
    /// </summary>
    [Fact]
    public async Task Plugin_installs_updates_and_uninstalls_through_the_host_and_a_reinstall_keeps_the_trial_start()
    {
        await _services.SeedStoreAsync();
        var descriptor = new PluginDescriptor { SystemName = PluginLog.SystemName, FriendlyName = "Exact Online", PluginType = typeof(ExactOnlinePlugin) };
        var pluginService = _services.Get<PluginService>();
        pluginService.Register(descriptor);
        var plugins = ActivatorUtilities.CreateInstance<HostPlugins>(_services.Scope.ServiceProvider, new HostPluginList { descriptor });

        // InstallAsync returns early when the descriptor is already Installed. Uninstalling first
        // clears any earlier install, so the following install really runs the migrations and the
        // plugin's InstallAsync.
        await plugins.UninstallAsync(descriptor.SystemName);
        await plugins.InstallAsync(descriptor.SystemName);

        Assert.True(descriptor.Installed);
        Assert.NotNull(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName));
        Assert.NotNull(await _services.Get<Nop.Services.ScheduleTasks.IScheduleTaskService>().GetTaskByTypeAsync(ExactOnlineDefaults.TaskType));
        Assert.Equal(DocumentType.SalesInvoice, (await _services.Get<ISettingService>().LoadSettingAsync<ExactOnlineSettings>()).DocumentType);
        Assert.Equal("Exact Online", await _services.Get<ILocalizationService>().GetResourceAsync("Plugins.ZENDATRA.ExactOnline"));
        Assert.True(await TableExistsAsync("ExactLog"));

        // Version is forced to 100 and the plugin's resource deleted before UpdateAsync. The test
        // then expects the update step to raise Version to 101 and add the resource back. Setting
        // descriptor.Version to "1.02" makes it differ from the recorded version, so
        // HostPlugins.UpdateAsync does not return early.
        var settingService = _services.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<ExactOnlineSettings>();
        settings.Version = 100;
        await settingService.SaveSettingAsync(settings, s => s.Version);
        await _services.Get<ILocalizationService>().DeleteLocaleResourcesAsync("Plugins.ZENDATRA.ExactOnline");
        descriptor.Version = "1.02";
        await plugins.UpdateAsync(descriptor);
        Assert.Equal(101, (await settingService.LoadSettingAsync<ExactOnlineSettings>()).Version);
        Assert.Equal("Exact Online", await _services.Get<ILocalizationService>().GetResourceAsync("Plugins.ZENDATRA.ExactOnline"));
        Assert.Equal("1.02", pluginService.GetInstalledVersion(descriptor));

        Assert.Equal(LicenseStatus.Unregistered, await _services.Get<TestDataPlugin>().GetLicenseStatusAsync());
        // The trial start is put 61 days back before uninstalling. The reinstall below must then
        // report TrialExpired, which only holds if this setting survives the uninstall. The
        // exactonlinesettings.* entries, by contrast, must all be gone.
        await settingService.SetSettingAsync(TestDataPlugin.TrialStartSettingName, DateTime.UtcNow.Date.AddDays(-61));
        await plugins.UninstallAsync(descriptor.SystemName);

        Assert.False(descriptor.Installed);
        Assert.Empty(await _services.Get<IRepository<ScheduleTask>>().Table.ToListAsync());
        Assert.Empty(await _services.Get<IRepository<LocaleStringResource>>().Table.ToListAsync());
        Assert.False(await TableExistsAsync("ExactLog"));
        // Uninstall is expected to drop ExactLog but keep ExactOrderSync, so sync records outlive
        // a reinstall.
        Assert.True(await TableExistsAsync("ExactOrderSync"));
        Assert.DoesNotContain(await _services.Get<ISettingService>().GetAllSettingsAsync(), setting => setting.Name.StartsWith("exactonlinesettings."));

        await plugins.InstallAsync(descriptor.SystemName);
        using var scope = _services.Provider.CreateScope();
        // TestDataPlugin is taken from a new scope instead of the shared _services scope before
        // the licence status is read again.
        Assert.Equal(LicenseStatus.TrialExpired, await scope.ServiceProvider.GetRequiredService<TestDataPlugin>().GetLicenseStatusAsync());
    }

    /// <summary>
    /// Each call builds a new controller from the shared scope. ModelState and other per-instance
    /// state from one action therefore never carry into the next.
    /// </summary>
    private T Controller<T>() where T : class => ActivatorUtilities.CreateInstance<T>(_services.Scope.ServiceProvider);

    /// <summary>
    /// The first Create call passes a model with only CountryId set. It must come back as a
    /// ViewResult with invalid ModelState. The second call adds a customer type and VAT code and
    /// must redirect, its "id" route value naming the new mapping used by Edit and Delete.
    /// </summary>
    [Fact]
    public async Task Tax_mappings_are_refused_without_a_selection_then_created_edited_and_deleted()
    {
        await _services.SeedStoreAsync();
        var controller = Controller<ExactOnlineTaxMappingController>();
        var refused = await controller.Create(new ExactTaxMappingModel { CountryId = 2 }, false);
        Assert.IsType<ViewResult>(refused);
        Assert.False(controller.ModelState.IsValid);

        var created = (RedirectToActionResult)await Controller<ExactOnlineTaxMappingController>()
            .Create(new ExactTaxMappingModel { CountryId = 2, CustomerTypeId = (int)CustomerType.Business, VatCode = "IC" }, true);
        var id = (int)created.RouteValues!["id"]!;
        var model = (ExactTaxMappingModel)((ViewResult)await Controller<ExactOnlineTaxMappingController>().Edit(id)).Model!;
        model.TaxType = nameof(ExactTaxType.IntraCommunityServices);
        await Controller<ExactOnlineTaxMappingController>().Edit(model, false);

        // After the edit, the resolver must return both the VAT code given at creation and the tax
        // type set in Edit. After Delete it must return null.
        var mapping = await _services.Get<IExactTaxMappingService>().ResolveAsync(1, 2, true);
        Assert.Equal(("IC", "IntraCommunityServices"), (mapping.VatCode, mapping.TaxType));
        await Controller<ExactOnlineTaxMappingController>().Delete(id);
        Assert.Null(await _services.Get<IExactTaxMappingService>().ResolveAsync(1, 2, true));
    }

    /// <summary>
    /// The log gets three error entries and one success entry. Filtering on Error with Start 0 and
    /// Length 2 gives RecordsTotal 3 but only two rows in Data, because the page is two long. The
    /// deletes then take the count from 4 to 3 (one entry) and to 2 (one selected). ClearAll then
    /// empties it.
    /// </summary>
    [Fact]
    public async Task The_log_list_filters_and_pages_and_entries_are_deleted_one_selected_or_all()
    {
        await _services.SeedStoreAsync();
        var log = _services.Get<IExactLogService>();
        var settings = new ExactOnlineSettings();
        for (var i = 0; i < 3; i++)
            await log.LogAsync(settings, 1, ExactLogType.OrderUpload, ExactLogLevel.Error, $"failed {i}", "details", orderId: 1);
        await log.LogAsync(settings, 1, ExactLogType.Connection, ExactLogLevel.Success, "connected");

        var json = JObject.FromObject(((JsonResult)await Controller<ExactOnlineLogController>().LogList(
            new ExactLogSearchModel { LogLevelId = (int)ExactLogLevel.Error, Start = 0, Length = 2 })).Value!);
        Assert.Equal(3, (int)json["RecordsTotal"]!);
        Assert.Equal(2, ((JArray)json["Data"]!).Count);

        var first = (await log.SearchAsync(searchText: "failed")).First();
        var view = (ExactLogModel)((ViewResult)await Controller<ExactOnlineLogController>().View(first.Id)).Model!;
        Assert.Equal("details", view.Details);
        await Controller<ExactOnlineLogController>().Delete(first.Id);
        var second = (await log.SearchAsync()).First();
        await Controller<ExactOnlineLogController>().DeleteSelected([second.Id]);
        Assert.Equal(2, (await log.SearchAsync()).TotalCount);
        await Controller<ExactOnlineLogController>().ClearAll();
        Assert.Equal(0, (await log.SearchAsync()).TotalCount);
    }

    /// <summary>
    /// One Failed sync record is created for the order numbered "1001". The list filtered on Failed
    /// must return it first. RetrySelected on that one id must report a message containing "1".
    /// QueueSelected with an empty selection and QueueMissing with an end date before its start
    /// must each be refused with their own message.
    /// </summary>
    [Fact]
    public async Task The_order_sync_list_searches_records_and_its_bulk_actions_queue_orders_or_refuse_a_wrong_range()
    {
        await _services.SeedStoreAsync();
        var order = await _services.InsertDutchOrderAsync();
        var record = await _services.Get<IExactOrderSyncService>().GetOrCreateAsync(order, ExactSyncStatus.Failed, UploadSource.Scheduled);

        var json = JObject.FromObject(((JsonResult)await Controller<ExactOnlineOrderSyncController>().SyncList(
            new ExactOrderSyncSearchModel { StatusId = (int)ExactSyncStatus.Failed, PaymentStatusId = -1, Length = 15 })).Value!);
        Assert.Equal("1001", (string)json["Data"]![0]!["CustomOrderNumber"]);

        var retried = JObject.FromObject(((JsonResult)await Controller<ExactOnlineOrderSyncController>().RetrySelected([record.Id])).Value!);
        Assert.Contains("1", (string)retried["Message"]);
        var none = JObject.FromObject(((JsonResult)await Controller<ExactOnlineOrderSyncController>().QueueSelected("")).Value!);
        Assert.Equal("Select one or more orders.", (string)none["Message"]);
        var wrongRange = JObject.FromObject(((JsonResult)await Controller<ExactOnlineOrderSyncController>()
            .QueueMissing(0, new DateTime(2026, 12, 2), new DateTime(2026, 12, 1))).Value!);
        Assert.Equal("Enter a valid date range.", (string)wrongRange["Message"]);
    }

    [Fact]
    public async Task The_widget_menu_and_system_warning_show_the_plugin_and_its_licence_message()
    {
        await _services.SeedStoreAsync();
        var order = await _services.InsertDutchOrderAsync();
        await _services.Get<IExactOrderSyncService>().GetOrCreateAsync(order, ExactSyncStatus.Pending, UploadSource.Event);

        // The OrderDetailsBlock zone is given the order itself as additional data. Its model must
        // carry that order's id and the Pending status of the sync record made above. The
        // OrderListButtons zone only needs to pick its own view file.
        var component = Controller<ExactOnlineViewComponent>();
        var block = (ViewViewComponentResult)await component.InvokeAsync(AdminWidgetZones.OrderDetailsBlock, order);
        Assert.Equal((order.Id, ExactSyncStatus.Pending.ToString()), (((ExactOrderSyncModel)block.ViewData!.Model!).OrderId, ((ExactOrderSyncModel)block.ViewData.Model).Status));
        Assert.EndsWith("Widget.OrderListButtons.cshtml", ((ViewViewComponentResult)await component.InvokeAsync(AdminWidgetZones.OrderListButtons, null)).ViewName);

        // The menu event starts from an empty root. The plugin's consumer must add exactly one
        // node holding exactly one node, whose children carry the four plugin page URLs in this
        // order, or Single() throws.
        var menu = new AdminMenuCreatedEvent(new AdminMenuItem());
        var warnings = new SystemWarningCreatedEvent();
        await _services.Get<IEventPublisher>().PublishAsync(menu);
        await _services.Get<IEventPublisher>().PublishAsync(warnings);
        var urls = menu.RootMenuItem.ChildNodes.Single().ChildNodes.Single().ChildNodes.Select(item => item.Url);
        Assert.Equal(["/Admin/ExactOnlineSettings/Configure", "/Admin/ExactOnlineLog/List", "/Admin/ExactOnlineTaxMapping/List", "/Admin/ExactOnlineOrderSync/List"], urls);
        Assert.Contains("trial period", Assert.Single(warnings.SystemWarnings).Text);
    }

    /// <summary>
    /// This test builds its own TestServices with LicenceServerUrl aimed at the ExactReplacement
    /// server's /licence path, instead of using _services. A trial extension must then end in an
    /// error notification. A saved serial number must yield BadSerialNumber.
    /// </summary>
    [Fact]
    public async Task The_licence_server_refuses_a_trial_renewal_and_a_serial_number()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = new TestServices(new() { ["ExactOnline:LicenceServerUrl"] = exact.BaseUrl + "/licence" });
        await services.SeedStoreAsync();
        var controller = ActivatorUtilities.CreateInstance<ExactOnlineSettingsController>(services.Scope.ServiceProvider);

        await controller.ExtendTrial();
        Assert.Contains(services.Get<NotificationService>().Notifications, n => n.Type == "error" && n.Message.Contains("refuses every request"));

        var settings = await services.Get<ISettingService>().LoadSettingAsync<ExactOnlineSettings>();
        settings.SerialNumber = "ABC-123";
        await services.Get<ISettingService>().SaveSettingAsync(settings, s => s.SerialNumber);
        Assert.Equal(LicenseStatus.BadSerialNumber, await services.Get<TestDataPlugin>().GetLicenseStatusAsync());
    }

    [Fact]
    public async Task The_debug_log_file_is_written_in_the_plugin_folder_downloaded_and_cleared()
    {
        await _services.SeedStoreAsync();
        // With showDebugInfo set, LogAsync is expected to write the message to a file under
        // Plugins/<SystemName>. GetLogFile returns that file's bytes. After ClearLogFile,
        // ReadAllBytesAsync must return null.
        var settings = new ExactOnlineSettings { showDebugInfo = true };
        await _services.Get<IExactLogService>().LogAsync(settings, 1, ExactLogType.Connection, ExactLogLevel.Success, "written to the file");

        var file = (FileContentResult)await Controller<ExactOnlineSettingsController>().GetLogFile();
        Assert.Contains("written to the file", System.Text.Encoding.UTF8.GetString(file.FileContents));
        Assert.Contains(Path.Combine("Plugins", PluginLog.SystemName), _services.Get<ZENDATRALogger>().GetLogFilePath());

        await Controller<ExactOnlineSettingsController>().ClearLogFile();
        Assert.Null(await _services.Get<ZENDATRALogger>().ReadAllBytesAsync());
    }
}
