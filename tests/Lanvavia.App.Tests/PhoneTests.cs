using System.Net;
using Lanvavia.App.Models;
using Lanvavia.App.Services;
using PhoneHost;
using Xunit;

namespace Lanvavia.App.Tests;

/// <summary>
/// The viewer's jobs, driven through the phone stand-in as a person types them.
/// </summary>
public sealed class PhoneTests : IClassFixture<TrackerServerFixture>, IDisposable
{
    /// <summary>
    /// The team's name as the server holds it; it is matched in labels and rows, and it also
    /// appears URL-encoded in the share texts.
    /// </summary>
    private const string Stars = "Kaapse Klopse Stars";

    private readonly TrackerServerFixture _server;
    /// <summary>
    /// Collects all console output for the whole test; map, browser, clipboard and location lines
    /// are asserted against it.
    /// </summary>
    private readonly StringWriter _output = new();
    /// <summary>
    /// The console writer that was in place before the test, kept so that Dispose can restore it.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// Set by Start; Screen and the helpers use it with the null-forgiving operator, so they may
    /// only run after Start.
    /// </summary>
    private Phone? _phone;

    public PhoneTests(TrackerServerFixture server)
    {
        _server = server;
        // Wrapped as a synchronized writer because output can arrive from other threads while a
        // test is reading it.
        Console.SetOut(TextWriter.Synchronized(_output));
    }

    /// <summary>
    /// The services callback can change the app's registrations before it starts; one test uses it
    /// to swap in LiveTeams.
    /// </summary>
    private Phone Start(Action<IServiceCollection>? services = null) => _phone = Phone.Start(services);

    /// <summary>
    /// The Phone's lines are joined with "\n", so one assertion can span adjacent lines, for
    /// example "switch: True\n  label: Online".
    /// </summary>
    private string Screen => string.Join("\n", _phone!.Screen());

