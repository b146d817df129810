/*
 * Names a team by id and display name; both default to empty strings.
 */
namespace Lanvavia.App.Models;

public class TeamSummary
{
    public string TeamId { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
}
