using Lanvavia.App.Models;

namespace Lanvavia.App.Services;

public interface IAuthService
{
    bool IsSignedIn { get; }
    AuthUser? CurrentUser { get; }
    /// <summary>
    /// Returns false when the user cancels and when the account is no team member.
    /// </summary>
    Task<bool> SignInAsync();
    Task SignOutAsync();
}
