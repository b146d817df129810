using Lanvavia.App.Pages;
using Lanvavia.App.Services;

namespace Lanvavia.App;

public static class MauiProgramExtensions
{
    /// <summary>
    /// The registrations that every platform shares. ITeamService and the platform services
    /// (IAuthService, ILocationManager, IAnalyticsService) are registered by the platform head.
    /// </summary>
    public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
    {
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<AuthState>();
        builder.Services.AddSingleton<IApiClient, ApiClient>();
        builder.Services.AddTransient<HomePage>();
        builder.Services.AddTransient<MyTeamPage>();

        return builder;
    }
}
