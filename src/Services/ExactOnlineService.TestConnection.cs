/*
 * Tests the Exact connection for a store scope by reading the current user and the chosen
 * division, then saves the user's name, email and package code and logs the outcome. The returned
 * tuple carries a null error on success and an empty string when the store is not connected;
 * otherwise it holds the failing step's error. Each failure is logged with the response details
 * before returning.
 */
using ExactDomain = MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// ExactOnline service
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Utilities

    /// <summary>
    /// Authenticates the connection
    /// </summary>
    /// <param name="storeScope">Store scope</param>
    /// <returns>The asynchronous task whose result contains me, the selected division, daily remaining, and the error message, if any</returns>
    public async Task<(ExactMe Me, ExactDivision SelectedDivision, long? DailyRemaining, string Error)> TestConnectionAsync(int storeScope)
    {
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

        if (!await IsConnectedAsync(settings, storeScope))
            return (null, null, null, string.Empty);

        var connection = await CreateConnectionAsync(settings, storeScope);

        var meResponse = await _exactHttpClient.GetMeAsync(connection);

        // A successful response without user data is treated as a failure with its own message.
        if (meResponse is not { IsSuccess: true, Data: not null })
        {
            var error = meResponse.IsSuccess ? "Authentication failed: The API returned successful but no user data." : meResponse.Error;

            await _logService.LogAsync(settings, storeScope, ExactDomain.ExactLogType.Connection, ExactDomain.ExactLogLevel.Error, $"Authentication failed: {error}", meResponse.FormatDetails());

            return (null, null, null, error);
        }

        var me = meResponse.Data;

        // if a division is selected, use it; otherwise use the current division
        var divisionCode = settings.Division > 0 ? settings.Division : me.CurrentDivision ?? 0;

        // The response is searched for the entry whose code equals the chosen code; only that
        // entry counts.
        var divisionsResponse = await _exactHttpClient.GetDivisionsAsync(connection, divisionCode);

        if (!divisionsResponse.IsSuccess)
        {
            await _logService.LogAsync(settings, storeScope, ExactDomain.ExactLogType.Connection, ExactDomain.ExactLogLevel.Error, $"Authentication failed: {divisionsResponse.Error}", divisionsResponse.FormatDetails());

            return (me, null, divisionsResponse.DailyRemaining, divisionsResponse.Error);
        }

        var division = divisionsResponse.Data?.FirstOrDefault(division => division.Code == divisionCode);

        if (division == null)
        {
            var error = $"Authentication failed: Division {divisionCode} not found.";

            await _logService.LogAsync(settings, storeScope, ExactDomain.ExactLogType.Connection, ExactDomain.ExactLogLevel.Error, $"Authentication failed: {error}", divisionsResponse.FormatDetails());

            return (me, null, divisionsResponse.DailyRemaining, error);
        }

        if (settings.Division > 0)
        {
            // Reads the division stored at this store scope and passes it on with whether it is
            // positive.
            var divisionValue = await GetSettingStoreAsync<int>(settings, expression => expression.Division, storeScope);

            await SaveDivisionAsync(divisionValue, division, divisionValue > 0);
        }

        // User details are saved under the store id that holds the token, which can differ from
        // storeScope.
        var tokenStoreId = await _stateService.GetTokenStoreIdAsync(storeScope);

        // Only a null FullName falls back to UserName; an empty FullName stays empty.
        settings.ConnectedUserName = me.FullName?.Trim() ?? me.UserName?.Trim() ?? string.Empty;
        settings.ConnectedUserEmail = me.Email?.Trim() ?? me.UserName?.Trim() ?? string.Empty;
        settings.PackageCode = me.PackageCode?.Trim() ?? string.Empty;

        await _settingService.SaveSettingAsync(settings, expression => expression.ConnectedUserName, tokenStoreId, false);

        await _settingService.SaveSettingAsync(settings, expression => expression.ConnectedUserEmail, tokenStoreId, false);

        await _settingService.SaveSettingAsync(settings, expression => expression.PackageCode, tokenStoreId, false);

        // The saves above pass false for cache clearing, so the cache is cleared once here.
        await _settingService.ClearCacheAsync();

        await _logService.LogAsync(settings, storeScope, ExactDomain.ExactLogType.Connection, ExactDomain.ExactLogLevel.Success,
            $"Authentication connected. User: {me.FullName} ({me.UserName}), package: {me.PackageCode}, division: {division.Code} ({division.Description}), country: {division.Country}, currency: {division.Currency}, VAT: {division.VATNumber}, daily API remaining: {divisionsResponse.DailyRemaining?.ToString() ?? "unknown"}",
            divisionsResponse.FormatDetails());

        // DailyRemaining is taken from the divisions response.
        return (me, division, divisionsResponse.DailyRemaining, null);
    }

    #endregion
}
