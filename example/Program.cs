// The host's part, standing in for nopCommerce: it loads the plugin from ~/Plugins as nopCommerce does
// (descriptor from plugin.json, startup classes, settings, event consumers, route providers, the payment method),
// registers the stand-in services, seeds a store and a Square sandbox account, and serves the host pages.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using Square;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var mvc = services.AddControllersWithViews().AddNewtonsoftJson();
services.AddHttpContextAccessor();
services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
services.AddNopServices();

var pluginTypes = new System.Collections.Generic.List<Type>();
foreach (var descriptorFile in Directory.GetFiles(Path.Combine(builder.Environment.ContentRootPath, "Plugins"), "plugin.json", SearchOption.AllDirectories))
{
    var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(descriptorFile));
    var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
    mvc.AddApplicationPart(assembly);
    var types = assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract).ToList();
    pluginTypes.AddRange(types);

    descriptor.PluginType = types.Single(type => typeof(IPlugin).IsAssignableFrom(type));
    services.AddSingleton(descriptor);
    services.AddScoped(descriptor.PluginType);
    foreach (var type in types.Where(type => typeof(INopStartup).IsAssignableFrom(type)))
        ((INopStartup)Activator.CreateInstance(type)).ConfigureServices(services, builder.Configuration);
    foreach (var type in types.Where(type => typeof(ISettings).IsAssignableFrom(type)))
        services.AddNopSettings(type);
    foreach (var type in types)
        foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
            services.AddScoped(consumer, type);
}

var app = builder.Build();
EngineContext.Current = new NopEngine(app.Services);
Example.SeedData.Seed(app.Services);

app.UseRouting();
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
foreach (var type in pluginTypes.Where(type => typeof(IRouteProvider).IsAssignableFrom(type)))
    ((IRouteProvider)Activator.CreateInstance(type)).RegisterRoutes(app);
app.MapSquareCheckout();
app.Run();

/// <summary>
/// The example's entry point, for the tests' host
/// </summary>
public partial class Program
{
}
