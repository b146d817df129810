/*
 * Exercises the app's ITeamService and sign-in against the fixture's tracker server, over real
 * requests. Each test instance builds its own app services and so its own AuthState, while the
 * server and its state are shared by the whole class. Failures reach the tests as
 * HttpRequestException, and the tests check the status code or the message that callers depend on.
 */
using System.Net;
using Lanvavia.App.Services;
using Xunit;

namespace Lanvavia.App.Tests;

public class TeamServiceTests : IClassFixture<TrackerServerFixture>
{
    private const string Captain = "captain@stars.example";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts signed out with a fresh
    /// provider.
    /// </summary>
    private readonly IServiceProvider _services = TrackerServerFixture.AppServices();
    private ITeamService Teams => _services.GetRequiredService<ITeamService>();

    /// <summary>
    /// Asking for the fixture makes xUnit start the shared server before the first test of this
    /// class.
    /// </summary>
    public TeamServiceTests(TrackerServerFixture server)
    {
    }

    [Fact]
    public async Task SignInGivesTheMembersTeam()
    {
        var user = await TrackerServerFixture.SignInAsync(_services, Captain);

        Assert.Equal("Kaapse Klopse Stars", user.TeamName);
        Assert.False(string.IsNullOrEmpty(user.JwtToken));
    }

    [Fact]
    public async Task SettingOnlineIsReportedByStatusAndListsTheTeam()
    {
        await TrackerServerFixture.SignInAsync(_services, Captain);

        var online = await Teams.SetOnlineStatusAsync(true);
        Assert.True(online.UserIsOnline);
        Assert.True(await Teams.GetMyStatusAsync());
        Assert.Contains(await Teams.GetOnlineTeamsAsync(), t => t.TeamId == TrackerServerFixture.StarsId);

        var offline = await Teams.SetOnlineStatusAsync(false);
        // The captain is the only Stars member signed in by this class, so once the captain goes
        // offline the team is reported offline too.
        Assert.False(offline.TeamIsOnline);
        Assert.False(await Teams.GetMyStatusAsync());
        Assert.DoesNotContain(await Teams.GetOnlineTeamsAsync(), t => t.TeamId == TrackerServerFixture.StarsId);
    }

    [Fact]
    public async Task GpsPointAppearsInTheTeamsLiveView()
    {
        await TrackerServerFixture.SignInAsync(_services, Captain);
        await Teams.SetOnlineStatusAsync(true);

        await Teams.UpdateGpsAsync(-33.9249, 18.4241);

        var live = await Teams.GetTeamLiveAsync(TrackerServerFixture.StarsId);
        var captain = Assert.Single(live.Users, u => u.EmailAddress == Captain);
        Assert.True(captain.IsOnline);
        Assert.Equal(-33.9249, captain.LastGps!.Latitude);
        // No test here signs in the other member, so that member has no GPS point.
        Assert.Null(Assert.Single(live.Users, u => u.EmailAddress != Captain).LastGps);
    }

    [Fact]
    public async Task ShareLinkTokenResolvesToItsTeam()
    {
        var share = await Teams.GenerateShareLinkAsync(TrackerServerFixture.StarsId);
        var token = share.Url.Split("token=")[1];

        var team = await Teams.ResolveShareTokenAsync(token);

        Assert.Equal(TrackerServerFixture.StarsId, team.TeamId);
        // The expiry is set 24 hours after the link was created, so it lies within 6 minutes (0.1
        // hour) before 24 hours from now.
        Assert.InRange(share.ExpiresAtUtc, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
    }

    [Fact]
    public async Task UnknownTeamAndUnknownShareTokenAreNotFound()
    {
        // HomePage deselects a team and shows "Team Offline" on exactly this status.
        var live = await Assert.ThrowsAsync<HttpRequestException>(() => Teams.GetTeamLiveAsync("no-such-team"));
        Assert.Equal(HttpStatusCode.NotFound, live.StatusCode);

        var share = await Assert.ThrowsAsync<HttpRequestException>(() => Teams.ResolveShareTokenAsync("no-such-token"));
        Assert.Equal(HttpStatusCode.NotFound, share.StatusCode);
    }

    [Fact]
    public async Task SignInOfAnAddressThatIsNoMemberFailsWithNotFound()
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => TrackerServerFixture.SignInAsync(_services, "stranger@example.org"));

        // AndroidAuthService recognises the missing member by "404" in the message.
        Assert.Contains("404", error.Message);
        // A failed sign-in leaves AuthState signed out.
        Assert.False(_services.GetRequiredService<AuthState>().IsSignedIn);
    }

    [Fact]
    public async Task BearerTokenIsSentAfterSignInAndDroppedAfterSignOut()
    {
        await TrackerServerFixture.SignInAsync(_services, Captain);
        // Answered only with the member's token.
        await Teams.GetMyStatusAsync();

        // Clearing CurrentUser signs out, so the next request carries no bearer token and the
        // server answers 401.
        _services.GetRequiredService<AuthState>().CurrentUser = null;

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Teams.GetMyStatusAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }
}
