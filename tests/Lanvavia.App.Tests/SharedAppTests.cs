/*
 * Checks two pieces of the shared app code without a device. A recording handler stands in for the
 * platform map handler, so the test can see that each LanvaviaMap call reaches its named command
 * with arguments of the exact types the Android handler reads. A second test checks that AuthState
 * derives IsSignedIn from CurrentUser and raises both change notifications in order.
 */
using Lanvavia.App.Controls;
using Lanvavia.App.Models;
using Lanvavia.App.Services;
using Microsoft.Maui.Handlers;
using Xunit;

namespace Lanvavia.App.Tests;

public class SharedAppTests
{
    /// <summary>
    /// Records each command with the arguments that the Android handler's CommandMapper reads.
    /// </summary>
    private class RecordingMapHandler : ViewHandler<LanvaviaMap, object>
    {
        /// <summary>
        /// Each entry is a command name and its raw arguments, in the order of the calls.
        /// </summary>
        public readonly List<(string Command, object? Args)> Commands = new();

        /// <summary>
        /// The property mapper is built on ViewMapper so that the standard view properties still
        /// map; the command mapper comes from Recorder.
        /// </summary>
        public RecordingMapHandler() : base(new PropertyMapper<LanvaviaMap, RecordingMapHandler>(ViewMapper), Recorder())
        {
        }

        private static CommandMapper<LanvaviaMap, RecordingMapHandler> Recorder()
        {
            var mapper = new CommandMapper<LanvaviaMap, RecordingMapHandler>(ViewCommandMapper);
            foreach (var name in new[] { "SetMapUiControlsEnabledAsync", "SetMarkersAsync", "UpdateMarkerAsync", "AnimateCameraAsync", "MoveCameraToRegionAsync", "ClearMarkersAsync" })
            {
                // Each lambda captures the name from its own loop iteration, so every command
                // records its own name.
                mapper[name] = (handler, map, args) => handler.Commands.Add((name, args));
            }
            return mapper;
        }

        protected override object CreatePlatformView() => new();
    }

    [Fact]
    public async Task MapCallsReachTheirHandlerCommandsWithTheTypesTheAndroidHandlerChecks()
    {
        var map = new LanvaviaMap();
        var handler = new RecordingMapHandler();
        // Gives the handler a MauiContext, built on an empty service provider, before the map is
        // attached.
        handler.SetMauiContext(new MauiContext(new ServiceCollection().BuildServiceProvider()));
        map.Handler = handler;
        var marker = new MapMarker { Id = "u1" };

        await map.SetMapUiControlsEnabledAsync(false);
        await map.SetMarkersAsync(new List<MapMarker> { marker });
        await map.UpdateMarkerAsync(marker);
        await map.AnimateCameraAsync(-33.9, 18.4, 10000);
        await map.MoveCameraToRegionAsync(-33.9, 18.4, 15);
        await map.ClearMarkersAsync();

        Assert.Equal(new[] { "SetMapUiControlsEnabledAsync", "SetMarkersAsync", "UpdateMarkerAsync", "AnimateCameraAsync", "MoveCameraToRegionAsync", "ClearMarkersAsync" },
            handler.Commands.Select(c => c.Command));
        // The map passes each command's arguments as an object array, which the handler reads by
        // index.
        var args = handler.Commands.Select(c => c.Args as object[]).ToList();
        Assert.False(Assert.IsType<bool>(args[0]![0]));
        Assert.Same(marker, Assert.IsAssignableFrom<IEnumerable<MapMarker>>(args[1]![0]).Single());
        Assert.Same(marker, args[2]![0]);
        // Assert.Equal compares boxed values, so a double 10000.0 would not equal the int 10000.
        // The duration must stay an int, while the zoom of 15 must arrive as the double 15.0.
        Assert.Equal(new object[] { -33.9, 18.4, 10000 }, args[3]!);
        Assert.IsType<int>(args[3]![2]);
        Assert.Equal(new object[] { -33.9, 18.4, 15.0 }, args[4]!);
        Assert.IsType<double>(args[4]![2]);
    }

    [Fact]
    public void IsSignedInFollowsCurrentUserAndIsRaisedAfterIt()
    {
        var state = new AuthState();
        var raised = new List<string?>();
        state.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        state.CurrentUser = new AuthUser { JwtToken = "t", TeamName = "Team A" };
        Assert.True(state.IsSignedIn);
        state.CurrentUser = null;
        Assert.False(state.IsSignedIn);

        // For each assignment, including the one to null, CurrentUser is raised first and
        // IsSignedIn after it.
        Assert.Equal(new[] { "CurrentUser", "IsSignedIn", "CurrentUser", "IsSignedIn" }, raised);
    }
}
