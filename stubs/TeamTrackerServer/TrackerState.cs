// Stand-in for the team-tracker server's store: teams, members, sign-in tokens and share links,
// kept in memory and started from the seed file with every member offline.
using System.Security.Cryptography;
using System.Text.Json;

namespace TeamTrackerServer;

/// <summary>
/// Holds the seeded teams and members in memory and guards every read and write with one lock.
/// Sign-in tokens map straight to a member and never expire. Each member gets a new user ID on
/// every start. An expired share link stays stored but no longer resolves.
/// </summary>
public class TrackerState
{
    public record SeedTeam(string Id, string Name, List<string> Members);
    public record Gps(double Latitude, double Longitude, DateTime CreatedDateUtc);

    public class Member
    {
        public string UserId { get; } = Guid.NewGuid().ToString();
        public required string EmailAddress { get; init; }
        public required SeedTeam Team { get; init; }
        public bool IsOnline { get; set; }
        public Gps? LastGps { get; set; }
    }

    private static readonly TimeSpan ShareLifetime = TimeSpan.FromHours(24);

    private readonly object _lock = new();
    private readonly List<SeedTeam> _teams;
    private readonly List<Member> _members;
    private readonly Dictionary<string, Member> _tokens = new();
    private readonly Dictionary<string, (SeedTeam Team, DateTime ExpiresAtUtc)> _shares = new();

    private TrackerState(List<SeedTeam> teams)
    {
        _teams = teams;
        _members = teams.SelectMany(t => t.Members.Select(e => new Member { EmailAddress = e, Team = t })).ToList();
    }

    public static TrackerState Load(string seedPath)
    {
        var teams = JsonSerializer.Deserialize<List<SeedTeam>>(File.ReadAllText(seedPath), JsonSerializerOptions.Web);
        return new TrackerState(teams ?? new());
    }

    /// <summary>
    /// A new bearer token for the member with this address, or null when the address is no member.
    /// </summary>
    public object? SignIn(string email)
    {
        lock (_lock)
        {
            var member = _members.FirstOrDefault(m => string.Equals(m.EmailAddress, email, StringComparison.OrdinalIgnoreCase));
            if (member == null) return null;
            var token = NewToken();
            _tokens[token] = member;
            return new { jwtToken = token, teamName = member.Team.Name };
        }
    }

    public Member? MemberByToken(string token)
    {
        lock (_lock) return _tokens.GetValueOrDefault(token);
    }

    public object SetOnline(Member member, bool isOnline)
    {
        lock (_lock)
        {
            member.IsOnline = isOnline;
            return new
            {
                teamId = member.Team.Id,
                teamName = member.Team.Name,
                userIsOnline = member.IsOnline,
                teamIsOnline = IsOnline(member.Team)
            };
        }
    }

    public object SetGps(Member member, double latitude, double longitude)
    {
        lock (_lock) return member.LastGps = new Gps(latitude, longitude, DateTime.UtcNow);
    }

    public List<object> OnlineTeams()
    {
        lock (_lock) return _teams.Where(IsOnline).Select(Summary).ToList();
    }

    public object? Live(string teamId)
    {
        lock (_lock)
        {
            var team = _teams.FirstOrDefault(t => t.Id == teamId);
            if (team == null) return null;
            var users = _members.Where(m => m.Team == team)
                .Select(m => new { m.UserId, m.EmailAddress, m.IsOnline, m.LastGps });
            return new { teamId = team.Id, teamName = team.Name, users = users.ToList() };
        }
    }

    /// <summary>
    /// A new link to the team that lasts 24 hours, or null for an unknown team.
    /// </summary>
    public object? Share(string teamId, string ownAddress)
    {
        lock (_lock)
        {
            var team = _teams.FirstOrDefault(t => t.Id == teamId);
            if (team == null) return null;
            var token = NewToken();
            var expiresAtUtc = DateTime.UtcNow + ShareLifetime;
            _shares[token] = (team, expiresAtUtc);
            return new { url = $"{ownAddress}/home/track?token={token}", expiresAtUtc };
        }
    }

    public object? ResolveShare(string token)
    {
        lock (_lock)
        {
            return _shares.TryGetValue(token, out var share) && share.ExpiresAtUtc > DateTime.UtcNow
                ? Summary(share.Team)
                : null;
        }
    }

    private bool IsOnline(SeedTeam team) => _members.Any(m => m.Team == team && m.IsOnline);

    private static object Summary(SeedTeam team) => new { teamId = team.Id, teamName = team.Name };

    /// <summary>
    /// 32 random bytes as base64url, so the token can stand in a URL unescaped.
    /// </summary>
    private static string NewToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
