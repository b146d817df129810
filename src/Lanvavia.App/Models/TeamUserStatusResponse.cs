/*
 * Reply holding only whether the signed-in member is online.
 */
namespace Lanvavia.App.Models;

public class TeamUserStatusResponse
{
    public bool IsOnline { get; set; }
}
