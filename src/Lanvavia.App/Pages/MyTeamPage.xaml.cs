/*
 * Shows the signed-in member's team name and an online switch, keeping the switch,
 * AuthState.IsOnline, the server status from the team service and location tracking in step. On
 * appearing, the page fetches the server status and falls back to the cached AuthState value if
 * that fails. Toggling sends the new status, then starts tracking only after location (and, on
 * Android 13+, notification) permission is granted. While code sets the switch itself, it detaches
 * the Toggled handler so the change isn't sent back to the server. A burger menu fades and scales
 * in and out, and Home and Logout close it before navigating.
 */
using Lanvavia.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;

namespace Lanvavia.App.Pages;

public partial class MyTeamPage : ContentPage
{
    private readonly ITeamService _teamService;
    private readonly AuthState _authState;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILocationManager _locationManager;
    /// <summary>
    /// Blocks a second toggle request while one is awaiting the server; the finally block in
    /// OnOnlineToggled always clears it.
    /// </summary>
    private bool _isUpdating;
    /// <summary>
    /// ToggleMenu flips this before its animations run, so a tap during an animation reverses the
    /// direction.
    /// </summary>
    private bool _isMenuOpen;

    /// <summary>
    /// Path markup that ToggleMenu parses into the icon's Geometry each time the menu opens or
    /// closes.
    /// </summary>
    private const string BurgerPath = "M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z";
    private const string ClosePath = "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";

    public MyTeamPage(ITeamService teamService, AuthState authState, IServiceProvider serviceProvider, ILocationManager locationManager)
    {
        InitializeComponent();
        _teamService = teamService;
        _authState = authState;
        _serviceProvider = serviceProvider;
        _locationManager = locationManager;
    }

    /// <summary>
    /// This is async void, so anything thrown outside the try block is not caught here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Set team name immediately
        if (_authState.CurrentUser != null)
        {
            TeamNameLabel.Text = _authState.CurrentUser.TeamName;
        }

