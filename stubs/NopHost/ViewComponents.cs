// Host example (not nopCommerce): the admin menu built through AdminMenuCreatedEvent, and the widget zones
// that render the installed widget plugins' view components.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Services.Events;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace NopHost;

public class AdminMenuViewComponent(IEventPublisher eventPublisher) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync()
    {
        // This menu holds only Dashboard, Sales > Orders and two Configuration items. nopCommerce
        // raises AdminMenuCreatedEvent on its full admin tree, so consumers looking up other nodes
        // find nothing here.
        var root = new AdminMenuItem { SystemName = "Home", Title = "Home" };
        root.ChildNodes.Add(new AdminMenuItem { SystemName = "Dashboard", Title = "Dashboard", Url = "/Admin" });
        root.ChildNodes.Add(new AdminMenuItem
        {
            SystemName = "Sales", Title = "Sales",
            ChildNodes = [new AdminMenuItem { SystemName = "Orders", Title = "Orders", Url = "/Admin/Order/List" }]
        });
        root.ChildNodes.Add(new AdminMenuItem
        {
            SystemName = "Configuration", Title = "Configuration",
            ChildNodes =
            [
                new AdminMenuItem { SystemName = "Local plugins", Title = "Local plugins", Url = "/Admin/Host/Plugins" },
                new AdminMenuItem { SystemName = "Schedule tasks", Title = "Schedule tasks", Url = "/Admin/Host/Tasks" }
            ]
        });
        await eventPublisher.PublishAsync(new AdminMenuCreatedEvent(root));
        return View(root);
    }
}

public class WidgetViewComponent(HostPlugins plugins, HostPluginList descriptors, WidgetSettings widgetSettings) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        var components = new List<(Type Component, object Arguments)>();
        foreach (var descriptor in descriptors.Where(d => d.Installed && widgetSettings.ActiveWidgetSystemNames.Contains(d.SystemName)))
        {
            if (plugins.CreatePlugin(descriptor) is IWidgetPlugin widget && (await widget.GetWidgetZonesAsync()).Contains(widgetZone))
                components.Add((widget.GetWidgetViewComponent(widgetZone), new { widgetZone, additionalData }));
        }
        return View(components);
    }
}
