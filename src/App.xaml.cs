/*
 * Opens the first window on a blank brand-colored page. On start, it loads the stored session and
 * replaces that page with the tabbed shell if the user is signed in, or with a sign-in page inside
 * navigation if not. Finally, it starts an update check.
 */
using Microsoft.Maui.Hosting;

namespace Ixroto.Mobi.Android;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App()
    {
        InitializeComponent();
    }

    public static void SetRoot(Page page)
    {
        // Does nothing when there is no current application or no window yet, so a call made too
        // early is silently dropped.
        if (Application.Current?.Windows.Count > 0)
            Application.Current.Windows[0].Page = page;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // Start with a neutral shell; OnStart decides sign-in vs home.
        return new Window(new ContentPage { BackgroundColor = MobiBrand.Bg });
    }

    protected override void OnStart()
    {
        base.OnStart();
        var session = Svc.Get<MobiSession>();
        session.Load();

        Page root = session.IsSignedIn
            ? new AppShell()
            : new NavigationPage(new AuthPage());

        SetRoot(root);

        Svc.Get<MobiUpdater>().CheckAsync(true);
    }
}
