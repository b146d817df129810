/*
 * Draws a LanvaviaMap with a Google Maps MapView. Commands from the shared control arrive through
 * CommandMapper as object arrays. The static Map methods unpack them and apply them to the
 * GoogleMap once GetMapAsync has delivered it; until then, every command except clearing returns
 * without effect. Markers are tracked by MapMarker Id in _markers. A marker flagged first gets an
 * endless bounce animator in _animators, which removal, clearing and disconnect cancel.
 */
using Lanvavia.App.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Animation;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Lanvavia.App.Models;
using Java.Lang;
using System.Linq;
using AndroidGraphicsColor = Android.Graphics.Color;
using AndroidGraphicsBitmap = Android.Graphics.Bitmap;
using LinearInterpolator = Android.Views.Animations.LinearInterpolator;

namespace Lanvavia.App.Handlers;

public class LanvaviaMapHandler : ViewHandler<LanvaviaMap, MapView>
{
    public static IPropertyMapper<LanvaviaMap, LanvaviaMapHandler> Mapper = new PropertyMapper<LanvaviaMap, LanvaviaMapHandler>(ViewMapper);

    /// <summary>
    /// Keys are LanvaviaMap method names, each routed to the static method that handles that
    /// command.
    /// </summary>
    public static CommandMapper<LanvaviaMap, LanvaviaMapHandler> CommandMapper = new(ViewCommandMapper)
    {
        [nameof(LanvaviaMap.SetMapUiControlsEnabledAsync)] = MapSetUiControls,
        [nameof(LanvaviaMap.SetMarkersAsync)] = MapSetMarkers,
        [nameof(LanvaviaMap.UpdateMarkerAsync)] = MapUpdateMarker,
        [nameof(LanvaviaMap.AnimateCameraAsync)] = MapAnimateCamera,
        [nameof(LanvaviaMap.MoveCameraToRegionAsync)] = MapMoveCameraToRegion,
        [nameof(LanvaviaMap.ClearMarkersAsync)] = MapClearMarkers,
    };

    private GoogleMap? _googleMap;
    private MapCallback? _mapCallback;
    /// <summary>
    /// Keyed by MapMarker Id, so SetMarkersAsync can tell which markers to move, add or remove.
    /// </summary>
    private Dictionary<string, Marker> _markers = new();
    /// <summary>
    /// Holds an animator only for a bouncing marker, under the same Id it has in _markers.
    /// </summary>
    private Dictionary<string, ValueAnimator> _animators = new();

    public LanvaviaMapHandler() : base(Mapper, CommandMapper)
    {
    }

    protected override MapView CreatePlatformView()
    {
        var mapView = new MapView(Context);
        // A MapView draws only when its lifecycle calls are forwarded. Here it is created and
        // resumed at once, and DisconnectHandler pauses and destroys it.
        mapView.OnCreate(null);
        mapView.OnResume();
        return mapView;
    }

    protected override void ConnectHandler(MapView platformView)
    {
        base.ConnectHandler(platformView);
        _mapCallback = new MapCallback(this);
        // The GoogleMap arrives later through MapCallback, and most commands sent before then are
        // dropped.
        platformView.GetMapAsync(_mapCallback);
    }

    protected override void DisconnectHandler(MapView platformView)
    {
        // The markers and their endless bounce animators are released, so they do not outlive the map.
        MapClearMarkers(this, VirtualView, null);
        platformView.OnPause();
        platformView.OnDestroy();
        _mapCallback = null;
        base.DisconnectHandler(platformView);
    }

    public void OnMapReady(GoogleMap googleMap)
    {
        _googleMap = googleMap;
        // _googleMap is set first, so commands the control sends in response to OnMapReady find
        // the map.
        VirtualView.OnMapReady();
        
        // Disable map UI controls
        var uiSettings = _googleMap.UiSettings;
        uiSettings.ZoomControlsEnabled = false;
        uiSettings.CompassEnabled = false;
        uiSettings.MapToolbarEnabled = false;
        uiSettings.MyLocationButtonEnabled = false;
    }

    /// <summary>
    /// Turns the four controls that OnMapReady turns off on or off together.
    /// </summary>
    public static void MapSetUiControls(LanvaviaMapHandler handler, LanvaviaMap map, object? args)
    {
        if (handler._googleMap == null) return;
        // Expects a bool as the first argument; anything else leaves the controls unchanged.
        if (args is not object[] arr || arr.Length == 0 || arr[0] is not bool enabled) return;

        var uiSettings = handler._googleMap.UiSettings;
        uiSettings.ZoomControlsEnabled = enabled;
        uiSettings.CompassEnabled = enabled;
        uiSettings.MapToolbarEnabled = enabled;
        uiSettings.MyLocationButtonEnabled = enabled;
    }

