namespace Lanvavia.App.Models;

public class MapMarker
{
    /// <summary>
    /// The map handler keeps its markers by this Id, so it must be unique within one marker set.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string ColorHex { get; set; } = string.Empty;
    /// <summary>
    /// The first team member is the one the camera follows; the handler makes its marker bounce.
    /// </summary>
    public bool IsFirst { get; set; }
    public bool ShowInfoWindow { get; set; }
}
