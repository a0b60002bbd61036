/*
 * Keeps named state values per store in their own table, keyed by a trimmed, lowercased name and a
 * store id, where store 0 holds the shared row. Before doing anything else, most public methods
 * run a one-time import that copies matching rows from the settings table into the state table. A
 * static lock and a marker row in store 0 guard that import. Values are stored as
 * invariant-culture text and converted back with type converters. Reads can fall back from a
 * store's own row to the shared row, and token reads take all three values from a single store id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using MelveVo.Plugin.Misc.ExactOnline.Domain;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public class ExactOnlineStateService : IExactOnlineStateService
{
    /// <summary>
    /// These are static, so every instance shares them and the import runs at most once per
    /// process; volatile lets the unlocked fast-path check see the flag set by another thread.
    /// </summary>
    private static readonly SemaphoreSlim _legacyImportLock = new(1, 1);
    private static volatile bool _legacyImported;
    private readonly IRepository<ExactOnlineState> _stateRepository;
    private readonly IRepository<Setting> _settingRepository;

    public ExactOnlineStateService(
        IRepository<ExactOnlineState> stateRepository,
        IRepository<Setting> settingRepository)
    {
        _stateRepository = stateRepository;
        _settingRepository = settingRepository;
    }

    /// <summary>
    /// Every lookup and write goes through this, so " Foo " and "foo" hit the same row; null
    /// becomes an empty string instead of throwing.
    /// </summary>
    protected static string NormalizeName(string name)
    {
        return name?.Trim().ToLowerInvariant() ?? string.Empty;
    }

    /// <summary>
    /// The normalized names are used with Contains in queries, so stored token names must already
    /// be in normalized form.
    /// </summary>
    protected static string[] GetTokenNames()
    {
        return
        [
            NormalizeName(ExactOnlineDefaults.RefreshTokenStateName),
            NormalizeName(ExactOnlineDefaults.AccessTokenStateName),
            NormalizeName(ExactOnlineDefaults.AccessTokenExpiresOnUtcStateName)
        ];
    }

    /// <summary>
    /// A null value stays null and is stored as a null Value. Other non-string types use their
    /// converter with invariant culture, so 1.5 is stored as "1.5" whatever the server culture.
    /// </summary>
    protected static string ToText<T>(T value)
    {
        if (value == null)
            return null;

        if (value is string text)
            return text;

        var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
        return converter.ConvertToInvariantString(value);
    }

    /// <summary>
    /// The string check comes before the whitespace check, so string callers get whitespace text
    /// back unchanged. For other types, blank text, a missing converter or a failed conversion
    /// returns defaultValue; for example, "abc" read as int yields the default.
    /// </summary>
    protected static T FromText<T>(string text, T defaultValue)
    {
        if (text == null)
            return defaultValue;

        if (typeof(T) == typeof(string))
            return (T)(object)text;

        try
        {
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
            if (string.IsNullOrWhiteSpace(text) || !converter.CanConvertFrom(typeof(string)))
                return defaultValue;

            return (T)converter.ConvertFromInvariantString(text);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// SpecifyKind only relabels the parsed value as UTC without shifting the clock time; blank or
    /// unparseable text gives null.
    /// </summary>
    protected static DateTime? ToUtcDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        try
        {
            var value = System.ComponentModel.TypeDescriptor.GetConverter(typeof(DateTime)).ConvertFromInvariantString(text);
            return value is DateTime date ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches the name exactly, so callers must pass an already normalized name.
    /// </summary>
    protected virtual async Task<ExactOnlineState> GetRowAsync(string normalizedName, int storeId)
    {
        return await _stateRepository.Table.FirstOrDefaultAsync(state =>
            state.Name == normalizedName &&
            state.StoreId == storeId);
    }

    /// <summary>
    /// This is an upsert. An ordinal-equal value returns early, so rewriting the same value neither
    /// issues an update nor moves UpdatedOnUtc.
    /// </summary>
    protected virtual async Task WriteAsync(string normalizedName, string value, int storeId)
    {
        var state = await GetRowAsync(normalizedName, storeId);
        if (state != null)
        {
            if (string.Equals(state.Value, value, StringComparison.Ordinal))
                return;

            state.Value = value;
            state.UpdatedOnUtc = DateTime.UtcNow;

            await _stateRepository.UpdateAsync(state, false);
            return;
        }

        // The insert can fail when a concurrent caller created the same row first. The catch
        // rereads the row and updates it, and it rethrows the original error only when there is
        // still no row.
        try
        {
            await _stateRepository.InsertAsync(new ExactOnlineState
            {
                Name = normalizedName,
                StoreId = storeId,
                Value = value,
                UpdatedOnUtc = DateTime.UtcNow
            }, false);
        }
        catch
        {
            state = await GetRowAsync(normalizedName, storeId);
            if (state == null)
                throw;

            if (!string.Equals(state.Value, value, StringComparison.Ordinal))
            {
                state.Value = value;
                state.UpdatedOnUtc = DateTime.UtcNow;

                await _stateRepository.UpdateAsync(state, false);
            }
        }
    }

    /// <summary>
    /// Removes only the exact store's row, so a shared store 0 row survives unless storeId is 0.
    /// </summary>
    public virtual async Task DeleteAsync(string name, int storeId)
    {
        await EnsureLegacySettingsImportedAsync();

        var normalizedName = NormalizeName(name);
        await _stateRepository.DeleteAsync(state =>
            state.Name == normalizedName &&
            state.StoreId == storeId);
    }

    protected virtual async Task EnsureLegacySettingsImportedAsync()
    {
        if (_legacyImported)
            return;

        await _legacyImportLock.WaitAsync();
        try
        {
            // Checked again under the lock because another waiter may have finished the import
            // while this one was blocked.
            if (_legacyImported)
                return;

            var markerName = NormalizeName(ExactOnlineDefaults.LegacySettingsImportedStateName);
            // The marker persists in the state table, so later processes skip the import after one
            // run has completed.
            var markerImported = await _stateRepository.Table.AnyAsync(state =>
                state.Name == markerName &&
                state.StoreId == 0);
            if (markerImported)
            {
                _legacyImported = true;
                return;
            }

            var tokenNames = GetTokenNames();
            var syncPrefix = NormalizeName(ExactOnlineDefaults.SyncTimestampSettingPrefix);
            var limitPrefix = NormalizeName(ExactOnlineDefaults.DailyLimitSettingPrefix);

            var settings = await _settingRepository.Table
                .Where(setting =>
                    tokenNames.Contains(setting.Name) ||
                    setting.Name.StartsWith(syncPrefix) ||
                    setting.Name.StartsWith(limitPrefix))
                .ToListAsync();

            // Keys take the form "name|storeId". Rows already in the state table win over
            // settings, and Add also drops later settings whose names normalize to a key already
            // seen.
            var existingKeys = (await _stateRepository.Table
                .Select(state => new { state.Name, state.StoreId })
                .ToListAsync())
                .Select(state => $"{NormalizeName(state.Name)}|{state.StoreId}")
                .ToHashSet(StringComparer.Ordinal);

            foreach (var setting in settings)
            {
                var normalizedName = NormalizeName(setting.Name);
                // Settings with a null or empty value, or with a normalized name longer than 200
                // characters, are not copied.
                if (string.IsNullOrEmpty(setting.Value) || normalizedName.Length > 200)
                    continue;

                var key = $"{normalizedName}|{setting.StoreId}";
                if (!existingKeys.Add(key))
                    continue;

                await WriteAsync(normalizedName, setting.Value, setting.StoreId);
            }

            // The marker is written only after every copy succeeds. If a copy throws, the flag
            // stays false and the next call retries, and rows copied earlier are skipped through
            // existingKeys.
            await WriteAsync(markerName, DateTime.UtcNow.ToString("O"), 0);
            _legacyImported = true;
        }
        finally
        {
            // Releasing in finally keeps a failed import from leaving later callers blocked
            // forever.
            _legacyImportLock.Release();
        }
    }

    public virtual async Task<string> GetValueAsync(string name, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        await EnsureLegacySettingsImportedAsync();

        var normalizedName = NormalizeName(name);
        // A single query loads both the store's row and the shared row, so the fallback below
        // needs no second round trip.
        var values = await _stateRepository.Table
            .Where(state =>
                state.Name == normalizedName &&
                (state.StoreId == storeId || state.StoreId == 0))
            .ToListAsync();

        var state = values.FirstOrDefault(item => item.StoreId == storeId);
        // The fallback happens only when requested and only for a positive store id. For example,
        // store 3 with no row and the flag set returns store 0's value, while the same call
        // without the flag returns null.
        if (state == null && loadSharedValueIfNotFound && storeId > 0)
            state = values.FirstOrDefault(item => item.StoreId == 0);

        return state?.Value;
    }

    public virtual async Task<T> GetValueAsync<T>(string name, int storeId = 0, T defaultValue = default, bool loadSharedValueIfNotFound = false)
    {
        // A missing value or text that cannot be converted gives defaultValue.
        return FromText(await GetValueAsync(name, storeId, loadSharedValueIfNotFound), defaultValue);
    }

    public virtual async Task<bool> ExistsAsync(string name, int storeId)
    {
        await EnsureLegacySettingsImportedAsync();

        var normalizedName = NormalizeName(name);
        return await _stateRepository.Table.AnyAsync(state =>
            state.Name == normalizedName &&
            state.StoreId == storeId);
    }

    public virtual async Task SetValueAsync<T>(string name, T value, int storeId = 0)
    {
        await EnsureLegacySettingsImportedAsync();

        await WriteAsync(NormalizeName(name), ToText(value), storeId);
    }

    /// <summary>
    /// Returns the store's own id only when that store has its own refresh-token row, and 0
    /// otherwise; a non-positive id returns 0 without running the import.
    /// </summary>
    public virtual async Task<int> GetTokenStoreIdAsync(int storeId)
    {
        if (storeId <= 0)
            return 0;

        return await ExistsAsync(ExactOnlineDefaults.RefreshTokenStateName, storeId)
            ? storeId
            : 0;
    }

    public virtual async Task<(string RefreshToken, string AccessToken, DateTime? ExpiresOnUtc)> GetTokensAsync(int storeId)
    {
        await EnsureLegacySettingsImportedAsync();

        var tokenNames = GetTokenNames();
        var rows = await _stateRepository.Table
            .Where(state => tokenNames.Contains(state.Name) && (state.StoreId == storeId || state.StoreId == 0))
            .ToListAsync();
        var refreshName = NormalizeName(ExactOnlineDefaults.RefreshTokenStateName);
        // The source store is chosen by whether the refresh token is present, so all three values
        // come from one store. If store 5 has an access token but no refresh token, all three are
        // read from store 0.
        var tokenStoreId = storeId > 0 && rows.Any(row => row.StoreId == storeId && string.Equals(row.Name, refreshName, StringComparison.OrdinalIgnoreCase))
            ? storeId
            : 0;

        string Get(string name)
        {
            var normalizedName = NormalizeName(name);
            return rows.FirstOrDefault(row => row.StoreId == tokenStoreId && string.Equals(row.Name, normalizedName, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        return (
            Get(ExactOnlineDefaults.RefreshTokenStateName),
            Get(ExactOnlineDefaults.AccessTokenStateName),
            ToUtcDate(Get(ExactOnlineDefaults.AccessTokenExpiresOnUtcStateName)));
    }

    /// <summary>
    /// Null tokens are written as empty strings, while a null expiry is written as a null value,
    /// which ToUtcDate later reads back as null.
    /// </summary>
    public virtual async Task SaveTokensAsync(int tokenStoreId, string refreshToken, string accessToken, DateTime? expiresOnUtc)
    {
        await EnsureLegacySettingsImportedAsync();

        await WriteAsync(NormalizeName(ExactOnlineDefaults.RefreshTokenStateName), refreshToken ?? string.Empty, tokenStoreId);
        await WriteAsync(NormalizeName(ExactOnlineDefaults.AccessTokenStateName), accessToken ?? string.Empty, tokenStoreId);
        await WriteAsync(NormalizeName(ExactOnlineDefaults.AccessTokenExpiresOnUtcStateName), ToText(expiresOnUtc), tokenStoreId);
    }

    /// <summary>
    /// Only rows for this exact store are deleted. After deleting store 3's tokens,
    /// GetTokensAsync(3) returns the shared store 0 tokens if there are any.
    /// </summary>
    public virtual async Task DeleteTokensAsync(int storeId)
    {
        await EnsureLegacySettingsImportedAsync();

        var tokenNames = GetTokenNames();
        await _stateRepository.DeleteAsync(state =>
            tokenNames.Contains(state.Name) &&
            state.StoreId == storeId);
    }
}
