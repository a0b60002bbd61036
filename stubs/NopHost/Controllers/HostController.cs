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
public class HostController(HostPlugins plugins, PluginService pluginService, IOrderService orderService,
    IOrderProcessingService orderProcessingService, IRepository<Order> orderRepository, IRepository<ScheduleTask> taskRepository,
    IEventPublisher eventPublisher, INotificationService notificationService, IGenericAttributeService genericAttributeService,
    IWorkContext workContext, SeedData seed, ILogger<HostController> logger) : Controller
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

    public async Task<IActionResult> Orders() =>
        View(await orderRepository.Table.Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToListAsync());

    [HttpPost]
    public async Task<IActionResult> ImportOrders()
    {
        var count = await seed.ImportOrdersAsync(HttpContext.RequestServices);
        notificationService.SuccessNotification($"{count} new order(s) imported from the seed file");
        return RedirectToAction(nameof(Orders));
    }

    public async Task<IActionResult> Order(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order == null)
            return RedirectToAction(nameof(Orders));
        ViewBag.Notes = await orderService.GetOrderNotesByOrderIdAsync(id);
        ViewBag.Items = await orderService.GetOrderItemsAsync(id);
        return View(order);
    }

    /// <summary>The order buttons of a shop admin, each raising the event nopCommerce raises.</summary>
    [HttpPost]
    public async Task<IActionResult> OrderAction(int id, string operation, decimal? amount)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        var processing = (OrderProcessingService)orderProcessingService;
        try
        {
            switch (operation)
            {
                case "markpaid": await processing.MarkOrderAsPaidAsync(order); break;
                case "ship": await processing.ShipAsync(order); break;
                case "deliver": await processing.DeliverAsync(order); break;
                case "refund": await processing.RefundAsync(order, order.OrderTotal - order.RefundedAmount); break;
                case "partialrefund": await processing.RefundAsync(order, amount ?? 0); break;
                case "cancel": await processing.CancelAsync(order); break;
                case "complete": await processing.CompleteAsync(order); break;
            }
            notificationService.SuccessNotification($"Order {order.CustomOrderNumber}: {operation} done");
        }
        catch (NopException exception)
        {
            notificationService.ErrorNotification(exception.Message);
        }
        return RedirectToAction(nameof(Order), new { id });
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
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), StoreContext.StoreScopeAttribute, storeId);
        return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/Admin" : returnUrl);
    }
}
