/*
 * Maps each team operation onto one REST call through IApiClient, which supplies the auth header,
 * logging and error handling. Any failed request reaches the caller as the exception that client
 * throws. The teamId and token arguments are interpolated directly into the route text.
 */
using Lanvavia.App.Models;

namespace Lanvavia.App.Services;

public class TeamService : ITeamService
{
    private readonly IApiClient _apiClient;

    public TeamService(IApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<List<TeamSummary>> GetOnlineTeamsAsync()
    {
        return await _apiClient.GetAsync<List<TeamSummary>>("/api/teams/online");
    }

    public async Task<TeamOnlineResponse> SetOnlineStatusAsync(bool isOnline)
    {
        var req = new TeamOnlineRequest { IsOnline = isOnline };
        return await _apiClient.PostAsync<TeamOnlineResponse>("/api/teamuser/online", req);
    }

    public async Task<TeamLiveResponse> GetTeamLiveAsync(string teamId)
    {
        return await _apiClient.GetAsync<TeamLiveResponse>($"/api/teams/{teamId}/live");
    }

    public async Task UpdateGpsAsync(double latitude, double longitude)
    {
        // The reply is read as object and discarded; PostAsync still throws if it deserializes to
        // null.
        await _apiClient.PostAsync<object>("/api/teamuser/gps", new { latitude, longitude });
    }

    public async Task<bool> GetMyStatusAsync()
    {
        var res = await _apiClient.GetAsync<TeamUserStatusResponse>("/api/teamuser/status");
        // GetAsync never returns null and throws on failure, so this yields false only when
        // IsOnline itself is false.
        return res?.IsOnline ?? false;
    }

    public async Task<TeamShareResponse> GenerateShareLinkAsync(string teamId)
    {
        // A null body is serialized as a JSON null.
        return await _apiClient.PostAsync<TeamShareResponse>($"/api/teams/{teamId}/share", null);
    }

    public async Task<TeamSummary> ResolveShareTokenAsync(string token)
    {
        return await _apiClient.GetAsync<TeamSummary>($"/api/teams/share/{token}");
    }
}
