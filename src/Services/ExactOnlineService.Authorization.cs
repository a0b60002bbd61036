/*
 * Completes the OAuth connection for a store scope: it exchanges the authorization code for
 * tokens, clears the token and settings caches, and saves the tokens and connection date. It then
 * builds a connection and seeds it with the new access token so the profile call can use it, and
 * saves the user name, email and package from the profile. Finally it picks and saves a default
 * division, proposes default settings, and logs the result. Failures of the token exchange or the
 * profile call return early with a message; the tokens are only saved once the exchange succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Represents the ExactOnlineService implementation.
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Connection

    /// <summary>
    /// Exchanges an authorization code for tokens and validates the Exact account.
    /// </summary>
    /// <param name="storeScope">The store identifier; <c>0</c> is used for shared settings.</param>
    /// <param name="code">The authorization code returned by Exact.</param>
    /// <param name="store">The store used to compute the redirect URI.</param>
    /// <returns>A tuple containing a success flag and a notification message.</returns>
    public async Task<(bool Success, string Error)> CompleteAuthorizationAsync(int storeScope, Store store, string code)
    {
        //get saved settings
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

        //get tokens with code
        var (tokens, error) = await _exactHttpClient.ExchangeCodeAsync(settings.Region, settings.ClientId, settings.ClientSecret, code, GetRedirectUri(store));
        // A null tokens result means the exchange failed; nothing has been saved yet, so the
        // existing connection settings are left unchanged.
        if (tokens == null)
        {
            //log and notify
            await _logService.LogAsync(settings, storeScope, ExactLogType.Connection, ExactLogLevel.Error, $"[Connect] {error}");

            return (false, error);
        }

        //store tokens and connection date
        ExactHttpClient.ClearAccessTokens();
        // Caches are cleared before the new tokens are saved, so no access token, daily limit data
        // or cached item from the earlier credentials is reused.
        await ClearCacheAsync();

        DateTime now = DateTime.UtcNow;
        // An ExpiresIn of zero or less falls back to 600 seconds; for example, 3600 gives an
        // expiry one hour from now.
        DateTime expirationDate = now.AddSeconds(tokens.ExpiresIn > 0 ? tokens.ExpiresIn : 600);
        string accessToken = tokens.AccessToken.Trim();

        settings.ConnectedOnUtc = DateTime.UtcNow;
        // Scope 0 holds the shared settings, so the values are only saved as a per-store override
        // for a real store.
        var overrideStore = storeScope != 0;
        await _stateService.SaveTokensAsync(storeScope, tokens.RefreshToken.Trim(), accessToken, expirationDate);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, p => p.ConnectedOnUtc, overrideStore, storeScope, false);
        await _settingService.ClearCacheAsync();

        //Create Exact Online connection object
        var connection = await CreateConnectionAsync(settings, storeScope);
        // Caches the new access token under the connection's refresh token, so GetMeAsync can use
        // it without a refresh; RememberAccessToken does nothing when that refresh token is blank.
        ExactHttpClient.RememberAccessToken(connection, accessToken, expirationDate);

        //get authenticated account
        var me = await _exactHttpClient.GetMeAsync(connection);
        if (!me.IsSuccess || me.Data == null)
        {
            // A successful call without data still fails, with the localized profile error.
            error = me.IsSuccess ? T("MelveVo.Exact.Error.Profile") : me.Error;

            await _logService.LogAsync(settings, storeScope, ExactLogType.Connection, ExactLogLevel.Error, $"[Profile] {error}", me.FormatDetails());

            return (false, error);
        }

        // Each value falls back to UserName and then to an empty string, so null is never saved.
        settings.ConnectedUserName = me.Data.FullName?.Trim() ?? me.Data.UserName?.Trim() ?? string.Empty;
        settings.ConnectedUserEmail = me.Data.Email?.Trim() ?? me.Data.UserName?.Trim() ?? string.Empty;
        settings.PackageCode = me.Data.PackageCode?.Trim() ?? string.Empty;

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, p => p.ConnectedUserName, overrideStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, p => p.ConnectedUserEmail, overrideStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, p => p.PackageCode, overrideStore, storeScope, false);
        await _settingService.ClearCacheAsync();

        //Save default division
        var currentDivision = me.Data.CurrentDivision ?? settings.Division;

        // A failed call leaves Data null, which gives an empty active list rather than an error.
        var divisions = await _exactHttpClient.GetDivisionsAsync(connection, currentDivision);
        // A null Status counts as active, like status 1.
        var active = divisions.Data?.Where(item => item.Status == null || item.Status == 1).ToList() ?? new List<ExactDivision>();

        // Preference order: the profile's current division, then the primary one, then the first
        // active one.
        var selected = active.FirstOrDefault(item => item.Code == me.Data.CurrentDivision) ?? active.FirstOrDefault(item => item.IsPrimary == true) ?? active.FirstOrDefault();

        // When no active division is found but the profile names a current division, a division
        // with only that code is saved.
        if (selected == null && me.Data.CurrentDivision > 0)
        {
            selected = new ExactDivision
            {
                Code = me.Data.CurrentDivision.Value
            };
        }

        if (selected != null)
            await SaveDivisionAsync(storeScope, selected, overrideStore);

        //propose default settings
        await ProposeDefaultsAsync(storeScope);

        //log and notify
        await _logService.LogAsync(settings, storeScope, ExactLogType.Connection, ExactLogLevel.Success, $"[Connect] Account: {settings.ConnectedUserName}, email: {settings.ConnectedUserEmail}, package: {settings.PackageCode}, division: {selected?.Code}, description: {selected?.Description}, count: {active.Count}",
            divisions.IsSuccess ? null : divisions.FormatDetails());

        var connected = await _localizationService.GetResourceAsync("MelveVo.Exact.Connection.Success");
        // The message shows the division description, then its code, then a localized unknown
        // text.
        return (true, string.Format(connected, settings.ConnectedUserName, selected?.Description ?? selected?.Code.ToString() ?? T("MelveVo.Exact.Common.Unknown")));
    }
    #endregion
}
