/*
 * Builds the MAUI app. It registers App and three fonts under aliases that other code refers to by
 * name, and registers the session, API and updater services as singletons. Svc pulls these from
 * the running app's container.
 */
namespace Ixroto.Mobi.Android;

/// <summary>Bootstrap + DI.</summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIcons");
            });

        builder.Services.AddSingleton<MobiSession>();
        builder.Services.AddSingleton<MobiApi>();
        builder.Services.AddSingleton<MobiUpdater>();

        return builder.Build();
    }
}

/// <summary>Tiny service locator for page-level resolution.</summary>
public static class Svc
{
    /// <summary>
    /// Throws if T was never registered, because GetRequiredService is used. It also fails if
    /// called before the platform application exists, since Current is dereferenced without a
    /// check.
    /// </summary>
    public static T Get<T>() where T : class =>
        IPlatformApplication.Current!.Services.GetRequiredService<T>();
}
