namespace Lanvavia.App;

public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }

    /// <summary>
    /// A shared link (lanvavia://track?token=...) opens the map with the link's query, so that
    /// HomePage.ApplyQueryAttributes gets the token and selects its team.
    /// </summary>
    protected override async void OnAppLinkRequestReceived(Uri uri)
    {
        base.OnAppLinkRequestReceived(uri);
        await Shell.Current.GoToAsync($"//Home{uri.Query}");
    }
}
