namespace Lanvavia.App.Models;

public class TeamLiveUser
{
    public string UserId { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    /// <summary>
    /// Null until the member has sent a first GPS point.
    /// </summary>
    public GpsPoint? LastGps { get; set; }
}
