/*
 * Registers the plugin's services with dependency injection when the application starts. Two
 * configuration values are copied into static members first, so they are shared by all requests.
 * Most services are scoped, one instance per request, and the HTTP client is registered as a typed
 * client. Configure adds no middleware.
 */
using MelveVo.Plugin.Misc.ExactOnline.Factories;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.ExactOnline.Infrastructure;

public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // These are read once at startup; if a key is absent from configuration the indexer
        // returns null.
        ExactOnlineDefaults.BaseUrlOverride = configuration["ExactOnline:BaseUrl"];
        TestDataPlugin.LicenceServerUrl = configuration["ExactOnline:LicenceServerUrl"];

        // A typed client lets the HTTP client factory create the HttpClient that ExactHttpClient
        // receives, and WithProxy applies the platform's proxy settings to that client.
        services.AddHttpClient<ExactHttpClient>().WithProxy();

        services.AddScoped<IExactOnlineStateService, ExactOnlineStateService>();

        services.AddScoped<IExactOnlineService, ExactOnlineService>();
        services.AddScoped<IExactOrderSyncService, ExactOrderSyncService>();

        // Servicios Auxiliares y Constructores
        services.AddScoped<IExactLogService, ExactLogService>();
        services.AddScoped<IExactTaxMappingService, ExactTaxMappingService>();
        services.AddScoped<ExactInvoiceBuilder>();

        // Factories & Logger
        services.AddScoped<ExactModelFactory>();
        services.AddScoped<TestDataPlugin>();
        // A factory lambda is used so the logger is built with the constructor argument true,
        // creating a new one in each scope.
        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startups run in ascending Order, so this one runs after any startup with a lower value.
    /// </summary>
    public int Order => 3000;
}