    public static void MapSetMarkers(LanvaviaMapHandler handler, LanvaviaMap map, object? args)
    {
        if (handler._googleMap == null) return;
        
        // Args[0] is IEnumerable<MapMarker>
        if (args is not object[] arr || arr.Length == 0) return;
        if (arr[0] is not IEnumerable<MapMarker> markerList) return;

        // ToDictionary throws if two markers share an Id.
        var newMarkerDict = markerList.ToDictionary(m => m.Id);

        // 1. Remove markers that are no longer present
        var keysToRemove = handler._markers.Keys.Where(k => !newMarkerDict.ContainsKey(k)).ToList();
        foreach (var key in keysToRemove)
        {
            if (handler._markers.ContainsKey(key))
            {
                handler._markers[key].Remove();
                handler._markers.Remove(key);
            }
            if (handler._animators.ContainsKey(key))
            {
                handler._animators[key].Cancel();
                handler._animators.Remove(key);
            }
        }

        // 2. Add or Update markers
        foreach (var mData in newMarkerDict)
        {
            var markerData = mData.Value;

            if (handler._markers.TryGetValue(markerData.Id, out var existingMarker))
            {
                // Update existing
                existingMarker.Position = new LatLng(markerData.Latitude, markerData.Longitude);
                existingMarker.Title = markerData.Title;

                // A marker that is no longer first stops bouncing and rests on its point again.
                if (!markerData.IsFirst && handler._animators.Remove(markerData.Id, out var animator))
                {
                    animator.Cancel();
                    // An anchor of 0.5, 1.0 puts the bottom centre of the icon on the point.
                    existingMarker.SetAnchor(0.5f, 1.0f);
                }
                
                // If it's a new info window request (e.g. Current User)
                if (markerData.ShowInfoWindow && !existingMarker.IsInfoWindowShown)
                {
                    existingMarker.ShowInfoWindow();
                }
            }
            else
            {
                // Create new
                var markerOptions = new MarkerOptions();
                markerOptions.SetPosition(new LatLng(markerData.Latitude, markerData.Longitude));
                markerOptions.SetTitle(markerData.Title);
                
                try 
                {
                    // Custom Icon
                    BitmapDescriptor markerIcon = handler.BitmapDescriptorFromVector(Resource.Drawable.ic_pin_team, AndroidGraphicsColor.ParseColor(markerData.ColorHex));
                    
                    markerOptions.SetIcon(markerIcon);
                }
                catch (System.Exception)
                {
                    // A default pin with a fixed hue is used instead of the custom icon.
                    markerOptions.SetIcon(BitmapDescriptorFactory.DefaultMarker(323f)); // Fallback
                }
                
                var googleMarker = handler._googleMap.AddMarker(markerOptions);
                // A null marker is left untracked, so the next SetMarkersAsync tries to add it
                // again.
                if (googleMarker != null)
                {
                    handler._markers[markerData.Id] = googleMarker;
                    
                    // Apply Bounce if it's the "First" user (current location)
                    if (markerData.IsFirst)
                    {
                        handler.StartBounce(markerData.Id, googleMarker);
                    }
                    
                    if (markerData.ShowInfoWindow)
                    {
                        googleMarker.ShowInfoWindow();
                    }
                }
            }
        }
    }
    
    private BitmapDescriptor BitmapDescriptorFromVector(int vectorResId, AndroidGraphicsColor color)
    {
        var drawable = AndroidX.Core.Content.ContextCompat.GetDrawable(Context, vectorResId);
        // A missing drawable gives the plain default pin instead of a tinted one.
        if (drawable == null) return BitmapDescriptorFactory.DefaultMarker();

        // 3x Density: Base 100x100 -> 300x300. 
        var iconWidth = 300;
        var iconHeight = 300;
        
        drawable.SetBounds(0, 0, iconWidth, iconHeight);
        
        // The vector is tinted with the marker colour and then rendered into a 300 by 300 ARGB
        // bitmap, because the descriptor is built from a bitmap.
        AndroidX.Core.Graphics.Drawable.DrawableCompat.SetTint(drawable, (int)color);
        
        var bitmap = AndroidGraphicsBitmap.CreateBitmap(iconWidth, iconHeight, AndroidGraphicsBitmap.Config.Argb8888);
        var canvas = new Android.Graphics.Canvas(bitmap);
        drawable.Draw(canvas);
        
        return BitmapDescriptorFactory.FromBitmap(bitmap);
    }

