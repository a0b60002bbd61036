/*
 * Subscribes to nopCommerce order and shipment events and forwards each one to the Exact Online
 * service. Order events carry the order and pass it straight on, and the refund handler also
 * passes the refunded amount. Status changes are filtered down to real transitions into cancelled
 * or complete. Shipment events carry only the shipment, so the order is first loaded by id through
 * the order service and then forwarded.
 */
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.ExactOnline;

/// <summary>
/// Order and shipment events routed to the Exact service.
/// </summary>
public class OrderEventConsumer : IConsumer<OrderPlacedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<OrderRefundedEvent>,
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<ShipmentSentEvent>,
    IConsumer<ShipmentDeliveredEvent>
{
    private readonly IExactOnlineService _exactOnlineService;
    private readonly IOrderService _orderService;

    public OrderEventConsumer(IExactOnlineService exactOnlineService, IOrderService orderService)
    {
        _exactOnlineService = exactOnlineService;
        _orderService = orderService;
    }

    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        await _exactOnlineService.HandleOrderPlacedAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await _exactOnlineService.HandleOrderPaidAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
    {
        await _exactOnlineService.HandleOrderRefundedAsync(eventMessage.Order, eventMessage.Amount);
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;
        // A status event whose new status equals the previous one is not a transition, so nothing
        // is posted; any other new status, such as pending or processing, falls through both
        // branches below.
        if (order == null || order.OrderStatus == eventMessage.PreviousOrderStatus)
            return;

        if (order.OrderStatus == OrderStatus.Cancelled)
            await _exactOnlineService.HandleOrderCancelledAsync(order);
        else if (order.OrderStatus == OrderStatus.Complete)
            await _exactOnlineService.HandleOrderCompletedAsync(order);
    }

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        if (eventMessage.Shipment == null)
            return;

        // The shipment holds only the order id, so the order must be fetched before the service
        // can be called.
        var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
        await _exactOnlineService.HandleOrderShippedAsync(order);
    }

    public async Task HandleEventAsync(ShipmentDeliveredEvent eventMessage)
    {
        if (eventMessage.Shipment == null)
            return;

        // Sent and delivered shipments end in the same shipped call on the service.
        var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
        await _exactOnlineService.HandleOrderShippedAsync(order);
    }
}
