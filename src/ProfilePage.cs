/*
 * Shows and edits the signed-in user's profile: a header with name, phone and avatar, a location
 * card that opens a picker, a contact form saved through the API, an update card and a logout
 * button. Every profile value shown comes from session.Profile via Render, which runs at
 * construction, on each appearance and after a successful save. The update card mirrors updater
 * state: its button calls into the updater, and the StateChanged event, subscribed only while the
 * page is visible, drives RenderUpdateCard on the main thread.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Mobi.Android;

/// <summary>Профиль и контактные данные.</summary>
public sealed class ProfilePage : ContentPage
{
    private readonly MobiApi api;
    private readonly MobiSession session;
    private readonly MobiUpdater updater;
    private readonly Label updateStatus;
    private readonly Button updateButton;
    private readonly ProgressBar updateProgress;
    private readonly Entry name;
    private readonly Entry address;
    private readonly Entry comment;
    private readonly Button save;
    private readonly Label status;
    private readonly Label locLabel;
    private readonly Label heroName;
    private readonly Label heroPhone;
    private readonly Border avatarHost;
    /// <summary>
    /// Re-entry guard for SaveAsync while a request is in flight; set and cleared only there.
    /// </summary>
    private bool busy;

    public ProfilePage()
    {
        api = Svc.Get<MobiApi>();
        session = Svc.Get<MobiSession>();
        updater = Svc.Get<MobiUpdater>();

        updateStatus = new Label { FontSize = MobiBrand.Caption, TextColor = MobiBrand.Muted, LineBreakMode = LineBreakMode.WordWrap };
        updateButton = MobiUi.TealCta("Проверить обновления");
        updateProgress = new ProgressBar { ProgressColor = MobiBrand.Teal, IsVisible = false };

        name = MobiUi.Entry("Контактное имя");
        address = MobiUi.Entry("Адрес (куда доставить / где вы находитесь)");
        comment = MobiUi.Entry("Комментарий (необязательно)");
        save = MobiUi.Cta("Сохранить");
        // Hidden until the first ShowStatus call, after which it stays visible with the latest
        // message.
        status = new Label { FontSize = MobiBrand.Caption, IsVisible = false };

        locLabel = new Label { FontSize = MobiBrand.Body, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.Ink };
        heroName = new Label { FontSize = MobiBrand.H2, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.OnDark };
        heroPhone = new Label { FontSize = MobiBrand.Caption, TextColor = MobiBrand.OnDark.WithAlpha(0.85f) };
        avatarHost = new Border { StrokeThickness = 0 };

        Shell.SetNavBarIsVisible(this, false);
        BackgroundColor = MobiBrand.Bg;
        save.Clicked += async (_, _) => await SaveAsync();
        var logout = MobiUi.Soft("Выйти из аккаунта", MobiBrand.Danger, MobiBrand.DangerSoft);
        // Asks for confirmation first, and cancelling changes nothing. After sign-out the app root
        // is replaced with a new navigation stack starting at AuthPage.
        logout.Clicked += async (_, _) =>
        {
            if (!await DisplayAlert("Выход", "Выйти из аккаунта?", "Выйти", "Отмена")) return;
            session.SignOut();
            App.SetRoot(new NavigationPage(new AuthPage()));
        };

        var form = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = new Thickness(16, 16, 16, 28),
            Children =
            {
                LocationCard(),
                MobiUi.SectionHeader("Контактные данные"),
                MobiUi.Card(new VerticalStackLayout
                {
                    Spacing = 12,
                    Children = { FieldGroup("Контактное имя", MobiUi.Field(name, Icons.Person)),
                                 FieldGroup("Адрес", MobiUi.Field(address, Icons.Place)),
                                 FieldGroup("Комментарий", MobiUi.Field(comment, Icons.Description)),
                                 status, save }
                }),
                MobiUi.SectionHeader("Приложение"),
                UpdateCard(),
                logout,
                new Label { Text = "IXROTO MOBI · часть экосистемы IXROTO", FontSize = MobiBrand.Micro, TextColor = MobiBrand.Faint, HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) },
            },
        };

        // The header row sizes to its content and the scroll view takes the remaining height, so
        // the header stays fixed while the form scrolls.
        var root = new Grid { RowDefinitions = new RowDefinitionCollection { new() { Height = GridLength.Auto }, new() { Height = GridLength.Star } } };
        root.Children.Add(HeroHeader());
        root.Children.Add(new ScrollView { Content = form });
        Content = root;
        // Grid children default to row 0; this moves the scroll view, the second child, into row 1
        // so it does not overlap the header.
        Grid.SetRow((View)root.Children[1], 1);

        Render();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Re-reads the session on every appearance, so the page shows the profile as it is now
        // rather than as it was at construction.
        Render();
        // Paired with the removal in OnDisappearing, so the handler is attached once per visible
        // period and dropped while hidden; the following render catches up on any state change
        // missed meanwhile.
        updater.StateChanged += OnUpdaterStateChanged;
        RenderUpdateCard();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        updater.StateChanged -= OnUpdaterStateChanged;
    }

    private View UpdateCard()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new() { Width = GridLength.Auto }, new() { Width = GridLength.Star } },
            ColumnSpacing = 12,
        };
        header.Add(MobiUi.IconBadge(Icons.Refresh, (MobiBrand.Teal, MobiBrand.TealSoft), 48), 0, 0);
        header.Add(
            new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 2,
                Children = { new Label { Text = "Обновление приложения", FontSize = MobiBrand.Title, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.Ink },
                             MobiUi.Muted($"Версия {AppInfo.Current.VersionString}") },
            }, 1, 0);

        // Attached once because UpdateCard runs only from the constructor; calling it again would
        // stack another handler on the same button field.
        updateButton.Clicked += async (_, _) => await OnUpdateButtonAsync();

        var inner = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { header, updateStatus, updateProgress, updateButton },
        };
        return MobiUi.Card(inner);
    }

    private async Task OnUpdateButtonAsync()
    {
        // The button's action follows updater state: Available downloads, ReadyToInstall installs,
        // and any other state starts a check. Checking and Downloading are normally blocked
        // because RenderUpdateCard disables the button in those states.
        switch (updater.CurrentState)
        {
            case MobiUpdateState.Available:
                await updater.DownloadAsync();
                break;
            case MobiUpdateState.ReadyToInstall:
                updater.Install();
                break;
            default:
                await updater.CheckAsync();
                break;
        }
    }

    /// <summary>
    /// The event may be raised on whatever thread the updater uses; the render is queued onto the
    /// main thread because it touches controls.
    /// </summary>
    private void OnUpdaterStateChanged() => MainThread.BeginInvokeOnMainThread(RenderUpdateCard);

    private void RenderUpdateCard()
    {
        updateStatus.Text = updater.StatusMessage ?? "Нажмите, чтобы проверить наличие новой версии.";
        updateStatus.IsVisible = true;

        // The bar is shown only while downloading; ProgressBar expects Progress as a 0–1 fraction.
        updateProgress.IsVisible = updater.CurrentState == MobiUpdateState.Downloading;
        updateProgress.Progress = updater.Progress;

        switch (updater.CurrentState)
        {
            case MobiUpdateState.Checking:
                updateButton.Text = "Проверяем…";
                updateButton.IsEnabled = false;
                break;
            case MobiUpdateState.Downloading:
                // P0 turns the fraction into a whole percentage, e.g. 0.427 shows as about 43 %,
                // with the exact form set by the current culture.
                updateButton.Text = $"Скачиваем… {updater.Progress:P0}";
                updateButton.IsEnabled = false;
                break;
            case MobiUpdateState.Available:
                updateButton.Text = $"Скачать версию {updater.Available?.Version}";
                updateButton.IsEnabled = true;
                break;
            case MobiUpdateState.ReadyToInstall:
                updateButton.Text = $"Установить версию {updater.Available?.Version}";
                updateButton.IsEnabled = true;
                break;
            default:
                updateButton.Text = "Проверить обновления";
                updateButton.IsEnabled = true;
                break;
        }
    }

    private View HeroHeader()
    {
        // avatarHost is a field so Render can swap the avatar inside it without rebuilding the
        // header.
        var row = new HorizontalStackLayout
        {
            Spacing = 14,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                avatarHost,
                new VerticalStackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = { heroName, heroPhone },
                },
            },
        };
        return MobiUi.Hero(row, new Thickness(20, 22, 20, 24));
    }

    /// <summary>Где искать / куда доставлять — основная настройка клиента.</summary>
    private View LocationCard()
    {
        var change = MobiUi.Soft("Изменить", MobiBrand.Teal, MobiBrand.TealSoft);
        change.HeightRequest = 40;
        // Opens the picker as a modal, seeded with the saved coordinates; both are passed as null
        // when there is no profile.
        change.Clicked += async (_, _) =>
        {
            var p = session.Profile;
            await Navigation.PushModalAsync(new NavigationPage(new LocationPickerPage(p?.Latitude, p?.Longitude)));
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new() { Width = GridLength.Auto }, new() { Width = GridLength.Star }, new() { Width = GridLength.Auto } },
            ColumnSpacing = 12,
        };
        grid.Add(MobiUi.IconBadge(Icons.LocationOn, (MobiBrand.Teal, MobiBrand.TealSoft), 48), 0, 0);
        grid.Add(
            new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 2,
                Children = { MobiUi.Muted("Место поиска"), locLabel },
            }, 1, 0);
        grid.Add(change, 2, 0);
        change.VerticalOptions = LayoutOptions.Center;
        return MobiUi.Card(grid);
    }

    private static View FieldGroup(string label, View field) =>
        new VerticalStackLayout { Spacing = 6, Children = { MobiUi.Muted(label), field } };

    private void Render()
    {
        // With no profile every entry is cleared, the header shows a generic title, the phone
        // shows a dash and the avatar is built from "?".
        var p = session.Profile;
        name.Text = p?.ContactName;
        address.Text = p?.Address;
        comment.Text = p?.Comment;
        // A whitespace-only name counts as missing for the title, but the avatar below falls back
        // only on null, so a blank name reaches Avatar unchanged.
        heroName.Text = string.IsNullOrWhiteSpace(p?.ContactName) ? "Профиль" : p!.ContactName;
        heroPhone.Text = p?.Phone ?? "—";
        avatarHost.Content = MobiUi.Avatar(p?.ContactName ?? "?", 56);
        // Whether a location exists is taken from session.HasLocation, not from the label. With a
        // location but no label a generic caption appears, and the missing case is shown in coral.
        locLabel.Text = session.HasLocation
            ? (string.IsNullOrWhiteSpace(p?.LocationLabel) ? "Сохранённое местоположение" : p!.LocationLabel!)
            : "Не задано — нажмите «Изменить»";
        locLabel.TextColor = session.HasLocation ? MobiBrand.Ink : MobiBrand.Coral;
    }

    /// <summary>Сохраняет только контактные данные; местоположение идёт от пикера.</summary>
    private async Task SaveAsync()
    {
        if (busy) return;
        // Validation runs before busy is set, so a failed check only shows the message and leaves
        // Save enabled.
        if (string.IsNullOrWhiteSpace(name.Text)) { ShowStatus("Укажите контактное имя.", MobiBrand.Danger); return; }
        busy = true;
        save.IsEnabled = false;
        try
        {
            // Each field is trimmed, and a null Text stays null rather than becoming empty.
            var body = new MobiProfileUpdateBody(name.Text?.Trim(), address.Text?.Trim(), comment.Text?.Trim());
            // No cancellation is passed, so the request runs to completion even if the user leaves
            // the page.
            var (profile, error) = await api.UpdateProfileAsync(body, CancellationToken.None);
            // A null profile means the update was refused or failed; the returned error is shown,
            // or a generic one. Returning here still runs the finally block.
            if (profile is null) { ShowStatus(error ?? "Не удалось сохранить.", MobiBrand.Danger); return; }
            // The profile returned by the server replaces the session copy before Render, so the
            // form shows what was actually stored.
            session.SaveProfile(profile);
            Render();
            ShowStatus("Сохранено.", MobiBrand.Success);
        }
        catch { ShowStatus("Нет связи с сервером.", MobiBrand.Danger); }
        finally { busy = false; save.IsEnabled = true; }
    }

    /// <summary>
    /// Used for both validation and save results; the label stays visible, so the last message
    /// remains until the next one replaces it.
    /// </summary>
    private void ShowStatus(string message, Color color)
    {
        status.Text = message;
        status.TextColor = color;
        status.IsVisible = true;
    }
}
