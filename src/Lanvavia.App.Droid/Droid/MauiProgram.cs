/*
 * Builds the Android app. It adds the handler that draws LanvaviaMap with Google Maps and binds
 * the shared service interfaces to their Android versions as singletons, so each one is created
 * once and shared.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Lanvavia.App.Controls;
using Lanvavia.App.Handlers;
using Lanvavia.App.Models;
using Lanvavia.App.Services;
using Lanvavia.App.Droid.Services;


namespace Lanvavia.App.Droid;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder()
            .UseSharedMauiApp()
            .ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler<LanvaviaMap, LanvaviaMapHandler>();
            });

        // Register platform-specific services
        builder.Services.AddSingleton<IAnalyticsService, FirebaseAnalyticsService>();
        // Because there is one instance, the stored user is restored only once, when the service
        // is first resolved.
        builder.Services.AddSingleton<IAuthService, AndroidAuthService>();
        // The location service's callback looks up this ITeamService to upload each point.
        builder.Services.AddSingleton<ITeamService, TeamService>();
        builder.Services.AddSingleton<ILocationManager, LocationManager>();

        return builder.Build();
    }
}
