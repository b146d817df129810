using System.Text;
using Lanvavia.App.Models;
using Lanvavia.App.Services;
using Microsoft.AspNetCore.Builder;

// The app's services read LANVAVIA_API_URL and MAUI's current application is static, so the
// tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lanvavia.App.Tests;

/// <summary>
/// Starts the team-tracker stand-in on a free loopback port, with the state of its seed, and
/// points the app's ApiClient at it.
/// </summary>
public sealed class TrackerServerFixture : IAsyncDisposable
{
    public const string StarsId = "a1f0c1de-0001-4c6e-9d1a-000000000001";

    private readonly WebApplication _server;

    public string Url { get; }

    public TrackerServerFixture()
    {
        _server = TeamTrackerServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        _server.StartAsync().GetAwaiter().GetResult();
        Url = _server.Urls.First();
        Environment.SetEnvironmentVariable("LANVAVIA_API_URL", Url);
    }

    /// <summary>
    /// The shared app's services joined as the platform head joins them.
    /// </summary>
    public static IServiceProvider AppServices()
    {
        var builder = MauiApp.CreateBuilder().UseSharedMauiApp();
        builder.Services.AddSingleton<ITeamService, TeamService>();
        return builder.Build().Services;
    }

    /// <summary>
    /// A Google ID token whose payload carries this address, as the stand-in reads it.
    /// </summary>
    public static string IdToken(string email)
        => "x." + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"email\":\"{email}\"}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".x";

    /// <summary>
    /// Signs the member in through the server and keeps the user, as AndroidAuthService does.
    /// </summary>
    public static async Task<AuthUser> SignInAsync(IServiceProvider services, string email)
    {
        var user = await services.GetRequiredService<IApiClient>().PostAsync<AuthUser>("/api/auth/google", new { idToken = IdToken(email) });
        services.GetRequiredService<AuthState>().CurrentUser = user;
        return user;
    }

    public async ValueTask DisposeAsync() => await _server.DisposeAsync();
}
