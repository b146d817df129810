/*
 * A team's share link, with the UTC time at which it expires.
 */
namespace Lanvavia.App.Models;

public class TeamShareResponse
{
    public string Url { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
}
