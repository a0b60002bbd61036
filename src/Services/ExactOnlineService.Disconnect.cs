/*
 * Disconnects Exact Online either for the default scope (0) or for one store. For scope 0, the
 * tokens are overwritten with empty values, the connection user, package code and connect time are
 * blanked and saved at store 0, and the default division is cleared through SaveDivisionAsync. For
 * a store scope, the store's tokens and its store-specific connection and division settings are
 * deleted. Both paths then clear the settings cache, the static access-token cache and the service
 * cache, and write a connection log entry.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    /// <summary>
    /// Fails only for a store scope that has no token store. The default scope always proceeds and
    /// returns success.
    /// </summary>
    public async Task<(bool Success, string Error)> DisconnectAsync(int storeScope)
    {
        // Get a strongly typed settings object based on the current store selected in the administration area
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
        var id = await _stateService.GetTokenStoreIdAsync(storeScope);
        // A store without its own token store has nothing to disconnect. Scope 0 is never rejected
        // here.
        if (storeScope > 0 && id == 0)
            return (false, "There aren't any tokens store to disconnect");

        // delete all tokens from the store
        if (storeScope == 0)
        {
            // delete tokens when disconnect from the default window
            await _stateService.SaveTokensAsync(0, string.Empty, string.Empty, null);

            // These values are blanked rather than deleted because scope 0 holds the default
            // setting rows.
            settings.ConnectedUserName = string.Empty;
            settings.ConnectedUserEmail = string.Empty;
            settings.PackageCode = string.Empty;
            settings.ConnectedOnUtc = null;
            // Each save passes clearCache false, so the cache is cleared once below instead of
            // after every save.
            await _settingService.SaveSettingAsync(settings, x => x.ConnectedUserName, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.ConnectedUserEmail, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.PackageCode, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.ConnectedOnUtc, 0, false);
            await _settingService.ClearCacheAsync();

            // Save to only the default division setting record.
            await SaveDivisionAsync(0, null);
        }
        else
        {
            // Deleting the store-specific rows lets the store fall back to the default-scope
            // values.
            await _stateService.DeleteTokensAsync(storeScope);

            await _settingService.DeleteSettingAsync(settings, x => x.ConnectedUserName, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.ConnectedUserEmail, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.PackageCode, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.ConnectedOnUtc, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.Division, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.DivisionName, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.DivisionCurrency, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.DivisionCountry, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.DivisionVatNumber, storeScope);
        }

        // Runs for both branches. In the default branch it follows the earlier clear and
        // SaveDivisionAsync.
        await _settingService.ClearCacheAsync();

        // Clear the cached access tokens.
        ExactHttpClient.ClearAccessTokens();
        // Also clears the service's own cache, so nothing from the old connection is reused.
        await ClearCacheAsync();

        // Log the disconnect action.
        await _logService.LogAsync(settings, storeScope, ExactLogType.Connection, ExactLogLevel.Success,
            storeScope == 0 ? "Disconnected from Exact Online." : "Disconnected from Exact Online for this store.");

        return (true, null);
    }
}