    /// <summary>
    /// What comes from the server, and the page that a navigation brings, arrive on their own time,
    /// so the assertions on them are tried again for up to 5 seconds.
    /// </summary>
    private static void Eventually(Action assertions)
    {
        // The assertions get 51 tries, 100 ms apart, which is about 5 seconds. On the last try
        // tries is 0, so the filter lets the XunitException escape and the real failure is
        // reported. Any other exception type is never retried.
        for (var tries = 50; ; tries--)
        {
            try
            {
                assertions();
                return;
            }
            catch (Xunit.Sdk.XunitException) when (tries > 0)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Signs the members in through the server, sets them online and posts their points.
    /// </summary>
    private static async Task<List<IServiceProvider>> BringOnlineAsync(params (string Email, double Latitude, double Longitude)[] members)
    {
        // Each member gets a fresh provider, so each sign-in keeps its own token. The returned
        // providers let a test act as that member again later, for example to take the member
        // offline.
        var sessions = new List<IServiceProvider>();
        foreach (var (email, latitude, longitude) in members)
        {
            var services = TrackerServerFixture.AppServices();
            await TrackerServerFixture.SignInAsync(services, email);
            var teams = services.GetRequiredService<ITeamService>();
            await teams.SetOnlineStatusAsync(true);
            await teams.UpdateGpsAsync(latitude, longitude);
            sessions.Add(services);
        }
        return sessions;
    }

    /// <summary>
    /// Two members of the Stars team; the captain's point is the one expected as the "first" marker
    /// and as the camera target.
    /// </summary>
    private Task<List<IServiceProvider>> BringStarsOnlineAsync()
        => BringOnlineAsync(("captain@stars.example", -33.9249, 18.4241), ("drummer@stars.example", -33.921, 18.419));

    /// <summary>
    /// Relies on the Stars team already being online, so that it is listed when the Teams list
    /// opens.
    /// </summary>
    private void PickStars()
    {
        _phone!.Run("tap Track Teams");
        _phone.Run("tap Teams");
        _phone.Run($"pick {Stars}");
    }

    [Fact]
    public void LandingLeadsToTheMapAndToTheContactCard()
    {
        var phone = Start();
        // The app starts on the landing page; the pages that follow arrive after navigation, hence
        // Eventually.
        Eventually(() => Assert.StartsWith("[LandingPage]", Screen));

        phone.Run("tap Enquire");
        Eventually(() => Assert.StartsWith("[ContactModalPage]", Screen));
        phone.Run("tap Open WhatsApp");
        // Opening WhatsApp shows no page; it is seen only in the "browser:" line that the host
        // prints.
        Assert.Contains("browser: https://wa.me/27000000000", _output.ToString());
        phone.Run("tap ✕");
        Eventually(() => Assert.StartsWith("[LandingPage]", Screen));

        phone.Run("tap Track Teams");
        Eventually(() => Assert.StartsWith("[HomePage]", Screen));
    }

    [Fact]
    public async Task PickedTeamIsDrawnAndLeavesTheMapWhenItGoesOffline()
    {
        var members = await BringStarsOnlineAsync();
        var phone = Start();

        phone.Run("tap Track Teams");
        phone.Run("tap Teams");
        // The list of online teams comes from the server asynchronously, so the test waits for the
        // row before it picks one.
        Eventually(() => Assert.Contains($"row: {Stars}", Screen));
        phone.Run($"pick {Stars}");

        Eventually(() =>
        {
            Assert.Contains($"label: {Stars}", Screen);
            var map = _output.ToString();
            Assert.Contains("map: 2 marker(s)", map);
            // The \S+ matches the user id that the server generated. Only the captain's marker,
            // posted first, carries " first". Both markers use the colour #FF2DB2.
            Assert.Matches($"marker \\S+ \"{Stars}\" at -33.9249,18.4241 colour #FF2DB2 first\n", map);
            Assert.Matches($"marker \\S+ \"{Stars}\" at -33.921,18.419 colour #FF2DB2\n", map);
            // The camera moves to the first member's point at zoom 17.
            Assert.Contains("map: camera moves to -33.9249,18.4241 zoom 17", map);
        });

        // Takes both members offline through their own sessions, so the server no longer reports
        // any online member of the team.
        foreach (var member in members)
        {
            await member.GetRequiredService<ITeamService>().SetOnlineStatusAsync(false);
        }
        // Lets 10.5 seconds pass on the phone, so that the app's next refresh of the picked team
        // sees nobody online.
        phone.Run("wait 10.5");

        Eventually(() =>
        {
            // EndsWith on the trimmed output means that the last map command must be the clearing
            // to zero markers, not just some earlier one.
            Assert.EndsWith("map: 0 marker(s)", _output.ToString().TrimEnd());
            Assert.DoesNotContain($"label: {Stars}", Screen);
        });
    }

    [Fact]
    public async Task ShareShowsTheServersLinkAndHandsItOn()
    {
        await BringStarsOnlineAsync();
        var phone = Start();
        PickStars();

        phone.Run("tap Share");
        var link = "";
        // The link is the single screen line that starts with "  entry: http", with that prefix
        // sliced off; the test waits because the link comes from the server.
        Eventually(() => link = Assert.Single(_phone!.Screen(), l => l.StartsWith("  entry: http"))["  entry: ".Length..]);
        // The server builds the link from its own address, so it starts with the fixture's Url.
        Assert.StartsWith($"{_server.Url}/home/track?token=", link);
        // Escaped the same way as the share URLs embed it: for example ":" becomes %3A in the
        // WhatsApp text, and spaces become %20.
        var escaped = Uri.EscapeDataString(link);

        phone.Run("tap Copy");
        phone.Run("tap W");
        phone.Run("tap f");
        phone.Run("tap X");

        // Each share action is checked only by the line it prints; the order of the lines is not
        // asserted.
        var output = _output.ToString();
        Assert.Contains($"clipboard: {link}\n", output);
        Assert.Contains($"browser: https://wa.me/?text=Track%20Kaapse%20Klopse%20Stars%20live%20here%3A%20{escaped}\n", output);
        Assert.Contains($"browser: https://www.facebook.com/sharer/sharer.php?u={escaped}\n", output);
        Assert.Contains($"browser: https://twitter.com/intent/tweet?text=Track%20Kaapse%20Klopse%20Stars%20live%21&url={escaped}\n", output);
    }

    [Fact]
    public async Task SharedLinkSelectsItsTeamAndAnUnknownTokenChangesNothing()
    {
        var members = await BringStarsOnlineAsync();
        // The link is created by the captain's session before the phone starts; only the text
        // after "token=" is reused.
        var share = await members[0].GetRequiredService<ITeamService>().GenerateShareLinkAsync(TrackerServerFixture.StarsId);
        var phone = Start();

        // Opening the app's own scheme with that token selects the team and leaves the viewer on
        // HomePage.
        phone.Run($"open lanvavia://track?token={share.Url.Split("token=")[1]}");
        Eventually(() => Assert.Contains($"label: {Stars}", Screen));
        Assert.StartsWith("[HomePage]", Screen);

        // An unknown token must leave the current selection as it is; this is checked right after
        // the command, without waiting.
        phone.Run("open lanvavia://track?token=unknown");
        Assert.Contains($"label: {Stars}", Screen);
    }

    [Fact]
    public void BurgerTogglesTheMenuThatOffersSignInWhenSignedOut()
    {
        var phone = Start();
        phone.Run("tap Track Teams");

        // BurgerIconPath is the menu icon's tap target; the first tap opens the menu and the
        // second closes it.
        phone.Run("tap BurgerIconPath");
        Assert.Contains("button: Team sign-in", Screen);
        Assert.DoesNotContain("button: My Team", Screen);

        phone.Run("tap BurgerIconPath");
        Assert.DoesNotContain("button: Team sign-in", Screen);
    }

    /// <summary>
    /// Opens the Team sign-in card from the map's menu and signs in with the account that the
    /// Google sign-in stand-in is given.
    /// </summary>
    private void SignInFromTheMap(string? account)
    {
        Environment.SetEnvironmentVariable("LANVAVIA_GOOGLE_ACCOUNT", account);
        _phone!.Run("tap BurgerIconPath");
        _phone.Run("tap Team sign-in");
        Eventually(() => Assert.StartsWith("[TeamSigninPage]", Screen));
        _phone.Run("tap Sign in with Google");
    }

    [Fact]
    public async Task TeamSignInTellsOfAFailureClosesOnSuccessAndLogoutDeselectsTheTeam()
    {
        await BringStarsOnlineAsync();
        var phone = Start();
        PickStars();

        SignInFromTheMap("nobody@example.org");
        // An address that is no member gets this message on the card; ✕ closes the card.
        Eventually(() => Assert.Contains("label: Sign-in failed. Only registered team members can sign in.", Screen));
        phone.Run("tap ✕");

        SignInFromTheMap("captain@stars.example");
        // A successful sign-in closes the card and returns to HomePage, and the menu then offers
        // My Team instead of sign-in.
        Eventually(() => Assert.StartsWith("[HomePage]", Screen));
        phone.Run("tap BurgerIconPath");
        Assert.Contains("button: My Team", Screen);
        Assert.DoesNotContain("button: Team sign-in", Screen);

        phone.Run("tap Logout");
        // Logout deselects the team straight away, so its label is gone without waiting.
        Assert.DoesNotContain($"label: {Stars}", Screen);
        phone.Run("tap BurgerIconPath");
        Assert.Contains("button: Team sign-in", Screen);
    }

    [Fact]
    public async Task MyTeamShowsTheServersStatusAndTheSwitchTakesTheMemberOffline()
    {
        var members = await BringStarsOnlineAsync();
        var phone = Start();
        phone.Run("tap Track Teams");
        SignInFromTheMap("captain@stars.example");
        phone.Run("tap BurgerIconPath");
        phone.Run("tap My Team");

        Eventually(() =>
        {
            Assert.StartsWith("[MyTeamPage]", Screen);
            Assert.Contains($"label: {Stars}", Screen);
            // The server's status for the captain, who is already online, shows as the switch
            // followed by its label.
            Assert.Contains("switch: True\n  label: Online", Screen);
        });

        phone.Run("tap OnlineToggle");
        Eventually(() =>
        {
            Assert.Contains("switch: False\n  label: Offline", Screen);
            Assert.Contains("location: tracking stopped", _output.ToString());
        });
        // members[0] is the captain's own earlier session; asking through it checks that the
        // server now holds the captain offline.
        Assert.False(await members[0].GetRequiredService<ITeamService>().GetMyStatusAsync());

        phone.Run("tap BurgerIconPath");
        phone.Run("tap Logout");
        Eventually(() => Assert.StartsWith("[HomePage]", Screen));
        phone.Run("tap BurgerIconPath");
        Assert.Contains("button: Team sign-in", Screen);
    }

    [Theory]
    [InlineData(TrackerServerFixture.StarsId)]
    [InlineData("a-team-that-is-not-online")]
    public async Task SignInRestoresTheSavedTeamOnlyWhileItIsOnline(string savedId)
    {
        await BringStarsOnlineAsync();
        var phone = Start();
        // The saved team is written before the app reaches HomePage, as if it had been kept from
        // an earlier run.
        Preferences.Default.Set("SelectedTeamId", savedId);
        Preferences.Default.Set("SelectedTeamName", Stars);
        phone.Run("tap Track Teams");

        SignInFromTheMap("captain@stars.example");

        // Only the Stars id belongs to an online team. It should be restored and drawn; any other
        // id is dropped, and both preference keys are removed.
        var online = savedId == TrackerServerFixture.StarsId;
        Eventually(() =>
        {
            Assert.Equal(online, Screen.Contains($"label: {Stars}"));
            Assert.Equal(online, _output.ToString().Contains("map: 2 marker(s)"));
            Assert.Equal(online, Preferences.Default.ContainsKey("SelectedTeamId"));
            Assert.Equal(online, Preferences.Default.ContainsKey("SelectedTeamName"));
        });
    }

    [Fact]
    public async Task SignedOutViewersTeamIsStillPolledAfterACardIsClosed()
    {
        await BringStarsOnlineAsync();
        var phone = Start();
        PickStars();
        phone.Run("tap BurgerIconPath");
        phone.Run("tap Team sign-in");
        // Remembers how much output exists now, so that the check below sees only map output that
        // comes after the card is closed.
        var before = _output.ToString().Length;

        phone.Run("tap ✕");

        Eventually(() => Assert.Contains("map: 2 marker(s)", _output.ToString()[before..]));
    }

    /// <summary>
    /// The mock's teams, with a live view that the test decides.
    /// </summary>
    private sealed class LiveTeams : ITeamService
    {
        private readonly MockTeamService _mock = new();
        private readonly Func<TeamLiveResponse> _live;

        public LiveTeams(Func<TeamLiveResponse> live) => _live = live;

        public Task<List<TeamSummary>> GetOnlineTeamsAsync() => _mock.GetOnlineTeamsAsync();
        public Task<TeamOnlineResponse> SetOnlineStatusAsync(bool isOnline) => _mock.SetOnlineStatusAsync(isOnline);
        /// <summary>
        /// Task.Run turns an exception thrown by the function into a faulted task, just as a failed
        /// request would give.
        /// </summary>
        public Task<TeamLiveResponse> GetTeamLiveAsync(string teamId) => Task.Run(_live);
        public Task UpdateGpsAsync(double latitude, double longitude) => _mock.UpdateGpsAsync(latitude, longitude);
        public Task<bool> GetMyStatusAsync() => _mock.GetMyStatusAsync();
        public Task<TeamShareResponse> GenerateShareLinkAsync(string teamId) => _mock.GenerateShareLinkAsync(teamId);
        public Task<TeamSummary> ResolveShareTokenAsync(string token) => _mock.ResolveShareTokenAsync(token);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TeamWithNoOnlineMemberOrNotFoundIsDeselected(bool notFound)
    {
        // When notFound is true, the live view fails with HTTP 404; otherwise it returns the team
        // with a single member who is offline. Both cases must deselect the team.
        var phone = Start(services => services.AddSingleton<ITeamService>(new LiveTeams(() => notFound
            ? throw new HttpRequestException("Not Found", null, HttpStatusCode.NotFound)
            : new TeamLiveResponse { TeamName = "Mock Team A", Users = { new TeamLiveUser { UserId = "u1", IsOnline = false } } })));

        phone.Run("tap Track Teams");
        phone.Run("tap Teams");
        phone.Run("pick Mock Team A");

        Eventually(() =>
        {
            // Deselection clears both saved preferences and removes the team's label and its Share
            // button.
            Assert.Null(Preferences.Default.Get<string?>("SelectedTeamId", null));
            Assert.Null(Preferences.Default.Get<string?>("SelectedTeamName", null));
            Assert.DoesNotContain("label: Mock Team A", Screen);
            Assert.DoesNotContain("button: Share", Screen);
        });
    }

    /// <summary>
    /// Runs after each test, because xUnit makes a new instance of the class for every test.
    /// </summary>
    public void Dispose()
    {
        _phone?.Dispose();
        Environment.SetEnvironmentVariable("LANVAVIA_GOOGLE_ACCOUNT", null);
        Console.SetOut(_console);
    }
}
