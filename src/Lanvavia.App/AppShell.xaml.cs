using Lanvavia.App.Pages;

namespace Lanvavia.App;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        // Pushed from the menu with GoToAsync("MyTeamPage"); Shell makes it through DI.
        Routing.RegisterRoute("MyTeamPage", typeof(MyTeamPage));
    }
}
