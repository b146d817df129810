/*
 * Request body carrying the online flag that the caller wants to set.
 */
namespace Lanvavia.App.Models;

public class TeamOnlineRequest
{
    public bool IsOnline { get; set; }
}
