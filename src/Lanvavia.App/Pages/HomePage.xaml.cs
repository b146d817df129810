using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Lanvavia.App.Models;
using Lanvavia.App.Services;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Lanvavia.App.Pages;

public partial class HomePage : ContentPage, IQueryAttributable
{
    private readonly AuthState _authState;
    private readonly ITeamService _teamService;
    private readonly IServiceProvider _serviceProvider;

    // Polling State
    private bool _isPolling = false;
    private string? _currentTeamId = null;
    private string? _currentShareUrl = null; // To store current share link
    private CancellationTokenSource? _pollingCts;

    // My Location State
    private MapMarker? _myLocationMarker;
    private CancellationTokenSource? _myLocationCts;

    // Menu State
    private bool _isMenuOpen = false;
    private const string BurgerPath = "M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z";
    private const string ClosePath = "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.ContainsKey("token"))
        {
            var token = query["token"] as string;
            if (!string.IsNullOrEmpty(token))
            {
                // Runs without awaiting so navigation is not held up by the network. A token that
                // fails to resolve, or throws, leaves the current team selection as it is.
                _ = HandleShareTokenAsync(token);
            }
        }
    }

    private async Task HandleShareTokenAsync(string token)
    {
        try
        {
            var team = await _teamService.ResolveShareTokenAsync(token);
            if (team != null)
            {
                // The service call may resume off the UI thread, and OnTeamSelected touches
                // controls and preferences, so it is marshalled to the main thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnTeamSelected(team);
                });
            }
        }
        catch (Exception)
        {
        }
    }

    private List<MapMarker> _teamMarkers = new();

    public HomePage(AuthState authState, ITeamService teamService, IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _authState = authState;
        _teamService = teamService;
        _serviceProvider = serviceProvider;

        // 1. Subscribe to event
        MainMap.MapInitialized += OnMapInitialized;
    }

    /// <summary>
    /// The camera is centred on the user only when no team view will take over. A signed-in user
    /// with a restored team gets the camera from the first team poll instead.
    /// </summary>
    private async void OnMapInitialized(object? sender, EventArgs e)
    {
        // Happens once after map is fully loaded on both platforms
        if (!_authState.IsSignedIn || string.IsNullOrEmpty(_currentTeamId))
        {
            await LocateUserAndCenterAsync();
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Keep screen awake while using this page
        DeviceDisplay.Current.KeepScreenOn = true;

        // Disable UI controls as early as possible (do NOT await map init).
        _ = MainMap.SetMapUiControlsEnabledAsync(false);

        UpdateMenuState();
        _authState.PropertyChanged += AuthState_PropertyChanged;

        _ = InitializePageDataAsync();
    }

    private async Task InitializePageDataAsync()
    {
        // 1. Try to restore previous team session
        if (_authState.IsSignedIn && string.IsNullOrEmpty(_currentTeamId))
        {
            // This must run before the polling step below, because it is what fills _currentTeamId
            // from preferences.
            await TryRestoreSelectedTeamAsync();
        }

        // 2. Ensure "My Location" loads immediately (updates map + camera)
        if (_myLocationMarker == null || !_authState.IsSignedIn)
        {
            // This also starts the 3-second location loop, so a later call restarts that loop
            // rather than adding a second one.
            await LocateUserAndCenterAsync();
        }
        else
        {
            // OnDisappearing stopped the loop; the camera stays where the user or the team left it.
            StartLocationUpdates();
        }
        
        // 3. Start polling for team data if we have one (after restoring state)
        if (!string.IsNullOrEmpty(_currentTeamId))
        {
            // StartPolling cancels any loop already running, so appearing again does not stack
            // pollers.
            StartPolling(_currentTeamId);
        }
    }

    private async Task TryRestoreSelectedTeamAsync()
    {
        var savedId = Preferences.Default.Get<string?>("SelectedTeamId", null);
        var savedName = Preferences.Default.Get<string?>("SelectedTeamName", null);

        if (!string.IsNullOrEmpty(savedId))
        {
            try 
            {
                // Verify if the team is still online
                var onlineTeams = await _teamService.GetOnlineTeamsAsync();
                // A saved team is restored only if the server still lists it as online. Otherwise
                // the saved keys are removed, so a stale team is not offered again on the next
                // launch.
                var teamMatch = onlineTeams.FirstOrDefault(t => t.TeamId == savedId);

                if (teamMatch != null)
                {
                    _currentTeamId = savedId;
                    TeamBadge.IsVisible = true;
                    // The saved name wins over the server's name, so the badge shows what the user
                    // picked.
                    TeamNameLabel.Text = savedName ?? teamMatch.TeamName;
                    ShareButton.IsVisible = true;
                }
                else
                {
                    // Team is gone or not online
                    DeselectTeam();
                }
            }
            catch (Exception)
            {
                // Any failure while checking, such as being offline, also drops the saved
                // selection rather than keeping it unverified.
                DeselectTeam();
            }
        }
    }

    // --- REFRESH HELPER ---
    private void RefreshMapMarkers()
    {
        // Team markers go first and the own marker last. The map always gets the full set, so one
        // side never wipes the other.
        var combined = new List<MapMarker>();
        if (_teamMarkers != null) combined.AddRange(_teamMarkers);
        if (_myLocationMarker != null) combined.Add(_myLocationMarker);

        // Pin updates are safe (no animation). Camera is handled elsewhere.
        _ = MainMap.SetMarkersAsync(combined);
    }

    // --- MY LOCATION ---
    private void StartLocationUpdates()
    {
        // The old loop is cancelled first. Each loop checks only its own token, so without this
        // two loops would both push updates.
        StopLocationUpdates();
        _myLocationCts = new CancellationTokenSource();
        var token = _myLocationCts.Token;
        
        _ = Task.Run(async () => 
        {
            await UserLocationPollingLoop(token);
        });
    }

    private void StopLocationUpdates()
    {
        _myLocationCts?.Cancel();
        _myLocationCts = null;
    }

    private async Task UserLocationPollingLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Each cycle waits up to 10 seconds for a Best fix and then 3 seconds more. That
                // gives roughly 3 to 13 seconds between marker updates.
                var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
                var location = await Geolocation.Default.GetLocationAsync(request);

                if (location != null)
                {
                    // Ensure we are on the main thread for UI updates/List updates
                    MainThread.BeginInvokeOnMainThread(() => 
                    {
                        UpdateUserMarker(location);
                    });
                }
                
                // Wait a bit before next check
                await Task.Delay(3000, token);
            }
            catch (TaskCanceledException)
            {
                // Cancelling during the delay surfaces here and ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Other errors, such as a timeout or a disabled GPS, keep the loop alive with a
                // longer 5-second pause.
                System.Diagnostics.Debug.WriteLine($"Location Loop Error: {ex}");
                // Wait longer on error
                await Task.Delay(5000, token);
            }
        }
    }

    private void UpdateUserMarker(Location loc)
    {
        // The marker is rebuilt with the fixed Id "ME" on every fix, replacing the previous one
        // rather than adding to it.
        _myLocationMarker = new MapMarker
        {
            Id = "ME",
            Title = "You",
            Latitude = loc.Latitude,
            Longitude = loc.Longitude,
            ColorHex = "#2196F3", // Blue
            IsFirst = false,
            ShowInfoWindow = true
        };

        RefreshMapMarkers();
    }

    private async Task LocateUserAndCenterAsync()
    {
        try
        {
            // The user is prompted only when the permission is not already granted.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }

            if (status != PermissionStatus.Granted)
            {
                System.Diagnostics.Debug.WriteLine("Location permission not granted");
                // Without permission neither the update loop nor the camera move happens. The map
                // keeps its default view.
                return;
            }

            // Start the updates loop immediately
            StartLocationUpdates();

            // Initial fetch to get something on screen fast
            var location = await Geolocation.Default.GetLastKnownLocationAsync();

            // A cached position is shown first at zoom 15. A fresh fix from the fallback below is
            // zoomed closer, to 17.
            if (location != null)
            {
                _myLocationMarker = new MapMarker
                {
                    Id = "ME",
                    Title = "You",
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    ColorHex = "#2196F3",
                    ShowInfoWindow = true
                };

                RefreshMapMarkers();

                // Move camera to user
                await MainMap.MoveCameraToRegionAsync(location.Latitude, location.Longitude, 15);
            }
            else
            {
                // Only reached when there is no cached fix. It takes a quicker Medium-accuracy fix
                // with a 5-second timeout.
                var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(5));
                location = await Geolocation.Default.GetLocationAsync(request);

                if (location != null)
                {
                    _myLocationMarker = new MapMarker
                    {
                        Id = "ME",
                        Title = "You",
                        Latitude = location.Latitude,
                        Longitude = location.Longitude,
                        ColorHex = "#2196F3",
                        ShowInfoWindow = true
                    };

                    RefreshMapMarkers();
                    await MainMap.MoveCameraToRegionAsync(location.Latitude, location.Longitude, 17);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Location error: {ex}");
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Allow the device to sleep afterwards
        DeviceDisplay.Current.KeepScreenOn = false;

        // Undoes the subscription made in OnAppearing, so repeated visits do not add duplicate
        // handlers.
        _authState.PropertyChanged -= AuthState_PropertyChanged;
        StopPolling();
        StopLocationUpdates();
    }

    // --- MAP LOGIC ---
    private void UpdateMap(TeamLiveResponse data, bool centerCamera)
    {
        // Only the first online member with a GPS fix gets IsFirst, and the camera follows that
        // member.
        var newMarkers = new List<MapMarker>();
        bool isFirst = true;

        // Check if team is still online (at least one user online)
        bool isTeamOnline = data.Users.Any(u => u.IsOnline);

        // A response with no online users deselects the team. That also stops polling and clears
        // the saved keys.
        if (!isTeamOnline)
        {
             if (!string.IsNullOrEmpty(_currentTeamId))
             {
                DeselectTeam();
             }
             return;
        }

        foreach (var user in data.Users)
        {
            // Online members without a GPS fix are left off the map but still count toward the
            // team being online.
            if (user.LastGps != null && user.IsOnline)
            {
                // Color Coding: Pink for others
                newMarkers.Add(new MapMarker
                {
                    Id = user.UserId,
                    Title = data.TeamName, // Always Team Name for team members
                    Latitude = user.LastGps.Latitude,
                    Longitude = user.LastGps.Longitude,
                    ColorHex = "#FF2DB2", // Pink (Default for team members)
                    IsFirst = isFirst
                });
                isFirst = false;
            }
        }

        _teamMarkers = newMarkers;
        RefreshMapMarkers();
        
        // Only center on the FIRST marker if specifically requested (e.g. first load)
        if (centerCamera && _teamMarkers.Any())
        {
            // The first load jumps to zoom 17. Later polls glide over 10000 ms toward the same
            // first member, so the camera follows without jumping.
            var first = _teamMarkers.First();
            // Use regular MoveCamera (flyTo) for the transition to new location
            _ = MainMap.MoveCameraToRegionAsync(first.Latitude, first.Longitude, 17);
        }
        else if (_teamMarkers.Any())
        {
            // Subsequent updates: Slow fly-over (10 seconds) to the first user
            var first = _teamMarkers.First();
            // Using a large duration instead of a separate Speed parameter
            _ = MainMap.AnimateCameraAsync(first.Latitude, first.Longitude, 10000);
        }
    }

    // --- MENU LOGIC METHODS ---

    private void AuthState_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AuthState.IsSignedIn))
        {
            // PropertyChanged may be raised from a background thread, while the menu visibility
            // has to change on the UI thread.
            MainThread.BeginInvokeOnMainThread(UpdateMenuState);
        }
    }

    private void UpdateMenuState()
    {
        bool isSignedIn = _authState.IsSignedIn;
        SignedInMenu.IsVisible = isSignedIn;
        SignedOutMenu.IsVisible = !isSignedIn;
    }

    private async void BurgerButton_Clicked(object? sender, EventArgs e)
    {
        await ToggleMenu();
    }

    private async Task ToggleMenu()
    {
        if (_isMenuOpen)
        {
            // Close
            _isMenuOpen = false;
            BurgerIconPath.Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(BurgerPath);
            await Task.WhenAll(
                MenuContainer.FadeTo(0, 250, Easing.CubicOut),
                MenuContainer.ScaleTo(0.8, 250, Easing.CubicOut)
            );
            // The menu is hidden only after the fade finishes. A transparent menu would otherwise
            // still catch taps. A tap that reopened it during the fade keeps it shown.
            if (!_isMenuOpen) MenuContainer.IsVisible = false;
        }
        else
        {
            // Open
            _isMenuOpen = true;
            BurgerIconPath.Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(ClosePath);
            MenuContainer.IsVisible = true;
            // The starting scale and opacity are set before animating, so every open starts from
            // the same state.
            MenuContainer.Scale = 0.8;
            MenuContainer.Opacity = 0;
            await Task.WhenAll(
                MenuContainer.FadeTo(1, 250, Easing.CubicOut),
                MenuContainer.ScaleTo(1, 250, Easing.CubicOut)
            );
        }
    }

    // Menu Item Click Handlers
    private async void OnHomeClicked(object? sender, EventArgs e)
    {
        await ToggleMenu();
    }

    private async void OnMyTeamClicked(object? sender, EventArgs e)
    {
        await ToggleMenu();
        await Shell.Current.GoToAsync("MyTeamPage");
    }

    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        await ToggleMenu();
        
        // Trigger logout logic
        var authService = _serviceProvider.GetService<IAuthService>();
        // If no IAuthService is registered, sign-out is skipped, but the team is still cleared
        // below.
        if (authService != null)
        {
            await authService.SignOutAsync();
        }

        // Also deselect team and hide badge on logout
        DeselectTeam();
        StopPolling();
    }

    private void DeselectTeam()
    {
        // Removing the saved keys keeps TryRestoreSelectedTeamAsync from bringing this team back
        // when the page appears again.
        _currentTeamId = null;
        Preferences.Default.Remove("SelectedTeamId");
        Preferences.Default.Remove("SelectedTeamName");
        
        TeamBadge.IsVisible = false;
        ShareButton.IsVisible = false;
        _teamMarkers.Clear();
        RefreshMapMarkers();
        StopPolling(); // From TEAM polling
    }

    private async void OnTeamSigninClicked(object? sender, EventArgs e)
    {
        await ToggleMenu();
        
        // Get AuthService to pass to SigninPage
        var authService = _serviceProvider.GetService<IAuthService>();
        if (authService != null)
        {
            var signinPage = new TeamSigninPage(authService);
            await Navigation.PushModalAsync(signinPage);
        }
    }

    private async void GroupButton_Clicked(object? sender, EventArgs e)
    {
        var page = new TeamSelectionPage(_teamService, OnTeamSelected);
        await Navigation.PushModalAsync(page);
    }

    private void OnTeamSelected(TeamSummary team)
    {
        // The id is set before StartPolling so that ShareButton_Clicked and the restore checks see
        // the new team.
        _currentTeamId = team.TeamId;
        
        // Persist selection
        Preferences.Default.Set("SelectedTeamId", team.TeamId);
        Preferences.Default.Set("SelectedTeamName", team.TeamName);

        TeamBadge.IsVisible = true;
        TeamNameLabel.Text = team.TeamName;
        ShareButton.IsVisible = true; // Show Share Button

        // Clear previous user markers
        _ = MainMap.ClearMarkersAsync();
        
        // Start Polling
        StartPolling(team.TeamId);
        
        // Map will be updated by the polling loop immediately upon start
    }

    private void StopPolling()
    {
        // Cancelling ends the loop at its next delay or loop check. A request already in flight
        // may still finish.
        _pollingCts?.Cancel();
        _pollingCts = null;
        _isPolling = false;
    }

    private async void ShareButton_Clicked(object? sender, EventArgs e)
    {
        // Sharing needs a selected team. The share button is only made visible together with one.
        if (string.IsNullOrEmpty(_currentTeamId)) return;

        try
        {
            var resp = await _teamService.GenerateShareLinkAsync(_currentTeamId);
            
            ShareDescriptionLabel.Text = $"Share this link to let others track {TeamNameLabel.Text} live!";
            ShareLinkEntry.Text = resp.Url;
            // Kept so the copy and social buttons reuse this link without asking the server again.
            _currentShareUrl = resp.Url;
            
            // Show modal overlay
            ShareModalOverlay.IsVisible = true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Share error: {ex}");
            await DisplayAlert("Error", "Could not generate share link.", "OK");
        }
    }

    private void CloseShareModal_Clicked(object? sender, EventArgs e)
    {
        ShareModalOverlay.IsVisible = false;
    }

    private async void CopyShareButton_Clicked(object? sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(_currentShareUrl);
        await DisplayAlert("Copied", "Link copied to clipboard!", "OK");
    }

    private async void ShareWhatsApp_Clicked(object? sender, EventArgs e)
    {
        // The whole message, including the URL, is escaped, because it travels as a single text
        // parameter.
        var text = Uri.EscapeDataString($"Track {TeamNameLabel.Text} live here: {_currentShareUrl}");
        await Browser.Default.OpenAsync($"https://wa.me/?text={text}", BrowserLaunchMode.SystemPreferred);
    }

    private async void ShareFacebook_Clicked(object? sender, EventArgs e)
    {
        var url = Uri.EscapeDataString(_currentShareUrl!);
        await Browser.Default.OpenAsync($"https://www.facebook.com/sharer/sharer.php?u={url}", BrowserLaunchMode.SystemPreferred);
    }

    private async void ShareTwitter_Clicked(object? sender, EventArgs e)
    {
        var text = Uri.EscapeDataString($"Track {TeamNameLabel.Text} live!");
        var url = Uri.EscapeDataString(_currentShareUrl!);
        await Browser.Default.OpenAsync($"https://twitter.com/intent/tweet?text={text}&url={url}", BrowserLaunchMode.SystemPreferred);
    }


    private void StartPolling(string teamId)
    {
        // Only one team loop runs at a time, so switching teams replaces the old loop.
        StopPolling(); // Ensure previous loop stops

        _pollingCts = new CancellationTokenSource();
        _isPolling = true;
        var token = _pollingCts.Token;

        // Run the loop in a background task (non-blocking)
        _ = Task.Run(async () => 
        {
            await PollingLoop(teamId, token);
        });
    }

    private async Task PollingLoop(string teamId, CancellationToken token)
    {
        // Flag to know if we just started (to zoom closer)
        bool shouldCenterCamera = true;

        while (!token.IsCancellationRequested)
        {
            try
            {
                var data = await _teamService.GetTeamLiveAsync(teamId);

                // We are on a background thread here.
                // Update UI must happen on Main Thread.
                // shouldCenterCamera is read and cleared inside the UI callback. Only the first
                // update that reaches the map centres the camera closely.
                MainThread.BeginInvokeOnMainThread(() => 
                {
                    UpdateMap(data, shouldCenterCamera);
                    
                    // After first successful update, we stop forcing the close zoom
                    shouldCenterCamera = false; 
                });

                // Team data is refreshed every 10 seconds. Cancellation during this wait exits
                // through the TaskCanceledException branch.
                await Task.Delay(10000, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Polling error: {ex.Message}");
                // Check if 404 User/Team not found
                if (ex is HttpRequestException http && http.StatusCode == HttpStatusCode.NotFound)
                {
                     // A 404 means the team no longer exists or is offline. The team is
                     // deselected, the user is told, and this loop ends instead of retrying.
                     MainThread.BeginInvokeOnMainThread(() => 
                    {
                        DeselectTeam(); // Deselect team
                        DisplayAlert("Team Offline", "The selected team is no longer online.", "OK");
                    });
                    break; // Stop polling for this team
                }
                
                // Backoff slightly if error (e.g. user offline)
                try 
                { 
                    // Other errors retry after 5 seconds. Cancellation during that wait still ends
                    // the loop.
                    await Task.Delay(5000, token); 
                } 
                catch (TaskCanceledException) 
                { 
                    break; 
                }
            }
        }
    }
}
