/*
 * Sends the device's position to the team while tracking is on. LocationManager starts
 * LocationService as a foreground service. The service shows a low-importance notification, asks
 * the fused location provider for high-accuracy updates, and passes each new point to
 * ITeamService.UpdateGpsAsync. Stopping sends the same service an intent with the STOP_SERVICE
 * action, which OnStartCommand treats as a request to end itself.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.Gms.Location;
using Android.OS;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Application = Microsoft.Maui.Controls.Application;
using AndroidApp = Android.App.Application;
using Lanvavia.App.Services;

namespace Lanvavia.App.Droid.Services;

[Service(
    Name = "co.za.lanvavia.app.Services.LocationService",
    Exported = false,
    ForegroundServiceType = ForegroundService.TypeLocation)]
public class LocationService : Service
{
    private const int NOTIFICATION_ID = 1001;
    private const string CHANNEL_ID = "location_channel";
    /// <summary>
    /// This is null if OnCreate failed. OnDestroy checks it before removing updates.
    /// </summary>
    private Android.Gms.Location.FusedLocationProviderClient? _fusedLocationClient;
    private Android.Gms.Location.LocationCallback? _locationCallback;

    public override IBinder? OnBind(Intent? intent)
    {
        // The service is only started, never bound, so no binder is returned.
        return null;
    }

    public override void OnCreate()
    {
        base.OnCreate();
        try 
        {
            _fusedLocationClient = Android.Gms.Location.LocationServices.GetFusedLocationProviderClient(this);
            // On API 26 and above, the channel must exist before StartForeground posts a
            // notification on it.
            CreateNotificationChannel();
        }
        catch (System.Exception)
        {
            // Ignore initialization errors
        }
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        if (intent?.Action == "STOP_SERVICE")
        {
            // A stop request arrives as a start command with this action. Passing true also
            // removes the notification.
            StopForeground(true);
            StopSelf();
            return StartCommandResult.NotSticky;
        }

        // Start in Foreground
        StartForeground(NOTIFICATION_ID, CreateNotification());

        // Start Location Updates
        StartLocationUpdates();

        // Sticky lets the system restart the service after killing it. The null intent it then
        // receives is not a stop request, so tracking resumes.
        return StartCommandResult.Sticky;
    }

    private void CreateNotificationChannel()
    {
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            var channel = new NotificationChannel(CHANNEL_ID, "Location Service", NotificationImportance.Low)
            {
                Description = "Updates your team location"
            };
            var manager = (NotificationManager)GetSystemService(NotificationService);
            manager.CreateNotificationChannel(channel);
        }
    }

    private Notification CreateNotification()
    {
        // Create an intent to open the app when tapping the notification
        var notificationIntent = new Intent(this, typeof(MainActivity));
        var pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.Immutable);

        return new AndroidX.Core.App.NotificationCompat.Builder(this, CHANNEL_ID)
            .SetContentTitle("Lanvavia")
            .SetContentText("Sharing team location...")
            .SetSmallIcon(global::Android.Resource.Drawable.IcDialogMap)
            .SetContentIntent(pendingIntent)
            .Build();
    }

    private async void StartLocationUpdates()
    {
        var locationRequest = Android.Gms.Location.LocationRequest.Create()
            .SetInterval(10000) // 10 seconds
            .SetFastestInterval(5000) // 5 seconds
            .SetPriority(Android.Gms.Location.LocationRequest.PriorityHighAccuracy);

        // A start while already tracking removes the callback registered before, so only one
        // keeps sending and OnDestroy can remove it.
        if (_locationCallback != null) _fusedLocationClient?.RemoveLocationUpdates(_locationCallback);
        _locationCallback = new LocationCallbackImplementation(this);
        
        // Without fine location permission no updates are requested, although the notification
        // stays up.
        if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) == Permission.Granted)
        {
            
            // The main looper means OnLocationResult runs on the UI thread.
            await _fusedLocationClient.RequestLocationUpdatesAsync(locationRequest, _locationCallback, Looper.MainLooper);
        }
    }
    
    public override void OnDestroy()
    {
        base.OnDestroy();
        if (_fusedLocationClient != null && _locationCallback != null)
        {
            _fusedLocationClient.RemoveLocationUpdates(_locationCallback);
        }
    }

    class LocationCallbackImplementation : Android.Gms.Location.LocationCallback
    {
         private readonly LocationService _service;
         /// <summary>
         /// Holds the last point kept, which is used to skip repeats. Both values stay null until
         /// the first point.
         /// </summary>
         private double? _lastLat;
         private double? _lastLng;

         public LocationCallbackImplementation(LocationService service)
         {
             _service = service;
         }

         public override async void OnLocationResult(Android.Gms.Location.LocationResult result)
         {
             base.OnLocationResult(result);
             if (result.Locations == null) return;
             
             // A result can carry several locations, and each one is compared with the one kept
             // before it.
             foreach (var location in result.Locations)
             {
                 if (location != null)
                 {
                     // Filter repeats (approx 1m precision)
                     if (_lastLat != null && _lastLng != null && 
                         Math.Abs(location.Latitude - _lastLat.Value) < 0.00001 && 
                         Math.Abs(location.Longitude - _lastLng.Value) < 0.00001)
                     {
                         // Both axes must lie within 0.00001 degrees. For example, moving from
                         // latitude 10.000000 to 10.000004 with the same longitude is skipped,
                         // while 10.000020 is sent.
                         continue;
                     }

                     // The point is stored before the upload finishes, so later results are
                     // compared with it even while its upload is pending.
                     _lastLat = location.Latitude;
                     _lastLng = location.Longitude;

                     try 
                     {
                         // The point is sent only when the shared App is running and the container
                         // offers an ITeamService. Otherwise it is still recorded, so a later
                         // repeat of it is filtered.
                         if (Application.Current is App app)
                         {
                             var services = IPlatformApplication.Current?.Services;
                             if (services != null)
                             {
                                 var teamService = services.GetService<ITeamService>();
                                 if (teamService != null)
                                 {
                                     await teamService.UpdateGpsAsync(location.Latitude, location.Longitude);
                                 }
                             }
                         }
                     }
                     catch (System.Exception)
                     {
                         // A failed upload forgets the point, so the same position is sent again
                         // with the next update rather than filtered as a repeat.
                         _lastLat = null;
                         _lastLng = null;
                     }
                 }
             }
         }
    }
}

public class LocationManager : ILocationManager
{
    /// <summary>
    /// Reflects the last call made here, not whether the service is actually running.
    /// </summary>
    public bool IsTracking { get; private set; }

    public void StartTracking()
    {
        var intent = new Intent(AndroidApp.Context, typeof(LocationService));
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            // From API 26 the service is started as a foreground service, and OnStartCommand
            // answers by calling StartForeground.
            AndroidApp.Context.StartForegroundService(intent);
        }
        else
        {
            AndroidApp.Context.StartService(intent);
        }
        IsTracking = true;
    }

    public void StopTracking()
    {
        var intent = new Intent(AndroidApp.Context, typeof(LocationService));
        intent.SetAction("STOP_SERVICE");
        // The stop travels as an ordinary start command carrying the action that OnStartCommand
        // checks.
        AndroidApp.Context.StartService(intent); 
        IsTracking = false;
    }
}
