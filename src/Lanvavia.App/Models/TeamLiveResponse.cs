/*
 * A team's id, name and members for the live view; Users starts empty, never null.
 */
namespace Lanvavia.App.Models;

public class TeamLiveResponse
{
    public string TeamId { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    public List<TeamLiveUser> Users { get; set; } = new();
}
