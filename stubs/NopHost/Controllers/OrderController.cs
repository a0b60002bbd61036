// Host example (not nopCommerce): the order list and the order page, at nopCommerce's admin URLs.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.StandIn;

namespace NopHost.Controllers;

[Area("Admin")]
[AutoValidateAntiforgeryToken]
public class OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService, IRepository<Order> orderRepository,
    IRepository<Nop.Core.Domain.Media.Download> downloadRepository, INotificationService notificationService, SeedData seed) : Controller
{
    /// <summary>A download attached to an order note (the invoice PDF).</summary>
    public async Task<IActionResult> Download(int id) =>
        await downloadRepository.GetByIdAsync(id) is { } download
            ? File(download.DownloadBinary, download.ContentType, download.Filename + download.Extension)
            : NotFound();

    public async Task<IActionResult> List() =>
        View(await orderRepository.Table.Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToListAsync());

    [HttpPost]
    public async Task<IActionResult> ImportOrders()
    {
        var count = await seed.ImportOrdersAsync(HttpContext.RequestServices);
        notificationService.SuccessNotification($"{count} new order(s) imported from the seed file");
        return RedirectToAction(nameof(List));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        // nopCommerce's Edit action also sends the user back to the list when the order is marked
        // deleted; here only a null order is sent back.
        if (order == null)
            return RedirectToAction(nameof(List));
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
        return RedirectToAction(nameof(Edit), new { id });
    }

}
