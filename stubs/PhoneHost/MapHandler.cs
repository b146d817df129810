// Stand-in for the Google map that LanvaviaMapHandler draws on Android: it is ready as soon as it
// is connected, and prints each command that the map control sends it.
using Lanvavia.App.Controls;
using Lanvavia.App.Models;
using Microsoft.Maui.Handlers;

namespace PhoneHost;

/// <summary>
/// Prints each command instead of drawing a map. It keeps no markers by Id, so nothing is removed
/// or made to bounce. An absent marker list prints as 0 marker(s).
/// </summary>
public class MapHandler : ViewHandler<LanvaviaMap, object>
{
    public static CommandMapper<LanvaviaMap, MapHandler> CommandMapper = new(ViewCommandMapper)
    {
        [nameof(LanvaviaMap.SetMapUiControlsEnabledAsync)] = (h, m, args) => Print($"ui controls enabled {Arg(args, 0)}"),
        [nameof(LanvaviaMap.SetMarkersAsync)] = (h, m, args) => PrintMarkers(Arg(args, 0) as IEnumerable<MapMarker>),
        [nameof(LanvaviaMap.UpdateMarkerAsync)] = (h, m, args) => PrintMarkers(new[] { (MapMarker)Arg(args, 0)! }),
        [nameof(LanvaviaMap.AnimateCameraAsync)] = (h, m, args) => Print($"camera animates to {Arg(args, 0)},{Arg(args, 1)} over {Arg(args, 2)} ms"),
        [nameof(LanvaviaMap.MoveCameraToRegionAsync)] = (h, m, args) => Print($"camera moves to {Arg(args, 0)},{Arg(args, 1)} zoom {Arg(args, 2)}"),
        [nameof(LanvaviaMap.ClearMarkersAsync)] = (h, m, args) => Print("markers cleared"),
    };

    public MapHandler() : base(ViewMapper, CommandMapper)
    {
    }

    protected override object CreatePlatformView() => new();

    protected override void ConnectHandler(object platformView)
    {
        base.ConnectHandler(platformView);
        VirtualView.OnMapReady();
    }

    private static object? Arg(object? args, int index)
        => args is object[] arr && arr.Length > index ? arr[index] : null;

    private static void PrintMarkers(IEnumerable<MapMarker>? markers)
    {
        var list = markers?.ToList() ?? new();
        Print($"{list.Count} marker(s)");
        foreach (var m in list)
        {
            Console.WriteLine($"  marker {m.Id} \"{m.Title}\" at {m.Latitude},{m.Longitude} colour {m.ColorHex}{(m.IsFirst ? " first" : "")}");
        }
    }

    private static void Print(string text) => Console.WriteLine("map: " + text);
}
