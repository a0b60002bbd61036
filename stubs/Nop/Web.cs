// Stand-in for nopCommerce's web framework (Nop.Web.Framework, Nop.Web.Areas.Admin): base controllers, models,
// filters, menu, widget zones and admin events, with the plain behaviour the plugin relies on.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// The stub answers with a bare 403 status and the text "Access denied", whereas
        /// nopCommerce's BaseController redirects to the AccessDenied action of the Security
        /// controller and passes the requested page URL along.
        /// </summary>
        public virtual IActionResult AccessDeniedView() => StatusCode(403, "Access denied");
    }

    /// <summary>The action is chosen only when the posted form holds one of these button names.</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!Microsoft.AspNetCore.Http.HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;
            // A key matches either exactly or when it starts with the button name followed by "[",
            // both in one check; nopCommerce instead picks exact or prefix matching through a
            // FormValueRequirement argument and uses exact matching by default.
            return submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)
                || key.StartsWith(name + "[", StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController;
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass = 0,
        Recommendation = 1,
        CopyrightRemovalKey = 2,
        Warning = 3,
        Fail = 4
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Events
{
    public class AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
    {
        public AdminMenuItem RootMenuItem { get; } = rootMenuItem;
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string OrderDetailsBlock => "admin_order_details_block";
        public static string OrderDetailsButtons => "admin_order_details_buttons";
        public static string OrderListButtons => "admin_order_list_buttons";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>nopCommerce adds its proxy settings here; the stand-in has no proxy.</summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder) => httpClientBuilder;
    }
}

namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; } = true;
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }

    /// <summary>Grid paging as the grids post it: Start and Length, Page counted from 1.</summary>
    public abstract record BaseSearchModel : BaseNopModel
    {
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length;
        public int Start { get; set; }
        public int Length { get; set; } = 15;
        public int Draw { get; set; }
        public string AvailablePageSizes { get; set; }

        /// <summary>
        /// The size 15 and the choice list "15, 50, 100" are fixed in this stub, while nopCommerce
        /// reads the default grid page size and the page size choices from the admin area settings.
        /// </summary>
        public void SetGridPageSize()
        {
            Start = 0;
            Length = 15;
            AvailablePageSizes = "15, 50, 100";
        }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);
            listModel.Data = data;
            listModel.Draw = searchModel?.Draw ?? 0;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    public class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = [permissionSystemName];
        }

        private class CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService) : IAsyncAuthorizationFilter
        {
            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (!await permissionService.AuthorizeAsync(permissionSystemName))
                    context.Result = new StatusCodeResult(403);
            }
        }
    }

    /// <summary>Sets a bool action parameter to whether the posted form holds the named key.</summary>
    public class ParameterBasedOnFormNameAttribute : TypeFilterAttribute
    {
        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : base(typeof(ParameterBasedOnFormNameFilter))
        {
            Arguments = [formKeyName, actionParameterName];
        }

        private class ParameterBasedOnFormNameFilter(string formKeyName, string actionParameterName) : IActionFilter
        {
            public void OnActionExecuting(ActionExecutingContext context)
            {
                var request = context.HttpContext.Request;
                context.ActionArguments[actionParameterName] = request.HasFormContentType &&
                    request.Form.Keys.Any(key => key.Equals(formKeyName, StringComparison.InvariantCultureIgnoreCase));
            }

            public void OnActionExecuted(ActionExecutedContext context)
            {
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute;
}

// Namespaces the plugin imports without using a type from them.
namespace Nop.Web.Framework.Extensions { public static class FrameworkExtensionsNamespace; }
namespace Nop.Web.Framework.Mvc { public class MvcNamespace; }
namespace Nop.Web.Framework.Mvc.Routing { public class RoutingNamespace; }
