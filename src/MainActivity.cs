/*
 * Connects the app to Android. MainActivity is the single-top launcher entry and handles rotation,
 * size, density and UI-mode changes itself rather than being recreated. MainApplication builds the
 * app through MauiProgram.CreateMauiApp.
 */
using Android.App;
using Android.Content.PM;

namespace Ixroto.Mobi.Android;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : Microsoft.Maui.MauiAppCompatActivity
{
}

[Application]
public class MainApplication : Microsoft.Maui.MauiApplication
{
    public MainApplication(IntPtr handle, global::Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
