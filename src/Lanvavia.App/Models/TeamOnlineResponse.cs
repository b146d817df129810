/*
 * Reply to an online change, giving the caller's team, the caller's own online flag and the
 * team's.
 */
namespace Lanvavia.App.Models;

public class TeamOnlineResponse
{
    public string TeamId { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    public bool UserIsOnline { get; set; }
    public bool TeamIsOnline { get; set; }
}
