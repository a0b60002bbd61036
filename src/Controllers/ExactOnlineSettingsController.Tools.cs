/*
 * Admin actions around the configuration page. Some are bound to buttons on the Configure form and
 * first save the posted settings. One runs the order export synchronously and reports the counts
 * as JSON. Others restore locale resources, clear or download the log file, or renew the trial,
 * and then re-render the configuration page. A helper turns an enum value into plain select list
 * entries for dropdowns.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers;

public partial class ExactOnlineSettingsController : BaseAdminController
{
    /// <summary>
    /// Handles the Configure post when the create-standard-items button is pressed. The form is
    /// saved first so the item creation works with the values just entered, such as new credentials
    /// or division.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [FormValueRequired("createstandarditems")]
    public async Task<IActionResult> CreateStandardItems(ConfigurationModel model)
    {
        var (storeScope, _) = await GetConfigurationStoreAsync();
        await SaveSettingsAsync(storeScope, model);

        // The service returns a success flag and a message to show, which is reported as success
        // or error.
        var (success, message) = await _exactOnlineService.CreateStandardItemsAsync(storeScope);
        if (success)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.ErrorNotification(message);

        return RedirectToConfigure();
    }

    /// <summary>
    /// Runs the order export on request from the page, waiting for the run to finish, and answers
    /// with JSON holding a success flag and a message instead of a page.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask()
    {
        try
        {
            // The result carries the run's counters, a busy flag, a daily-limit flag and a list of
            // error texts; all are folded into one message below.
            var runResult = await _exactOnlineService.ExportOrdersAsync(waitForRun: true);
            string message;

            // A busy result with nothing processed means another run held the task, so only the
            // busy text is shown. Otherwise the completed text is formatted with seven counters in
            // the order processed, succeeded, failed, skipped, documents sent, refunds created and
            // orders marked paid. The resource text must use placeholders {0} to {6} in that
            // order.
            if (runResult.IsBusy && runResult.Processed == 0)
                message = await _localizationService
                    .GetResourceAsync("Admin.MelveVo.ExactOnline.Settings.Messages.TaskBusy");
            else
            {
                message = string.Format(
                    await _localizationService.GetResourceAsync(
                        "Admin.MelveVo.ExactOnline.Settings.Messages.TaskCompleted"),
                    runResult.Processed,
                    runResult.Succeeded,
                    runResult.Failed,
                    runResult.Skipped,
                    runResult.DocumentsSent,
                    runResult.RefundsCreated,
                    runResult.OrdersMarkedPaid);

                // A busy flag with some orders processed appends the busy text after the counts.
                if (runResult.IsBusy)
                    message += Environment.NewLine +
                               await _localizationService.GetResourceAsync(
                                   "Admin.MelveVo.ExactOnline.Settings.Messages.TaskBusy");
            }

            if (runResult.DailyLimitReached)
                message += Environment.NewLine +
                           await _localizationService.GetResourceAsync(
                               "Admin.MelveVo.ExactOnline.Settings.Messages.TaskDailyLimitReached");

            // Each error text goes on its own line after the summary.
            if (runResult.Errors.Any())
                message += Environment.NewLine + string.Join(Environment.NewLine, runResult.Errors);

            // Success is reported as false whenever any error was returned, even if other orders
            // succeeded.
            return Json(new { success = !runResult.Errors.Any(), message });
        }
        catch (Exception ex)
        {
            // Any exception is turned into a failed JSON answer carrying its message, so the page
            // always receives JSON.
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }

    /// <summary>
    /// nopCommerce builds the localized list of the enum's values with none marked selected. Each
    /// entry is then copied into a new item holding only its text and value.
    /// </summary>
    private async Task<IList<SelectListItem>> PrepareEnumSelectListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        var selectList = await value.ToSelectListAsync(false);
        return selectList.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            // Reinstalls the plugin's locale resources; a failure is shown as an error
            // notification instead of breaking the page.
            await InstallLocaleResources.InstallAsync();
            _notificationService.SuccessNotification(await _localizationService
                .GetResourceAsync("Admin.MelveVo.ExactOnline.Settings.Fields.Logging.RestoreDefaultResourcesDone"));
        }
        catch (Exception ex)
        {
            await _notificationService.ErrorNotificationAsync(ex);
        }

        return await Configure();
    }

    [HttpPost, ActionName("Configure")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [FormValueRequired("clearlogfile")]
    public async Task<IActionResult> ClearLogFile()
    {
        // Handles the Configure post when the clear-log button is pressed, empties the plugin's
        // log file and re-renders the page.
        _zendatraLogger.ClearLogFile();
        return await Configure();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        // A null result means there is no log to read, and the configuration page is shown instead
        // of a download.
        var fileBytes = await _zendatraLogger.ReadAllBytesAsync();
        if (fileBytes is null)
            return await Configure();

        // The log is sent as plain text under the file name taken from the log file's path.
        return File(fileBytes, "text/plain", _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));
    }

    [HttpPost, ActionName("Configure")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [FormValueRequired("extendtrial")]
    public async Task<IActionResult> ExtendTrial()
    {
        // Renewal failure produces notifications only when the plugin reports errors; otherwise
        // the page is re-rendered without a message.
        var trialStatus = await _plugin.RenewTrialPeriodAsync();
        if (!trialStatus)
        {
            if (_plugin.HasErrors())
            {
                foreach (var error in _plugin.GetErrors())
                    _notificationService.ErrorNotification(error);
            }
        }
        else
            _notificationService.SuccessNotification(
                "Extending your trial period was successful, the 60 day trial mode is re-enabled!");

        return await Configure();
    }
}