    public static void MapUpdateMarker(LanvaviaMapHandler handler, LanvaviaMap map, object? args)
    {
        if (handler._googleMap == null) return;
        if (args is not object[] arr || arr.Length == 0) return;
        // Only moves and retitles a marker that is already tracked. An unknown Id is ignored, and
        // the icon, bounce and info window stay as they are.
        if (arr[0] is MapMarker markerData)
        {
            if (handler._markers.TryGetValue(markerData.Id, out var existingMarker))
            {
                existingMarker.Position = new LatLng(markerData.Latitude, markerData.Longitude);
                existingMarker.Title = markerData.Title;
            }
        }
    }

    public static void MapAnimateCamera(LanvaviaMapHandler handler, LanvaviaMap map, object? args)
    {
        if (handler._googleMap == null) return;
        
        // Arguments must be boxed exactly as double, double and int milliseconds; other numeric
        // types fail the pattern and nothing happens. Only the centre moves, and the zoom is kept.
        if (args is object[] arr && arr.Length >= 3 &&
            arr[0] is double lat && arr[1] is double lng && arr[2] is int duration)
        {
            var cameraUpdate = CameraUpdateFactory.NewLatLng(new LatLng(lat, lng));
            handler._googleMap.AnimateCamera(cameraUpdate, duration, null);
        }
    }

    public static void MapMoveCameraToRegion(LanvaviaMapHandler handler, LanvaviaMap map, object? args)
    {
        if (handler._googleMap == null) return;
        
        if (args is object[] arr && arr.Length >= 3 &&
            arr[0] is double lat && arr[1] is double lng && arr[2] is double zoom)
        {
            // Unlike MapAnimateCamera, this jumps at once and also sets the zoom, narrowed from
            // double to float.
            var cameraUpdate = CameraUpdateFactory.NewLatLngZoom(new LatLng(lat, lng), (float)zoom);
            handler._googleMap.MoveCamera(cameraUpdate);
        }
    }

    /// <summary>
    /// This clears the markers and cancels their bounce animators, which would otherwise keep
    /// repositioning markers that have been removed.
    /// </summary>
    public static void MapClearMarkers(LanvaviaMapHandler handler, LanvaviaMap map, object? args)
    {
        // This runs even before the map is ready, so DisconnectHandler can call it without a map.
        // The dictionaries are emptied so that removed Marker objects are not updated again.
        handler._googleMap?.Clear();
        handler._markers.Clear();
        foreach (var animator in handler._animators.Values)
        {
            animator.Cancel();
        }
        handler._animators.Clear();
    }

    /// <summary>
    /// A Java callback object that hands the ready map back to the handler, which holds it in
    /// _mapCallback until disconnect.
    /// </summary>
    class MapCallback : Java.Lang.Object, IOnMapReadyCallback
    {
        private readonly LanvaviaMapHandler _handler;

        public MapCallback(LanvaviaMapHandler handler)
        {
            _handler = handler;
        }

        public void OnMapReady(GoogleMap googleMap)
        {
            _handler.OnMapReady(googleMap);
        }
    }

    // Helper to start bounce animation
    private void StartBounce(string markerId, Marker marker)
    {
        // An anchor of 1.0 puts the icon's bottom on the point and 0.5 puts its middle there, so
        // the pin sinks by half its height and rises back.
        var animator = ValueAnimator.OfFloat(1.0f, 0.5f); // Anchor Y from 1 (bottom) to 0.5 (middle)
        
        animator.SetDuration(700);
        animator.RepeatMode = ValueAnimatorRepeatMode.Reverse;
        // With Reverse and infinite repeats, the value runs from 1.0 to 0.5 in 700 ms and back in
        // another 700 ms until the animator is cancelled.
        animator.RepeatCount = ValueAnimator.Infinite;
        animator.SetInterpolator(new LinearInterpolator());
        
        animator.Update += (s, e) => 
        {
             if (marker != null && marker.Position != null)
             {
                 float val = (float)e.Animation.AnimatedValue;
                 marker.SetAnchor(0.5f, val);
             }
        };
        
        animator.Start();
        // Stored so that SetMarkersAsync, ClearMarkersAsync and DisconnectHandler can cancel it.
        _animators[markerId] = animator;
    }
}
