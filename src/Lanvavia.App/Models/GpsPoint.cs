/*
 * One latitude/longitude reading and the UTC time it was taken.
 */
namespace Lanvavia.App.Models;

public class GpsPoint
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTime CreatedDateUtc { get; set; }
}
