/*
 * Implements the team service with canned data and short delays instead of network calls, so
 * screens can run without a server. The only shared state is a static online flag that
 * SetOnlineStatusAsync writes and GetMyStatusAsync reads back. GetTeamLiveAsync returns two online
 * users whose positions shift slightly on each call, so a screen that polls it sees movement.
 */
using Lanvavia.App.Models;

namespace Lanvavia.App.Services;

public class MockTeamService : ITeamService
{
    /// <summary>
    /// Static, so every instance sees the same value for the life of the process; it starts
    /// offline.
    /// </summary>
    private static bool _isMockOnline = false;
    private static readonly Random _random = new();
    
    public async Task<List<TeamSummary>> GetOnlineTeamsAsync()
    {
        // Answers after 500 ms, the way a slow request would.
        await Task.Delay(500);
        return new List<TeamSummary>
        {
            new TeamSummary { TeamId = "11111111-1111-1111-1111-111111111111", TeamName = "Mock Team A" },
            new TeamSummary { TeamId = "22222222-2222-2222-2222-222222222222", TeamName = "Mock Team B" }
        };
    }

    public async Task<TeamOnlineResponse> SetOnlineStatusAsync(bool isOnline)
    {
        await Task.Delay(500);
        _isMockOnline = isOnline;
        // UserIsOnline echoes the value just stored, while TeamIsOnline is true whatever the
        // input.
        return new TeamOnlineResponse
        {
            TeamId = "99999999-9999-9999-9999-999999999999",
            TeamName = "Mock Team",
            UserIsOnline = _isMockOnline,
            TeamIsOnline = true
        };
    }

    public async Task<TeamLiveResponse> GetTeamLiveAsync(string teamId)
    {
        await Task.Delay(300);
        double baseLat = -33.9249;
        double baseLon = 18.4241;
        
        // NextDouble is in [0, 1), so user-1 lies within 0.001 of the base point and user-2 starts
        // 0.002 further on, and their ranges never overlap. With NextDouble returning 0.5,
        // user-1's latitude is -33.9244 and user-2's is -33.9224.
        return new TeamLiveResponse
        {
            TeamId = teamId,
            TeamName = "Mock Team Live",
            Users = new List<TeamLiveUser>
            {
                new TeamLiveUser
                {
                    UserId = "user-1",
                    EmailAddress = "walker1@teamtracker.example",
                    IsOnline = true,
                    LastGps = new GpsPoint
                    {
                        Latitude = baseLat + (_random.NextDouble() * 0.001), // slight movement
                        Longitude = baseLon + (_random.NextDouble() * 0.001),
                        CreatedDateUtc = DateTime.UtcNow
                    }
                },
                new TeamLiveUser
                {
                    UserId = "user-2",
                    EmailAddress = "walker2@teamtracker.example",
                    IsOnline = true,
                    LastGps = new GpsPoint
                    {
                        Latitude = baseLat + 0.002 + (_random.NextDouble() * 0.001),
                        Longitude = baseLon + 0.002 + (_random.NextDouble() * 0.001),
                        CreatedDateUtc = DateTime.UtcNow
                    }
                }
            }
        };
    }

    /// <summary>
    /// No position is recorded, so later GetTeamLiveAsync results are unaffected.
    /// </summary>
    public Task UpdateGpsAsync(double latitude, double longitude)
    {
        // Mock: do nothing, just pretend it succeeded
        return Task.CompletedTask;
    }

    public Task<bool> GetMyStatusAsync()
    {
        return Task.FromResult(_isMockOnline);
    }

    public Task<TeamShareResponse> GenerateShareLinkAsync(string teamId)
    {
        // The link ends with the team id after a fixed prefix and expires 24 hours after the call.
        return Task.FromResult(new TeamShareResponse { Url = $"https://app.teamtracker.example/home/track?token=mocktoken_{teamId}", ExpiresAtUtc = DateTime.UtcNow.AddHours(24) });
    }

    public Task<TeamSummary> ResolveShareTokenAsync(string token)
    {
        // The token is ignored; every call resolves to the same team.
        return Task.FromResult(new TeamSummary { TeamId = "mock-id", TeamName = "Mock Resolved Team" });
    }
}
