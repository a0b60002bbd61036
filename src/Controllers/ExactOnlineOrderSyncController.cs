/*
 * Serves the admin page and AJAX endpoints that track how store orders and refunds are synced to
 * an external invoicing system. List renders the search page, and SyncList answers the grid's
 * posts by searching sync records, bulk-loading their orders, refunds and store names, and passing
 * each row to ExactModelFactory. The per-order actions (export, status refresh, document send,
 * refund send) delegate to IExactOnlineService and report through admin notifications plus a JSON
 * Result flag; the PDF downloads either stream the file or redirect back to the order. The bulk
 * actions turn selected or missing orders into queue requests and reply with a Message string.
 * Most order actions refuse vendor accounts, but List, SyncList, RetrySelected and QueueMissing do
 * not check for vendors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Factories;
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
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers;

public class ExactOnlineOrderSyncController : BaseAdminController
{
    #region Fields

    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IExactOnlineService _exactOnlineService;
    private readonly IExactOrderSyncService _orderSyncService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly ExactModelFactory _modelFactory;

    #endregion

    #region Ctor

    public ExactOnlineOrderSyncController(
        IDateTimeHelper dateTimeHelper,
        IExactOnlineService exactOnlineService,
        IExactOrderSyncService orderSyncService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        IWorkContext workContext,
        ExactModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _exactOnlineService = exactOnlineService;
        _orderSyncService = orderSyncService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _workContext = workContext;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Callers pass the bare view name; the ".cshtml" extension is appended here.
    /// </summary>
    private static string GetViewPath(string viewName) => ExactOnlineDefaults.ViewsPath + viewName + ".cshtml";

    /// <summary>
    /// Turns a comma-separated id string into positive, distinct ints, and null input gives an
    /// empty list. Example: "3, 5,,x,5,-2" splits and trims to 3, 5, x, 5, -2, which parse to 3, 5,
    /// 0, 5, -2. Filtering out values of zero or less leaves 3, 5, 5, and Distinct gives [3, 5].
    /// Entries that are not numbers are dropped silently, with no error.
    /// </summary>
    private static IList<int> ParseIds(string selectedIds)
    {
        return (selectedIds ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => int.TryParse(id, out var i) ? i : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Fills the dropdowns and defaults for the list page. Each "All" entry uses the value that
    /// SyncList reads as no filter.
    /// </summary>
    private async Task PrepareSearchModelAsync(ExactOrderSyncSearchModel searchModel)
    {
        var allResource = await _localizationService.GetResourceAsync("Admin.Common.All");

        searchModel.SetGridPageSize();

        searchModel.AvailableStores.Add(new SelectListItem(allResource, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // Pending only selects which enum type to list; every value of the enum becomes an item.
        // The items are re-projected so that only their text and value are kept.
        searchModel.AvailableStatuses = (await ExactSyncStatus.Pending.ToSelectListAsync(markCurrentAsSelected: false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableStatuses.Insert(0, new SelectListItem(allResource, "0"));

        searchModel.AvailablePaymentStatuses = (await ExactPaymentStatus.None.ToSelectListAsync(markCurrentAsSelected: false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        // Payment status uses -1 for "All" because SyncList treats 0 as a real filter (it tests >=
        // 0), while stores and statuses use 0.
        searchModel.AvailablePaymentStatuses.Insert(0, new SelectListItem(allResource, "-1"));
        searchModel.PaymentStatusId = -1;

        // The default missing-orders range is the last 30 days, counted from the server's local
        // date. QueueMissing later converts the chosen dates using the user's time zone.
        searchModel.MissingFrom = DateTime.Today.AddDays(-30);
        searchModel.MissingTo = DateTime.Today;
    }

    /// <summary>
    /// When error is null or empty, it formats the localized success resource with args and shows a
    /// success notification; otherwise it shows the raw error. Null args, for example from
    /// sync?.InvoiceNumber, are formatted as empty text. The JSON Result is true only when error is
    /// empty.
    /// </summary>
    private async Task<IActionResult> HandleResultAsync(string error, string successResource, params object[] args)
    {
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync(successResource), args));
        else
            _notificationService.ErrorNotification(error);

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    /// <summary>
    /// Returns whether the current user is a vendor.
    /// </summary>
    private async Task<bool> VendorAccessDeniedCheckAsync()
    {
        // A true result means the caller must deny access.
        return (await _workContext.GetCurrentVendorAsync()) != null;
    }

    private async Task<IActionResult> VendorAccessDeniedResultAsync()
    {
        _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("ZENDATRA.Exact.AccessDenied"));
        // Returns the same { Result } shape as the other AJAX actions, so the client reads a
        // denial as a failure.
        return Json(new { Result = false });
    }

    #endregion

    #region Order sync list

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var model = new ExactOrderSyncSearchModel();
        await PrepareSearchModelAsync(model);

        return View(GetViewPath("ExactOnline.OrderSyncList"), model);
    }

    /// <summary>
    /// Maps the grid filters to optional service filters. A store, status or order id of zero or
    /// less means no filter, but payment status filters from 0 upward. The grid's 1-based Page
    /// becomes a 0-based page index.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SyncList(ExactOrderSyncSearchModel searchModel)
    {
        //get order sync records
        var records = await _orderSyncService.SearchAsync(
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            paymentStatusId: searchModel.PaymentStatusId >= 0 ? searchModel.PaymentStatusId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            invoiceText: searchModel.InvoiceText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        //fetch related orders, refunds and stores in bulk
        var orderIds = records.Select(record => record.OrderId).Distinct().ToArray();
        // Orders missing from the dictionary reach the factory as null through GetValueOrDefault,
        // and the same applies to store names.
        var orders = (await _orderService.GetOrdersByIdsAsync(orderIds)).ToDictionary(order => order.Id);
        // The lookup's indexer returns an empty sequence for an order with no refunds, so every
        // row gets a list and never null.
        var refunds = (await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);
        var storeNames = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        //prepare list model
        var model = await new ExactOrderSyncListModel().PrepareToGridAsync(searchModel, records, () =>
        {
            // Runs only when PrepareToGridAsync asks for rows. Each record is projected
            // asynchronously, using the dictionaries built above so there are no database calls
            // per row.
            return records.SelectAwait(async record => await _modelFactory.PrepareSyncModelAsync(
                record,
                orders.GetValueOrDefault(record.OrderId),
                storeNames.GetValueOrDefault(record.StoreId),
                refunds[record.OrderId].ToList()));
        });

        return Json(model);
    }

    /// <summary>
    /// Counts as success only when there is no error message and the outcome is Uploaded,
    /// AlreadyUploaded or AlreadyExists. Warnings are shown only on success. On failure, the error
    /// text falls back to the outcome's name.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> ExportOrder(int orderId)
    {
        if (await VendorAccessDeniedCheckAsync())
            return await VendorAccessDeniedResultAsync();

        // Only the upload result is used, and the first tuple element is discarded.
        var (_, result) = await _exactOnlineService.ExportOrderManuallyAsync(orderId);

        var succeeded = string.IsNullOrEmpty(result.ErrorMessage)
            && result.Outcome is ExactUploadResult.UploadOutcome.Uploaded or ExactUploadResult.UploadOutcome.AlreadyUploaded
                or ExactUploadResult.UploadOutcome.AlreadyExists;

        if (succeeded)
        {
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Exact.ExportOrder.Success"), result.InvoiceNumber));
            if (!string.IsNullOrEmpty(result.Warnings))
                _notificationService.WarningNotification(result.Warnings);
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Exact.ExportOrder.Error"),
                string.IsNullOrEmpty(result.ErrorMessage) ? result.Outcome.ToString() : result.ErrorMessage));
        }

        return Json(new { Result = succeeded });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> RefreshStatus(int orderId)
    {
        if (await VendorAccessDeniedCheckAsync())
            return await VendorAccessDeniedResultAsync();

        // The success text is formatted with the invoice number and status of the refreshed sync
        // record.
        var (sync, error) = await _exactOnlineService.RefreshStatusManuallyAsync(orderId);

        return await HandleResultAsync(error, "ZENDATRA.Exact.RefreshStatus.Success", sync?.InvoiceNumber, sync?.InvoiceStatus);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendDocument(int orderId)
    {
        if (await VendorAccessDeniedCheckAsync())
            return await VendorAccessDeniedResultAsync();

        var (sync, error) = await _exactOnlineService.SendDocumentManuallyAsync(orderId);

        // The success message is built by HandleResultAsync and includes the sync record's invoice
        // number.
        return await HandleResultAsync(error, "ZENDATRA.Exact.SendDocument.Success", sync?.InvoiceNumber);
    }

    #endregion

    #region Download invoice / credit note

    /// <summary>
    /// This is a GET navigation rather than AJAX, so a vendor gets the access-denied view instead
    /// of JSON. A null PDF means failure: the error is shown and the user is sent back to the
    /// order's edit page.
    /// </summary>
    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> DownloadInvoice(int orderId)
    {
        if (await VendorAccessDeniedCheckAsync())
            return AccessDeniedView();

        var (pdf, fileName, error) = await _exactOnlineService.GetInvoicePdfAsync(orderId);
        if (pdf != null)
            return File(pdf, MimeTypes.ApplicationPdf, fileName);

        _notificationService.ErrorNotification(error);
        return RedirectToAction("Edit", "Order", new { id = orderId });
    }

    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> DownloadCreditNote(int refundId)
    {
        if (await VendorAccessDeniedCheckAsync())
            return AccessDeniedView();

        var (pdf, fileName, error) = await _exactOnlineService.GetCreditNotePdfAsync(refundId);
        if (pdf != null)
            return File(pdf, MimeTypes.ApplicationPdf, fileName);

        _notificationService.ErrorNotification(error);
        // The refund is loaded only after a failure, to find which order page to return to. If the
        // refund doesn't exist, the user goes to the order list instead.
        var refund = await _orderSyncService.GetRefundByIdAsync(refundId);

        return refund == null ? RedirectToAction("List", "Order") : RedirectToAction("Edit", "Order", new { id = refund.OrderId });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendRefund(int refundId)
    {
        if (await VendorAccessDeniedCheckAsync())
            return await VendorAccessDeniedResultAsync();

        var (refund, error) = await _exactOnlineService.SendRefundManuallyAsync(refundId);

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("ZENDATRA.Exact.SendRefund.Success"));
            // Even after a successful send, a LastError stored on the refund is shown as a
            // warning.
            if (!string.IsNullOrEmpty(refund?.LastError))
                _notificationService.WarningNotification(refund.LastError);
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Exact.SendRefund.Error"), error));
        }

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    #endregion

    #region Bulk queueing

    /// <summary>
    /// Ids arrive as one comma-separated string of order ids, cleaned by ParseIds. This endpoint
    /// and the other bulk endpoints reply with a Message rather than a Result flag, including for a
    /// vendor denial or an empty selection.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> QueueSelected(string selectedIds)
    {
        if (await VendorAccessDeniedCheckAsync())
            return Json(new { Message = await _localizationService.GetResourceAsync("ZENDATRA.Exact.AccessDenied") });

        var orderIds = ParseIds(selectedIds);
        if (!orderIds.Any())
            return Json(new { Message = await _localizationService.GetResourceAsync("ZENDATRA.Exact.QueueSelected.NoneSelected") });

        var (queued, skipped) = await _exactOnlineService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Exact.QueueSelected.Success"), queued, skipped)
        });
    }

    /// <summary>
    /// The ids here are sync record ids, not order ids, so each one is resolved to its OrderId. Ids
    /// with no record are skipped silently, and the skipped count from QueueOrdersAsync covers only
    /// the resolved orders.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RetrySelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return Json(new { Message = await _localizationService.GetResourceAsync("ZENDATRA.Exact.RetrySelected.NoneSelected") });

        var orderIds = new System.Collections.Generic.List<int>();
        foreach (var syncId in selectedIds.Distinct())
        {
            // Loads one record per distinct id, so the number of lookups grows with the size of
            // the selection.
            var sync = await _orderSyncService.GetByIdAsync(syncId);
            if (sync != null)
                orderIds.Add(sync.OrderId);
        }

        var (queued, skipped) = await _exactOnlineService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Exact.RetrySelected.Success"), queued, skipped)
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> QueueMissing(int storeId, DateTime? from, DateTime? to)
    {
        // Both dates are required, and from must not be later than to. An equal from and to date
        // is allowed and covers that single day.
        if (!from.HasValue || !to.HasValue || from.Value > to.Value)
            return Json(new { Message = await _localizationService.GetResourceAsync("ZENDATRA.Exact.QueueMissing.InvalidRange") });

        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        var fromUtc = _dateTimeHelper.ConvertToUtcTime(from.Value.Date, timeZone);
        // Widens the range to whole days in the user's time zone before converting to UTC. For
        // example, a from and to of the 10th become the 10th at 00:00:00 through the 10th at
        // 23:59:59 local time.
        var toUtc = _dateTimeHelper.ConvertToUtcTime(to.Value.Date.AddDays(1).AddSeconds(-1), timeZone);

        // A storeId of zero or less searches all stores. The second count is the number of orders
        // that were already tracked, and it fills the success message's second placeholder.
        var (queued, existing) = await _exactOnlineService.QueueMissingOrdersAsync(storeId > 0 ? storeId : null, fromUtc, toUtc);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Exact.QueueMissing.Success"), queued, existing)
        });
    }

    #endregion
}
