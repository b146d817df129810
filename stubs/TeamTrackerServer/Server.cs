// Stand-in for the team-tracker server: maps each endpoint that the app calls onto TrackerState.
using System.Text;
using System.Text.Json;

namespace TeamTrackerServer;

public static class Server
{
    public record IdTokenRequest(string IdToken);
    public record OnlineRequest(bool IsOnline);
    public record GpsRequest(double Latitude, double Longitude);

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var state = TrackerState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

        // Google's check of the token belongs to the sign-in service; here the e-mail claim is
        // read from the token's payload without checking its signature.
        app.MapPost("/api/auth/google", (IdTokenRequest req) =>
        {
            var email = EmailClaim(req.IdToken);
            if (email == null) return Results.BadRequest();
            var user = state.SignIn(email);
            return user == null ? Results.NotFound() : Results.Ok(user);
        });

        app.MapGet("/api/teams/online", () => state.OnlineTeams());

        app.MapPost("/api/teamuser/online", (HttpRequest http, OnlineRequest req) =>
            WithMember(state, http, member => state.SetOnline(member, req.IsOnline)));

        app.MapGet("/api/teamuser/status", (HttpRequest http) =>
            WithMember(state, http, member => new { member.IsOnline }));

        app.MapPost("/api/teamuser/gps", (HttpRequest http, GpsRequest req) =>
            WithMember(state, http, member => state.SetGps(member, req.Latitude, req.Longitude)));

        app.MapGet("/api/teams/{teamId}/live", (string teamId) =>
            state.Live(teamId) is { } live ? Results.Ok(live) : Results.NotFound());

        app.MapPost("/api/teams/{teamId}/share", (HttpRequest http, string teamId) =>
        {
            var share = state.Share(teamId, $"{http.Scheme}://{http.Host}");
            return share == null ? Results.NotFound() : Results.Ok(share);
        });

        app.MapGet("/api/teams/share/{token}", (string token) =>
            state.ResolveShare(token) is { } team ? Results.Ok(team) : Results.NotFound());

        return app;
    }

    private static IResult WithMember(TrackerState state, HttpRequest http, Func<TrackerState.Member, object> action)
    {
        var header = http.Headers.Authorization.ToString();
        var member = header.StartsWith("Bearer ") ? state.MemberByToken(header["Bearer ".Length..]) : null;
        return member == null ? Results.Unauthorized() : Results.Ok(action(member));
    }

    /// <summary>
    /// The e-mail claim of a JWT's payload (its middle, base64url part), or null when the token
    /// has no readable payload or no such claim.
    /// </summary>
    public static string? EmailClaim(string? idToken)
    {
        var parts = idToken?.Split('.');
        if (parts == null || parts.Length != 3) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return json.RootElement.TryGetProperty("email", out var email) ? email.GetString() : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
