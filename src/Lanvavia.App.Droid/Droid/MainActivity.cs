using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Lanvavia.App.Droid;

using Android.Content;
using Lanvavia.App.Droid.Services;

[Activity(
    Name = "co.za.lanvavia.app.MainActivity",
    Exported = true,
    Theme = "@style/Maui.SplashTheme",
    MainLauncher = true,
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme = "lanvavia", DataHost = "track")]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // A link that launched the app arrives in the starting intent.
        SendAppLink(Intent);
    }

    // The activity is SingleTop, so a link opened while it runs arrives here instead of OnCreate.
    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        SendAppLink(intent);
    }

    /// <summary>
    /// A shared link (lanvavia://track?token=...) goes to the App, which opens the map with it.
    /// </summary>
    private static void SendAppLink(Intent? intent)
    {
        if (intent?.Action == Intent.ActionView && intent.Data?.ToString() is { } link)
        {
            // Without a current Application the link is dropped. new Uri throws if the text is not
            // an absolute URI.
            Microsoft.Maui.Controls.Application.Current?.SendOnAppLinkRequestReceived(new Uri(link));
        }
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // The result code is not checked, so the outcome is read from the data alone.
        if (requestCode == AndroidAuthService.RC_SIGN_IN)
        {
            AndroidAuthService.OnGoogleSignInResult(data);
        }
    }
}
