/*
 * Lets the user set the point around which nearby pharmacies are searched, and sends that point to
 * the server as a profile update. The constructor fills the coordinate entries from the values it
 * is given and the place name from the session's saved profile. The Save button runs SaveAsync,
 * which checks both numbers with TryParse, posts them with the trimmed place name, stores the
 * returned profile in the session and closes the modal page. Bad input, a server error and a lost
 * connection are all reported in the one status label, and the page stays open.
 */
using System.Globalization;

namespace Ixroto.Mobi.Android;

/// <summary>Место поиска: координаты и название точки, по которой ищутся аптеки рядом.</summary>
public sealed class LocationPickerPage : ContentPage
{
    private readonly MobiApi api;
    private readonly MobiSession session;

    private readonly Entry latitude = MobiUi.Entry("Широта, напр. 38.5598", false, Keyboard.Numeric);
    private readonly Entry longitude = MobiUi.Entry("Долгота, напр. 68.7870", false, Keyboard.Numeric);
    private readonly Entry label = MobiUi.Entry("Название места, напр. Дом");
    private readonly Label status = new() { TextColor = MobiBrand.Danger, FontSize = MobiBrand.Caption, IsVisible = false };
    private readonly Button save = MobiUi.Cta("Сохранить");
    /// <summary>
    /// Set for the whole request and cleared in finally, so a second tap while saving does nothing.
    /// </summary>
    private bool busy;

    public LocationPickerPage(double? lat, double? lon)
    {
        api = Svc.Get<MobiApi>();
        session = Svc.Get<MobiSession>();
        Title = "Место поиска";
        BackgroundColor = MobiBrand.Bg;

        // Invariant culture writes a dot, so a value such as 38.5598 reads back through TryParse
        // whatever the phone's language; a null coordinate leaves the entry empty.
        latitude.Text = lat?.ToString(CultureInfo.InvariantCulture);
        longitude.Text = lon?.ToString(CultureInfo.InvariantCulture);
        label.Text = session.Profile?.LocationLabel;

        save.Clicked += async (_, _) => await SaveAsync();
        var cancel = MobiUi.Soft("Отмена");
        cancel.Clicked += async (_, _) => await Navigation.PopModalAsync();

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(16, 20),
                Children =
                {
                    MobiUi.Muted("Аптеки ищутся в радиусе 10 км от этой точки."),
                    MobiUi.Field(latitude, Icons.Place),
                    MobiUi.Field(longitude, Icons.Place),
                    MobiUi.Field(label, Icons.Home),
                    status,
                    save,
                    cancel,
                },
            },
        };
    }

    /// <summary>Сохраняет только место; контактные данные не трогает.</summary>
    private async Task SaveAsync()
    {
        if (busy) return;
        // Checked before busy is set, so bad input never disables the button. Example: "38,5598"
        // becomes 38.5598 and passes; 95 as latitude fails the ±90 limit; an empty entry fails to
        // parse.
        if (!TryParse(latitude.Text, 90, out var lat) || !TryParse(longitude.Text, 180, out var lon))
        {
            ShowStatus("Укажите широту от −90 до 90 и долготу от −180 до 180.");
            return;
        }
        busy = true;
        save.IsEnabled = false;
        try
        {
            var body = new MobiProfileUpdateBody(null, null, null, lat, lon, label.Text?.Trim());
            var (profile, error) = await api.UpdateProfileAsync(body, CancellationToken.None);
            if (profile is null) { ShowStatus(error ?? "Не удалось сохранить."); return; }
            // The session gets the server's profile before the page closes, so whatever opened it
            // sees the new location.
            session.SaveProfile(profile);
            await Navigation.PopModalAsync();
        }
        catch { ShowStatus("Нет связи с сервером."); }
        finally { busy = false; save.IsEnabled = true; }
    }

    /// <summary>A comma is taken as the decimal separator too; the value must lie within ±limit.</summary>
    private static bool TryParse(string? text, double limit, out double value) =>
        double.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && value >= -limit && value <= limit;

    private void ShowStatus(string message)
    {
        status.Text = message;
        status.IsVisible = true;
    }
}
