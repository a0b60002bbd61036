/*
 * Adds this plugin's entries to the admin menu when the menu is built, but only for users allowed
 * to manage settings. It looks for the "Sales and marketing" top-level node and creates it if it
 * is missing. It then attaches a plugin node holding four child links: configuration, log, tax
 * mapping and invoice processing. Titles come from localization resources, so the menu text
 * follows the current language.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.ExactOnline.Infrastructure;

/// <summary>
/// Handle admin menu created event
/// </summary>
public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    #region Fields

    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    #endregion

    #region Ctor

    public AdminMenuCreatedEventConsumer(
        ILocalizationService localizationService,
        IPermissionService permissionService
        )
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    #endregion

    #region Methods

    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        // With no root there is nowhere to attach the items, so the handler exits without changing
        // anything.
        if (eventMessage.RootMenuItem == null)
            return;

        // The permission check runs before any node is created, so a user without the permission
        // also never gets an empty "Sales and marketing" node.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_SETTINGS))
            return;

        var root = eventMessage.RootMenuItem;
        // The match is an exact, case-sensitive comparison on SystemName against the top-level
        // nodes only.
        var companyNode = root.ChildNodes.FirstOrDefault(x => x.SystemName == "Sales and marketing");
        if (companyNode == null)
        {
            // This fallback node uses the same SystemName that the lookup searches for, so another
            // handler running later on the same tree would find it.
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Sales and marketing",
                Title = "Sales and marketing",
                IconClass = "fas fa-bullhorn"
            };

            root.ChildNodes.Add(companyNode);
        }

        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.ExactOnline"),
            Visible = true,
            SystemName = "ZENDATRA.NopPlugin.ExactOnline",
            IconClass = "far fa-dot-circle"
        };

        companyNode.ChildNodes.Add(pluginMenuItem);

        // Sorting by the localized title places the plugin entry among its siblings
        // alphabetically. The child links added below still appear because the sorted list keeps
        // the same pluginMenuItem object.
        companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

        // These children are added in a fixed order and are not sorted, so this order is the order
        // shown under the plugin entry.
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.ExactOnline.Configuration"),
            Url = "/Admin/ExactOnlineSettings/Configure",
            Visible = true,
            SystemName = "ZENDATRA.Plugins.ExactOnline.Configure",
            IconClass = "far fa-dot-circle"
        });
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.ExactOnline.Log"),
            Url = "/Admin/ExactOnlineLog/List",
            Visible = true,
            SystemName = "ZENDATRA.Plugins.ExactOnline.Log",
            IconClass = "far fa-dot-circle"
        });
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.ExactOnline.TaxMapping"),
            Url = "/Admin/ExactOnlineTaxMapping/List",
            Visible = true,
            SystemName = "ZENDATRA.Plugins.ExactOnline.TaxMapping.List",
            IconClass = "far fa-dot-circle"
        });
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.ExactOnline.ProcessInvoices"),
            Url = "/Admin/ExactOnlineOrderSync/List",
            Visible = true,
            SystemName = "ZENDATRA.Plugins.ExactOnline.ProcessInvoices",
            IconClass = "far fa-dot-circle"
        });
    }

    #endregion
}
