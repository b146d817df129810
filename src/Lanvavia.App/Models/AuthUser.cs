namespace Lanvavia.App.Models;

public class AuthUser
{
    /// <summary>
    /// The bearer token that ApiClient sends with every request while the user is signed in.
    /// </summary>
    public string JwtToken { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
}
