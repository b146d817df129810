// Stand-in for Google's sign-in on the phone: the account that the chooser would return comes from
// LANVAVIA_GOOGLE_ACCOUNT (unset or empty: the user cancels). That account is signed in to the
// team-tracker server as AndroidAuthService does it; nothing is kept across starts.
using System.Text;
using System.Text.Json;
using Lanvavia.App.Models;
using Lanvavia.App.Services;

namespace PhoneHost;

public sealed class GoogleSignIn : IAuthService
{
    private readonly AuthState _authState;
    private readonly IApiClient _apiClient;

    public GoogleSignIn(AuthState authState, IApiClient apiClient)
    {
        _authState = authState;
        _apiClient = apiClient;
    }

    public bool IsSignedIn => _authState.IsSignedIn;
    public AuthUser? CurrentUser => _authState.CurrentUser;

    public async Task<bool> SignInAsync()
    {
        var account = Environment.GetEnvironmentVariable("LANVAVIA_GOOGLE_ACCOUNT");
        if (string.IsNullOrEmpty(account)) return false;
        try
        {
            _authState.CurrentUser = await _apiClient.PostAsync<AuthUser>("/api/auth/google", new { idToken = IdToken(account) });
            return true;
        }
        catch (Exception)
        {
            // A 404 means the account is no team member; like AndroidAuthService, every failure
            // leaves the user signed out.
            return false;
        }
    }

    public Task SignOutAsync()
    {
        _authState.CurrentUser = null;
        _authState.IsOnline = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// An unsigned ID token (no signature part) whose payload carries the account's address.
    /// </summary>
    private static string IdToken(string email)
        => $"{Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Base64Url(JsonSerializer.Serialize(new { email }))}.";

    private static string Base64Url(string text)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
