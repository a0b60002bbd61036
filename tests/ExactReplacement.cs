/*
 * Hosts the Exact Online replacement in-process on a free local port. Around it, tests get plugin
 * services pointed at its address, an HTTP client that reads redirects, authorization codes, and a
 * full connect of store 0. StartAsync must run first, because it builds and starts the app and
 * sets BaseUrl. Disposing clears the client's access tokens, stops the app and disposes the HTTP
 * client.
 */
using ExactOnlineReplacement;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

/// <summary>The Exact Online replacement on a free port of this machine, with the test's limits.</summary>
public sealed class ExactReplacement : IAsyncDisposable
{
    public const string ClientId = "demo-client-id";
    public const string ClientSecret = "demo-client-secret";
    public const int Division = 123456;

    private WebApplication _app;
    public string BaseUrl { get; private set; }
    /// <summary>
    /// Redirects are not followed, so the authorization response keeps the Location header the code
    /// is read from.
    /// </summary>
    public HttpClient Http { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });

    public static async Task<ExactReplacement> StartAsync(Dictionary<string, string> settings = null)
    {
        var replacement = new ExactReplacement();
        // Port 0 lets the system choose a free port; the content root is the test output folder.
        replacement._app = ExactServer.Build(["--urls", "http://127.0.0.1:0", "--contentRoot", AppContext.BaseDirectory],
            builder => builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Logging:LogLevel:Default"] = "Warning"
            }.Concat(settings ?? [])));
        await replacement._app.StartAsync();
        // The bound address is known only after the start, so it is read here; the first listed
        // address is used.
        replacement.BaseUrl = replacement._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return replacement;
    }

    /// <summary>The plugin services joined to this replacement.</summary>
    public TestServices CreateServices() => new(new Dictionary<string, string> { ["ExactOnline:BaseUrl"] = BaseUrl });

    /// <summary>An authorization code, as the sign-in in the browser gives it.</summary>
    public async Task<string> AuthorizeAsync(string redirectUri)
    {
        // The auth endpoint answers with a redirect; state is a fixed value.
        var response = await Http.GetAsync($"{BaseUrl}/api/oauth2/auth?client_id={ClientId}&redirect_uri={Uri.EscapeDataString(redirectUri)}&state=s");
        // The code is read from the query of the redirect's Location. A response without a
        // Location throws here.
        return System.Web.HttpUtility.ParseQueryString(response.Headers.Location!.Query)["code"];
    }

    /// <summary>Saves the app credentials and connects store 0 through the service, as the Configure page does.</summary>
    public async Task ConnectAsync(TestServices services, string clientSecret = ClientSecret)
    {
        var settingService = services.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<ExactOnlineSettings>();
        settings.Enabled = true;
        settings.ClientId = ClientId;
        settings.ClientSecret = clientSecret;
        await settingService.SaveSettingAsync(settings);
        var service = services.Get<IExactOnlineService>();
        var store = await services.Get<IStoreService>().GetStoreByIdAsync(1);
        // The redirect URI comes from the service for this store, so the code is requested and
        // exchanged with the same URI.
        var (success, message) = await service.CompleteAuthorizationAsync(0, store, await AuthorizeAsync(service.GetRedirectUri(store)));
        // A failed connect throws with the service's message, so the test stops at the cause.
        if (!success)
            throw new InvalidOperationException(message);
    }

    public async ValueTask DisposeAsync()
    {
        // The access tokens are held in a static cache shared across client instances. Clearing
        // them here means the next replacement starts without them.
        ExactHttpClient.ClearAccessTokens();
        await _app.DisposeAsync();
        Http.Dispose();
    }
}
