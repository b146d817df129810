using Lanvavia.App.Services;

namespace Lanvavia.App.Pages;

public partial class TeamSigninPage : ContentPage
{
    private readonly IAuthService _authService;

    public TeamSigninPage(IAuthService authService)
    {
        InitializeComponent();
        _authService = authService;
    }

    /// <summary>
    /// The backdrop tap and the ✕ label also call this handler.
    /// </summary>
    private async void CloseButton_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// SignInAsync gives false both when the user cancels and when the account is no team member,
    /// so the message covers both.
    /// </summary>
    private async void SignIn_Clicked(object? sender, EventArgs e)
    {
        // Disabled while Google's sign-in is pending, so a second tap cannot start another one.
        SignInButton.IsEnabled = false;
        ErrorLabel.IsVisible = false;

        var signedIn = await _authService.SignInAsync();

        SignInButton.IsEnabled = true;
        if (signedIn)
        {
            await Navigation.PopModalAsync();
        }
        else
        {
            ErrorLabel.Text = "Sign-in failed. Only registered team members can sign in.";
            ErrorLabel.IsVisible = true;
        }
    }
}
