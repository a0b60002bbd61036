using System.Globalization;
using System.Net.Http.Json;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ExactOnline;

/// <summary>
/// The plugin's licence agent: a trial of <see cref="TrialDays"/> days from the first day it sees the plugin
/// installed, kept in a setting that the uninstall leaves (earlier in the plugin state); a serial number and a trial
/// renewal are checked by the licence server.
/// </summary>
public class TestDataPlugin(IExactOnlineStateService stateService, ISettingService settingService, IWebHelper webHelper,
    IHttpClientFactory httpClientFactory)
{
    public const int TrialDays = 60;
    public const string TrialStartStateName = "ExactOnlineState.TrialStartUtc";
    public const string TrialStartSettingName = "ExactOnlineLicence.TrialStartUtc";

    /// <summary>The licence server's base URL (the host's configuration); unset, no request is made.</summary>
    public static string LicenceServerUrl { get; set; }

    private readonly List<string> _errors = new();
    private DateTime? _trialStartUtc;
    private bool? _serialAccepted;

    protected virtual async Task<DateTime> GetTrialStartUtcAsync()
    {
        if (_trialStartUtc.HasValue)
            return _trialStartUtc.Value;

        var trialStart = await settingService.GetSettingByKeyAsync<DateTime?>(TrialStartSettingName);
        if (!trialStart.HasValue)
        {
            trialStart = await stateService.GetValueAsync<DateTime?>(TrialStartStateName) ?? DateTime.UtcNow.Date;
            await settingService.SetSettingAsync(TrialStartSettingName, trialStart);
        }

        _trialStartUtc = DateTime.SpecifyKind(trialStart.Value, DateTimeKind.Utc);
        return _trialStartUtc.Value;
    }

    protected virtual async Task<bool> IsInTrialAsync() => DateTime.UtcNow < (await GetTrialStartUtcAsync()).AddDays(TrialDays);

    /// <summary>
    /// Sends a request to the licence server; true when it accepts, else the server's error is recorded
    /// </summary>
    protected virtual async Task<bool> AskLicenceServerAsync(string action, object body)
    {
        if (string.IsNullOrWhiteSpace(LicenceServerUrl))
        {
            _errors.Add("The licence server cannot be reached.");
            return false;
        }

        try
        {
            using var client = httpClientFactory.CreateClient(nameof(TestDataPlugin));
            using var response = await client.PostAsJsonAsync($"{LicenceServerUrl.TrimEnd('/')}/{action}", body);
            if (response.IsSuccessStatusCode)
                return true;

            var content = await response.Content.ReadAsStringAsync();
            var error = content.TrimStart().StartsWith('{') ? (string)JObject.Parse(content)["error"] : null;
            _errors.Add($"The licence server refused the request: {error ?? response.ReasonPhrase}");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or Newtonsoft.Json.JsonException)
        {
            _errors.Add($"The licence server cannot be reached: {exception.Message}");
        }

        return false;
    }

    protected virtual async Task<string> GetSerialNumberAsync() =>
        (await settingService.LoadSettingAsync<ExactOnlineSettings>()).SerialNumber?.Trim();

    public virtual async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var inTrial = await IsInTrialAsync();
        var serialNumber = await GetSerialNumberAsync();
        if (string.IsNullOrEmpty(serialNumber))
            return inTrial ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired;

        _serialAccepted ??= await AskLicenceServerAsync("register", new { serialNumber, storeUrl = await GetStoreUrlAsync(), PluginLog.SystemName });
        if (_serialAccepted.Value)
            return LicenseStatus.Registered;

        return inTrial ? LicenseStatus.BadSerialNumber : LicenseStatus.TrialExpired;
    }

    /// <summary>
    /// The licence message to show, or null when there is none
    /// </summary>
    public virtual async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Registered => null,
            LicenseStatus.TrialExpired => $"The trial period of the Exact Online plugin ended on {GetTrialPeriodEnd()}. Enter a valid serial number to export orders again.",
            LicenseStatus.BadSerialNumber => $"The serial number of the Exact Online plugin is not accepted. The trial period ends on {GetTrialPeriodEnd()}.",
            _ => $"The Exact Online plugin runs in its trial period until {GetTrialPeriodEnd()}."
        };
    }

    public virtual Task<string> GetStoreUrlAsync() => Task.FromResult(webHelper.GetStoreLocation());

    public virtual string GetTrialPeriodEnd() =>
        GetTrialStartUtcAsync().GetAwaiter().GetResult().AddDays(TrialDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks the serial number again (after it was saved)
    /// </summary>
    public virtual async Task RefreshRegisterAsync()
    {
        _serialAccepted = null;
        await GetLicenseStatusAsync();
    }

    public virtual async Task<bool> RenewTrialPeriodAsync() =>
        await AskLicenceServerAsync("renew-trial", new { storeUrl = await GetStoreUrlAsync(), PluginLog.SystemName, trialEnd = GetTrialPeriodEnd() });

    public virtual bool HasErrors() => _errors.Count > 0;

    public virtual IEnumerable<string> GetErrors() => _errors;
}
