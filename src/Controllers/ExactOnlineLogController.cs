/*
 * Backs the admin pages for the Exact Online plugin's log, and every action requires the
 * manage-settings permission. List prepares an empty search model with store, log type and log
 * level dropdowns. LogList turns a posted search model into one grid page of JSON rows, fetching
 * the page's orders in one batch and store names once. View shows a single entry with its details.
 * Delete, DeleteSelected and ClearAll remove one entry, a chosen set, or the whole log through the
 * log service.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers;

public class ExactOnlineLogController : BaseAdminController
{
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    private readonly IExactLogService _logService;

    public ExactOnlineLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        IExactLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _logService = logService;
    }

    private static string ViewPath(string viewName)
        => ExactOnlineDefaults.ViewsPath + viewName;

    /// <summary>
    /// Every dropdown gets an "All" entry with value "0" at the top, and LogList reads any id of 0
    /// or less as no filter. The enum lists are built by calling ToSelectListAsync on one enum
    /// member, which only picks the enum type because nothing is marked selected. Each item is then
    /// copied with just its Value and Text.
    /// </summary>
    private async Task PrepareLogSearchModelAsync(ExactLogSearchModel searchModel)
    {
        searchModel.SetGridPageSize();

        var all = await _localizationService.GetResourceAsync("Admin.Common.All");

        searchModel.AvailableStores.Add(new SelectListItem { Value = "0", Text = all });
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            searchModel.AvailableStores.Add(new SelectListItem
            {
                Value = store.Id.ToString(),
                Text = store.Name
            });
        }

        searchModel.AvailableLogTypes = (await ExactLogType.OrderUpload.ToSelectListAsync(markCurrentAsSelected: false, useLocalization: true))
            .Select(item => new SelectListItem { Value = item.Value, Text = item.Text }).ToList();
        searchModel.AvailableLogTypes.Insert(0, new SelectListItem { Value = "0", Text = all });

        searchModel.AvailableLogLevels = (await ExactLogLevel.Success.ToSelectListAsync(markCurrentAsSelected: false, useLocalization: true))
            .Select(item => new SelectListItem { Value = item.Value, Text = item.Text }).ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem { Value = "0", Text = all });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? orderId = null)
    {
        // An order id of zero, a negative id or no id opens the list unfiltered. A positive id
        // presets the order filter, for example List(42) shows only entries for order 42.
        var model = new ExactLogSearchModel { OrderId = (orderId.HasValue && orderId.Value > 0) ? orderId : null };

        await PrepareLogSearchModelAsync(model);

        return View(ViewPath(ExactOnlineDefaults.LogListViewName), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LogList(ExactLogSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        DateTime? createdFromUtc = searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null;
        // The upper bound moves forward one day so entries made during the chosen last day are
        // still inside the range. A CreatedTo of 5 March becomes the UTC equivalent of 6 March
        // 00:00 local time.
        DateTime? createdToUtc = searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : null;

        // Zero or negative filter values go to the service as null, meaning no filter. Page is
        // reduced by one because the grid counts pages from 1 and the service takes a zero-based
        // page index.
        var logItems = await _logService.SearchAsync(createdFromUtc, createdToUtc,
            (searchModel.StoreId > 0) ? searchModel.StoreId : null,
            (searchModel.LogTypeId > 0) ? searchModel.LogTypeId : null,
            (searchModel.LogLevelId > 0) ? searchModel.LogLevelId : null,
            (searchModel.OrderId > 0) ? searchModel.OrderId : null,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);

        // Order ids of 0 are skipped and duplicates are removed, so orders are loaded in a single
        // call and not once per row. The result is keyed by order id for lookup while the rows are
        // projected.
        var orders = (await _orderService.GetOrdersByIdsAsync(logItems
            .Where(item => item.OrderId > 0)
            .Select(item => item.OrderId)
            .Distinct()
            .ToArray()))
            .ToDictionary(order => order.Id);

        // A log entry whose StoreId matches no store, such as 0, gets a null StoreName.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        // When an order can't be found, the raw id is shown as its number. OrderId 42 with no
        // matching order shows "42", and OrderId 0 shows nothing. Log types and levels are shown
        // as localized enum names, and creation times are converted from UTC to the current user's
        // time. Details are left out of the grid rows.
        var model = await new ExactLogListModel().PrepareToGridAsync(searchModel, logItems, () => logItems.SelectAwait(async logItem => new ExactLogModel
        {
            Id = logItem.Id,
            StoreName = stores.GetValueOrDefault(logItem.StoreId),
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            OrderId = logItem.OrderId,
            CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            Sku = logItem.Sku,
            Message = logItem.Message,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> View(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // An unknown id sends the user back to the list rather than showing an error page.
        if (logItem is null)
            return RedirectToAction("List");

        // The store and the order are looked up only for positive ids, so entries not tied to a
        // store or an order skip those queries.
        var store = (logItem.StoreId > 0) ? await _storeService.GetStoreByIdAsync(logItem.StoreId) : null;
        var order = (logItem.OrderId > 0) ? await _orderService.GetOrderByIdAsync(logItem.OrderId) : null;

        var model = new ExactLogModel
        {
            Id = logItem.Id,
            StoreName = store?.Name,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            OrderId = logItem.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            Sku = logItem.Sku,
            Message = logItem.Message,
            Details = logItem.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return View(ViewPath(ExactOnlineDefaults.LogViewName), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // An id that no longer exists is ignored, and the success notification appears only when
        // something was actually deleted.
        if (logItem is not null)
        {
            await _logService.DeleteAsync(logItem);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Service.LogDeleted"));
        }

        return RedirectToAction("List");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 without calling the service, so the success JSON
        // is sent only after a real deletion request.
        if (selectedIds is null || !selectedIds.Any())
            return NoContent();

        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ClearAll()
    {
        // This call has no filters, so it ignores any store, type, level or date currently chosen
        // in the grid.
        await _logService.ClearAsync();

        return Json(new { Result = true });
    }
}
