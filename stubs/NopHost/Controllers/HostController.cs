// Host example (not nopCommerce): the few admin pages a shop admin uses around the plugin.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.StandIn;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Controllers;

[Area("Admin")]
[AutoValidateAntiforgeryToken]
public class HostController(HostPlugins plugins, PluginService pluginService, IRepository<ScheduleTask> taskRepository,
    IEventPublisher eventPublisher, INotificationService notificationService, IGenericAttributeService genericAttributeService,
    IWorkContext workContext, ILogger<HostController> logger) : Controller
{
    [Route("Admin")]
    public async Task<IActionResult> Index()
    {
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }

    public IActionResult Plugins() => View(pluginService.Descriptors.Select(d => (d, d.Installed ? plugins.CreatePlugin(d).GetConfigurationPageUrl() : null)).ToList());

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        await plugins.InstallAsync(systemName);
        return RedirectToAction(nameof(Plugins));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await plugins.UninstallAsync(systemName);
        return RedirectToAction(nameof(Plugins));
    }

    public async Task<IActionResult> Tasks() => View(await taskRepository.Table.OrderBy(t => t.Id).ToListAsync());

    [HttpPost]
    public async Task<IActionResult> RunTask(int id)
    {
        var task = await taskRepository.GetByIdAsync(id);
        if (task != null)
        {
            await ScheduleTaskRunner.RunAsync(HttpContext.RequestServices, task, logger);
            notificationService.SuccessNotification($"Task {task.Name} ran");
        }
        return RedirectToAction(nameof(Tasks));
    }

    [HttpPost]
    public async Task<IActionResult> SetStoreScope(int storeId, string returnUrl)
    {
        // Any store id is saved as given, and a non-local returnUrl makes LocalRedirect throw.
        // nopCommerce's own store-scope action saves only an existing store or 0, and sends a
        // non-local URL to the admin home page.
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), StoreContext.StoreScopeAttribute, storeId);
        return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/Admin" : returnUrl);
    }
}
