using Android.App;
using Android.Runtime;
using Lanvavia.App.Services;

namespace Lanvavia.App.Droid;

[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    public override void OnCreate()
    {
        base.OnCreate();
        // The auth service reads the saved sign-in when it is made, so it is made at start rather
        // than on the first tap that needs it.
        IPlatformApplication.Current?.Services.GetService<IAuthService>();
    }
}
