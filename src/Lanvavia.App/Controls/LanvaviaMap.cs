using Lanvavia.App.Models;

namespace Lanvavia.App.Controls;

/// <summary>
/// The map view that each platform's handler draws. Every call is handed to the handler as a
/// command under the method's own name, with its arguments in an object[] that keeps their types;
/// without a connected handler a call does nothing.
/// </summary>
public class LanvaviaMap : View
{
    /// <summary>
    /// Raised once the platform map is ready to take commands.
    /// </summary>
    public event EventHandler? MapInitialized;

    /// <summary>
    /// Called by the handler when its platform map has loaded.
    /// </summary>
    public void OnMapReady()
    {
        MapInitialized?.Invoke(this, EventArgs.Empty);
    }

    public Task SetMapUiControlsEnabledAsync(bool enabled)
        => Send(nameof(SetMapUiControlsEnabledAsync), enabled);

    /// <summary>
    /// The list is the whole set: markers missing from it are removed from the map.
    /// </summary>
    public Task SetMarkersAsync(IEnumerable<MapMarker> markers)
        => Send(nameof(SetMarkersAsync), markers);

    public Task UpdateMarkerAsync(MapMarker marker)
        => Send(nameof(UpdateMarkerAsync), marker);

    public Task AnimateCameraAsync(double latitude, double longitude, int durationMilliseconds)
        => Send(nameof(AnimateCameraAsync), latitude, longitude, durationMilliseconds);

    public Task MoveCameraToRegionAsync(double latitude, double longitude, double zoom)
        => Send(nameof(MoveCameraToRegionAsync), latitude, longitude, zoom);

    public Task ClearMarkersAsync()
        => Send(nameof(ClearMarkersAsync));

    private Task Send(string command, params object[] args)
    {
        Handler?.Invoke(command, args);
        return Task.CompletedTask;
    }
}
