// Stand-in for MAUI's Android host types (MauiApplication, MauiAppCompatActivity, Platform), which
// exist only in MAUI's Android build. They start the app as MAUI does on Android; the device
// stand-in (PhoneDevice) plays Android and creates them.

namespace Microsoft.Maui
{
    public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, global::Android.Runtime.JniHandleOwnership ownership)
        {
        }

        public IServiceProvider Services { get; protected set; } = null!;

        public IApplication Application { get; protected set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        /// <summary>Builds the MauiApp and becomes the current platform application.</summary>
        public virtual void OnCreate()
        {
            Context = this;
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            IPlatformApplication.Current = this;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    public class MauiAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>
        /// Becomes the current activity, asks the application for its window on the device's
        /// context, gives the window its handler and reports it created, which starts the app.
        /// </summary>
        public virtual void OnCreate(IMauiContext context)
        {
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = this;
            var window = IPlatformApplication.Current!.Application.CreateWindow(new ActivationState(context));
            ((Element)window).Handler = new Ixroto.Mobi.Device.PhoneDevice.ScreenHandler(context);
            window.Created();
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class Platform
    {
        public static global::Android.App.Activity? CurrentActivity { get; internal set; }
    }
}
