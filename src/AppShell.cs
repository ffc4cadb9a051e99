/*
 * Builds the signed-in root page: a shell with its flyout turned off and a bottom bar of three
 * tabs, styled with brand colors. Each tab's page is created once, when the shell is constructed.
 */
namespace Ixroto.Mobi.Android;

/// <summary>Shell with a bottom tab bar: Home / Orders / Profile.</summary>
public sealed class AppShell : Shell
{
    public AppShell()
    {
        FlyoutBehavior = FlyoutBehavior.Disabled;
        Shell.SetTabBarBackgroundColor(this, MobiBrand.Surface);
        Shell.SetTabBarForegroundColor(this, MobiBrand.Teal);
        Shell.SetTabBarUnselectedColor(this, MobiBrand.Faint);
        Shell.SetTabBarTitleColor(this, MobiBrand.Teal);

        Items.Add(new TabBar
        {
            Items =
            {
                Tab("Главная", "home", Icons.Home, new HomePage()),
                Tab("Заказы", "orders", Icons.ReceiptLong, new OrdersPage()),
                Tab("Профиль", "profile", Icons.Person, new ProfilePage()),
            }
        });
    }

    /// <summary>
    /// Each icon is a glyph from the font alias "MaterialIcons", which must match the alias
    /// registered at startup, drawn in teal at size 22. The route names the tab for shell
    /// navigation.
    /// </summary>
    private static ShellContent Tab(string title, string route, string glyph, Page page) => new()
    {
        Title = title,
        Route = route,
        Icon = new FontImageSource { Glyph = glyph, FontFamily = "MaterialIcons", Color = MobiBrand.Teal, Size = 22 },
        Content = page,
    };
}
