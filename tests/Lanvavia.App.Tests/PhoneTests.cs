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
    private const string Stars = "Kaapse Klopse Stars";

    private readonly TrackerServerFixture _server;
    private readonly StringWriter _output = new();
    private readonly TextWriter _console = Console.Out;
    private Phone? _phone;

    public PhoneTests(TrackerServerFixture server)
    {
        _server = server;
        Console.SetOut(TextWriter.Synchronized(_output));
    }

    private Phone Start(Action<IServiceCollection>? services = null) => _phone = Phone.Start(services);

    private string Screen => string.Join("\n", _phone!.Screen());

    /// <summary>
    /// Signs the members in through the server, sets them online and posts their points.
    /// </summary>
    private static async Task<List<IServiceProvider>> BringOnlineAsync(params (string Email, double Latitude, double Longitude)[] members)
    {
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

    private Task<List<IServiceProvider>> BringStarsOnlineAsync()
        => BringOnlineAsync(("captain@stars.example", -33.9249, 18.4241), ("drummer@stars.example", -33.921, 18.419));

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
        Assert.StartsWith("[LandingPage]", Screen);

        phone.Run("tap Enquire");
        Assert.StartsWith("[ContactModalPage]", Screen);
        phone.Run("tap Open WhatsApp");
        Assert.Contains("browser: https://wa.me/27000000000", _output.ToString());
        phone.Run("tap ✕");
        Assert.StartsWith("[LandingPage]", Screen);

        phone.Run("tap Track Teams");
        Assert.StartsWith("[HomePage]", Screen);
    }

    [Fact]
    public async Task PickedTeamIsDrawnAndLeavesTheMapWhenItGoesOffline()
    {
        var members = await BringStarsOnlineAsync();
        var phone = Start();

        phone.Run("tap Track Teams");
        phone.Run("tap Teams");
        Assert.Contains($"row: {Stars}", Screen);
        phone.Run($"pick {Stars}");

        Assert.Contains($"label: {Stars}", Screen);
        var map = _output.ToString();
        Assert.Contains("map: 2 marker(s)", map);
        Assert.Matches($"marker \\S+ \"{Stars}\" at -33.9249,18.4241 colour #FF2DB2 first\n", map);
        Assert.Matches($"marker \\S+ \"{Stars}\" at -33.921,18.419 colour #FF2DB2\n", map);
        Assert.Contains("map: camera moves to -33.9249,18.4241 zoom 17", map);

        foreach (var member in members)
        {
            await member.GetRequiredService<ITeamService>().SetOnlineStatusAsync(false);
        }
        phone.Run("wait 10.5");

        Assert.DoesNotContain($"label: {Stars}", Screen);
        Assert.EndsWith("map: 0 marker(s)", _output.ToString().TrimEnd());
    }

    [Fact]
    public async Task ShareShowsTheServersLinkAndHandsItOn()
    {
        await BringStarsOnlineAsync();
        var phone = Start();
        PickStars();

        phone.Run("tap Share");
        var link = Assert.Single(_phone!.Screen(), l => l.StartsWith("  entry: "))["  entry: ".Length..];
        Assert.StartsWith($"{_server.Url}/home/track?token=", link);
        var escaped = Uri.EscapeDataString(link);

        phone.Run("tap Copy");
        phone.Run("tap W");
        phone.Run("tap f");
        phone.Run("tap X");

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
        var share = await members[0].GetRequiredService<ITeamService>().GenerateShareLinkAsync(TrackerServerFixture.StarsId);
        var phone = Start();

        phone.Run($"open lanvavia://track?token={share.Url.Split("token=")[1]}");
        Assert.StartsWith("[HomePage]", Screen);
        Assert.Contains($"label: {Stars}", Screen);

        phone.Run("open lanvavia://track?token=unknown");
        Assert.Contains($"label: {Stars}", Screen);
    }

    [Fact]
    public void BurgerTogglesTheMenuThatOffersSignInWhenSignedOut()
    {
        var phone = Start();
        phone.Run("tap Track Teams");

        phone.Run("tap BurgerIconPath");
        Assert.Contains("button: Team sign-in", Screen);
        Assert.DoesNotContain("button: My Team", Screen);

        phone.Run("tap BurgerIconPath");
        Assert.DoesNotContain("button: Team sign-in", Screen);
    }

    /// <summary>
    /// Google's sign-in as the test decides it, keeping the user in AuthState as
    /// AndroidAuthService does.
    /// </summary>
    private sealed class GoogleSignIn : IAuthService
    {
        private readonly AuthState _authState;
        public bool Accepts;

        public GoogleSignIn(AuthState authState) => _authState = authState;

        public bool IsSignedIn => _authState.IsSignedIn;
        public AuthUser? CurrentUser => _authState.CurrentUser;

        public Task<bool> SignInAsync()
        {
            if (Accepts) _authState.CurrentUser = new AuthUser { JwtToken = "t", TeamName = Stars };
            return Task.FromResult(Accepts);
        }

        public Task SignOutAsync()
        {
            _authState.CurrentUser = null;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task TeamSignInTellsOfAFailureClosesOnSuccessAndLogoutDeselectsTheTeam()
    {
        await BringStarsOnlineAsync();
        GoogleSignIn? google = null;
        var phone = Start(services => services.AddSingleton<IAuthService>(sp => google = new GoogleSignIn(sp.GetRequiredService<AuthState>())));
        PickStars();

        phone.Run("tap BurgerIconPath");
        phone.Run("tap Team sign-in");
        Assert.StartsWith("[TeamSigninPage]", Screen);
        phone.Run("tap Sign in with Google");
        Assert.Contains("label: Sign-in failed. Only registered team members can sign in.", Screen);

        google!.Accepts = true;
        phone.Run("tap Sign in with Google");
        Assert.StartsWith("[HomePage]", Screen);
        phone.Run("tap BurgerIconPath");
        Assert.Contains("button: My Team", Screen);
        Assert.DoesNotContain("button: Team sign-in", Screen);

        phone.Run("tap Logout");
        Assert.DoesNotContain($"label: {Stars}", Screen);
        phone.Run("tap BurgerIconPath");
        Assert.Contains("button: Team sign-in", Screen);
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
        var phone = Start(services => services.AddSingleton<ITeamService>(new LiveTeams(() => notFound
            ? throw new HttpRequestException("Not Found", null, HttpStatusCode.NotFound)
            : new TeamLiveResponse { TeamName = "Mock Team A", Users = { new TeamLiveUser { UserId = "u1", IsOnline = false } } })));

        phone.Run("tap Track Teams");
        phone.Run("tap Teams");
        phone.Run("pick Mock Team A");

        Assert.DoesNotContain("label: Mock Team A", Screen);
        Assert.DoesNotContain("button: Share", Screen);
        Assert.Null(Preferences.Default.Get<string?>("SelectedTeamId", null));
        Assert.Null(Preferences.Default.Get<string?>("SelectedTeamName", null));
    }

    public void Dispose()
    {
        _phone?.Dispose();
        Console.SetOut(_console);
    }
}
