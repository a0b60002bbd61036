/*
 * Renders the plugin's Exact Online widget in the admin. The order list zone gets a fixed view
 * with no model. Other zones resolve the order from the widget data and load its sync record, then
 * render the buttons view for the order details buttons zone or the block view elsewhere. An order
 * with no sync record gets a bare model whose CanEdit is false for deleted orders.
 */
using MelveVo.Plugin.Misc.ExactOnline.Factories;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ExactOnline.Components;

/// <summary>
/// The plugin's widget: the order's Exact Online block and buttons, and the order list button
/// </summary>
public class ExactOnlineViewComponent(ExactModelFactory modelFactory, IExactOrderSyncService orderSyncService,
    IOrderService orderService, IStoreService storeService) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        if (widgetZone == AdminWidgetZones.OrderListButtons)
            return View(ExactOnlineDefaults.ViewsPath + "Widget.OrderListButtons.cshtml");

        // Data that is neither a model nor an entity gives id 0; when no order is found, empty
        // content is returned instead of a view.
        var orderId = additionalData switch
        {
            BaseNopEntityModel model => model.Id,
            BaseEntity entity => entity.Id,
            _ => 0
        };
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return Content(string.Empty);

        var record = await orderSyncService.GetByOrderIdAsync(order.Id);
        var syncModel = record == null
            ? new ExactOrderSyncModel { OrderId = order.Id, CustomOrderNumber = order.CustomOrderNumber, CanEdit = !order.Deleted }
            : await modelFactory.PrepareSyncModelAsync(record, order, (await storeService.GetStoreByIdAsync(record.StoreId))?.Name,
                await orderSyncService.GetRefundsByOrderIdAsync(order.Id));

        return View(ExactOnlineDefaults.ViewsPath + (widgetZone == AdminWidgetZones.OrderDetailsButtons
            ? "Widget.OrderButtons.cshtml"
            : "Widget.OrderBlock.cshtml"), syncModel);
    }
}