        try
        {
            // Verify status with server
            var serverStatus = await _teamService.GetMyStatusAsync();
            // The server value replaces the cached flag, so later readers of AuthState see the
            // confirmed status.
            _authState.IsOnline = serverStatus;

            // Update UI without triggering toggle event
            OnlineToggle.Toggled -= OnOnlineToggled;
            // With the handler attached, this assignment would fire OnOnlineToggled and send the
            // same status straight back to the server.
            OnlineToggle.IsToggled = serverStatus;
            UpdateStatusLabel(serverStatus);
            OnlineToggle.Toggled += OnOnlineToggled;

            // Ensure tracking state matches
            if (serverStatus)
            {
                // Start tracking if not already running and permissions are granted
                if (!_locationManager.IsTracking && await CheckPermissionsAsync())
                {
                     // Because && short-circuits, permissions are checked, and possibly requested,
                     // only when tracking is not already running.
                     _locationManager.StartTracking();
                }
            }
            else
            {
                if (_locationManager.IsTracking)
                {
                    _locationManager.StopTracking();
                }
            }
        }
        catch (Exception)
        {
             // Fallback to cached/current state if fetch fails
             OnlineToggle.Toggled -= OnOnlineToggled;
             // Tracking is left unchanged on this path; only the switch and label follow the
             // cached flag.
             OnlineToggle.IsToggled = _authState.IsOnline;
             UpdateStatusLabel(_authState.IsOnline);
             OnlineToggle.Toggled += OnOnlineToggled;
        }
    }

    private async void OnOnlineToggled(object? sender, ToggledEventArgs e)
    {
        if (_isUpdating) return;

        _isUpdating = true;
        StatusSpinner.IsRunning = true;
        StatusSpinner.IsVisible = true;
        // Disabling the switch keeps the user from flipping it again while the request is pending.
        OnlineToggle.IsEnabled = false;

        var newStatus = e.Value;

        try
        {
            var response = await _teamService.SetOnlineStatusAsync(newStatus);
            
            // The label and tracking follow the server's answer rather than the requested e.Value.
            _authState.IsOnline = response.UserIsOnline;
            UpdateStatusLabel(_authState.IsOnline);

            if (_authState.IsOnline)
            {
                if (await CheckPermissionsAsync())
                {
                    _locationManager.StartTracking();
                }
                else
                {
                     // On denial, the status is rolled back locally and on the server. The handler
                     // stays detached until the server call ends, so resetting the switch to false
                     // sends no second request.
                     await DisplayAlert("Permission Required", "Location and Notification permissions are required to share your location with the team.", "OK");
                     // Revert toggle if permission denied
                     OnlineToggle.Toggled -= OnOnlineToggled;
                     OnlineToggle.IsToggled = false;
                     _authState.IsOnline = false;
                     UpdateStatusLabel(false);
                     // Force offline on the server as well
                     await _teamService.SetOnlineStatusAsync(false);
                     OnlineToggle.Toggled += OnOnlineToggled;
                }
            }
            else
            {
                // Unlike OnAppearing, this stops tracking without checking IsTracking.
                _locationManager.StopTracking();
            }
        }
        catch (Exception)
        {
            // Revert toggle visual state on failure
            await DisplayAlert("Error", "Failed to update status. Please try again.", "OK");
            OnlineToggle.Toggled -= OnOnlineToggled; // Decouple temporarily
            // One flip always inverts the value, so !newStatus is the state before the tap. For
            // example, if switching on throws, the switch goes back to off.
            OnlineToggle.IsToggled = !newStatus;
            OnlineToggle.Toggled += OnOnlineToggled;
        }
        finally
        {
            // This runs on every path, so the spinner never stays visible and the switch never
            // stays disabled.
            _isUpdating = false;
            StatusSpinner.IsRunning = false;
            StatusSpinner.IsVisible = false;
            OnlineToggle.IsEnabled = true;
        }
    }

    private void UpdateStatusLabel(bool isOnline)
    {
        StatusLabel.Text = isOnline ? "Online" : "Offline";
    }

    private async void BurgerButton_Clicked(object sender, EventArgs e)
    {
        await ToggleMenu();
    }

    /// <summary>
    /// Each call reverses the current state: it swaps the icon and runs the fade and scale
    /// animations together over 250 ms.
    /// </summary>
    private async Task ToggleMenu()
    {
        if (_isMenuOpen)
        {
            _isMenuOpen = false;
            
            BurgerIconPath.Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(BurgerPath);

            await Task.WhenAll(
                MenuContainer.FadeTo(0, 250, Easing.CubicOut),
                MenuContainer.ScaleTo(0.8, 250, Easing.CubicOut)
            );
            
            // The menu is hidden only after the fade completes, so it stays visible while it
            // animates out, and not at all if a tap reopened it meanwhile.
            if (!_isMenuOpen) MenuContainer.IsVisible = false;
        }
        else
        {
            _isMenuOpen = true;
            
            BurgerIconPath.Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(ClosePath);

            // These values are reset before the animation, so opening always starts from a small,
            // transparent menu, even after an interrupted close.
            MenuContainer.IsVisible = true;
            MenuContainer.Scale = 0.8;
            MenuContainer.Opacity = 0;

            await Task.WhenAll(
                MenuContainer.FadeTo(1, 250, Easing.CubicOut),
                MenuContainer.ScaleTo(1, 250, Easing.CubicOut)
            );
        }
    }



    private async void OnHomeClicked(object sender, EventArgs e)
    {

        await ToggleMenu();
        // Awaiting ToggleMenu first means navigation waits for the 250 ms close animation.
        await Shell.Current.GoToAsync("//Home");
    }

    /// <summary>
    /// Location is checked first and requested only if it is not granted. A refusal returns false
    /// before any notification prompt is shown. Other platforms and older Android versions need
    /// location alone.
    /// </summary>
    private async Task<bool> CheckPermissionsAsync()
    {
        // Location Permission
        var locationStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        if (locationStatus != PermissionStatus.Granted)
        {
            locationStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }

        if (locationStatus != PermissionStatus.Granted)
        {
            return false;
        }

        // Notification Permission
        // MAUI Essentials Permissions.PostNotifications exists for Android 13+.
        if (DeviceInfo.Platform == DevicePlatform.Android && OperatingSystem.IsAndroidVersionAtLeast(33))
        {
             var notifStatus = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
             if (notifStatus != PermissionStatus.Granted)
             {
                 notifStatus = await Permissions.RequestAsync<Permissions.PostNotifications>();
             }
             if (notifStatus != PermissionStatus.Granted)
             {
                 return false; 
             }
        }

        return true;
    }

    private async void OnLogoutClicked(object sender, EventArgs e)
    {
        await ToggleMenu();

        // Resolve AuthService to sign out
        var authService = _serviceProvider.GetService<IAuthService>();
        if (authService != null)
        {
            await authService.SignOutAsync();
            await Shell.Current.GoToAsync("//Home");
        }
    }
}
