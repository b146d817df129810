// Stand-in for the phone's foreground location service: it prints when tracking starts and stops,
// and sends no positions of its own.
using Lanvavia.App.Services;

namespace PhoneHost;

public sealed class LocationService : ILocationManager
{
    public bool IsTracking { get; private set; }

    public void StartTracking()
    {
        IsTracking = true;
        Console.WriteLine("location: tracking started");
    }

    public void StopTracking()
    {
        IsTracking = false;
        Console.WriteLine("location: tracking stopped");
    }
}
