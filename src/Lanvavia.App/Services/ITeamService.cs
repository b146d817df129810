/*
 * Client side of the team tracker: the signed-in member's online flag and GPS go up; online teams,
 * a team's live members and share links come back.
 */
using Lanvavia.App.Models;

namespace Lanvavia.App.Services;

public interface ITeamService
{
    Task<List<TeamSummary>> GetOnlineTeamsAsync();
    Task<TeamOnlineResponse> SetOnlineStatusAsync(bool isOnline);
    Task<TeamLiveResponse> GetTeamLiveAsync(string teamId);
    Task UpdateGpsAsync(double latitude, double longitude);
    Task<bool> GetMyStatusAsync();
    Task<TeamShareResponse> GenerateShareLinkAsync(string teamId);
    Task<TeamSummary> ResolveShareTokenAsync(string token);
}
