// Host example: does nopCommerce's part for the plugin and no more (not nopCommerce itself). It registers the
// stand-in services, calls the plugin's NopStartup, serves its controllers and views, installs it on first start,
// imports the seed data, publishes the store's events and runs the scheduled tasks.
using Microsoft.Extensions.FileProviders;
using NopHost;
using Nop.Core.Infrastructure;
using Nop.StandIn;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
var seed = SeedData.Load(Path.Combine(contentRoot, builder.Configuration["Host:SeedFile"] ?? "seed.json"));
var plugins = HostPlugins.Discover(contentRoot);

builder.Services.AddNopStandIn(new NopStandInOptions
{
    DataFile = Path.Combine(contentRoot, builder.Configuration["Host:DataFile"] ?? "App_Data/nop.sqlite"),
    ContentRoot = contentRoot,
    PaymentMethods = seed.PaymentMethods
});
var mvc = builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation(options =>
    options.FileProviders.Add(new PhysicalFileProvider(contentRoot)));
foreach (var assembly in plugins.Select(plugin => plugin.PluginType.Assembly).Distinct())
{
    mvc.AddApplicationPart(assembly);
    HostPlugins.AddPluginServices(builder.Services, builder.Configuration, assembly);
}
builder.Services.Configure<Microsoft.AspNetCore.Mvc.Razor.RazorViewEngineOptions>(options =>
{
    options.AreaViewLocationFormats.Add("/Views/{1}/{0}.cshtml");
    options.AreaViewLocationFormats.Add("/Views/Shared/{0}.cshtml");
});
builder.Services.AddSingleton(seed);
builder.Services.AddSingleton(plugins);
builder.Services.AddScoped<HostPlugins>();
builder.Services.AddHostedService<ScheduleTaskRunner>();

var app = builder.Build();
EngineContext.Create(app.Services);
await HostPlugins.StartAsync(app.Services);

app.UseStaticFiles();
app.UseRouting();
app.MapControllerRoute("areas", "{area:exists}/{controller=Host}/{action=Index}/{id?}");
app.MapGet("/", () => Results.Redirect("/Admin"));
app.Run();
