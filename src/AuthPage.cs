/*
 * Builds the phone-and-password screen that both signs in and registers. The constructor takes the
 * API and session services from Svc and builds the layout: a hero banner, a form card that
 * overlaps it, and a footer. It then calls SetMode(false) to start in login mode. The toggle
 * button flips registerMode through SetMode. SubmitAsync reads that same flag to decide whether a
 * name is required and which API call to make. On success it stores the auth in the session and
 * replaces the app root with AppShell; otherwise it shows a message in the status label.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Mobi.Android;

/// <summary>
/// Вход / регистрация с брендированным премиум-экраном (телефон + пароль).
/// </summary>
public sealed class AuthPage : ContentPage
{
    /// <summary>
    /// Used only by SubmitAsync, for the login or register request.
    /// </summary>
    private readonly MobiApi api;
    private readonly MobiSession session;

    private readonly Entry phone = MobiUi.Entry("Телефон, напр. +992 93 123 45 67", false, Keyboard.Telephone);
    private readonly Entry password = MobiUi.Entry("Пароль", true, null);
    private readonly Entry name = MobiUi.Entry("Ваше имя");
    /// <summary>
    /// Wraps the name entry with its icon, and SetMode shows or hides this wrapper rather than the
    /// entry itself.
    /// </summary>
    private readonly Border nameField;
    /// <summary>
    /// Starts hidden. Show reveals it with a message, and SetMode hides it again on every mode
    /// switch.
    /// </summary>
    private readonly Label status = new() { TextColor = MobiBrand.Danger, FontSize = MobiBrand.Caption, IsVisible = false };
    private readonly Button submit = MobiUi.Cta("Войти");
    private readonly Button toggle = MobiUi.Ghost("Нет аккаунта? Зарегистрироваться");
    private readonly Label formTitle = MobiUi.H2("С возвращением");
    private readonly Label formHint = MobiUi.Muted("Войдите, чтобы продолжить покупки");
    private readonly View consent;

    /// <summary>
    /// Decides which API call SubmitAsync makes and whether the name field must be filled.
    /// </summary>
    private bool registerMode;
    /// <summary>
    /// Set only while a request is in flight. Because the Clicked handler is async, a second tap
    /// could otherwise start a second request.
    /// </summary>
    private bool busy;

    public AuthPage()
    {
        this.api = Svc.Get<MobiApi>();
        this.session = Svc.Get<MobiSession>();
        NavigationPage.SetHasNavigationBar(this, false);
        this.BackgroundColor = MobiBrand.Bg;

        // Must be assigned before the SetMode call at the end of the constructor, which writes to
        // it.
        this.nameField = MobiUi.Field(this.name, Icons.Person);
        this.nameField.IsVisible = false;

        this.submit.Clicked += async (_, _) => await this.SubmitAsync();
        this.toggle.Clicked += (_, _) => this.SetMode(!this.registerMode);

        // Like nameField, this must exist before SetMode runs; it is visible only in registration
        // mode.
        this.consent = this.BuildConsent();
        this.consent.IsVisible = false;

        var heroContent = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                MobiUi.Wordmark(MobiBrand.Display),
                new Label
                {
                    Text = "Лекарства и товары из аптек рядом — заказ онлайн, самовывоз или доставка от аптеки.",
                    FontSize = MobiBrand.Body,
                    TextColor = MobiBrand.OnDark.WithAlpha(0.90f),
                },
                TrustRow(),
            },
        };
        var hero = MobiUi.Hero(heroContent, new Thickness(22, 26, 22, 30));

        // Auth card overlapping the hero
        var form = new VerticalStackLayout { Spacing = 12 };
        form.Children.Add(this.formTitle);
        form.Children.Add(this.formHint);
        form.Children.Add(this.nameField);
        form.Children.Add(MobiUi.Field(this.phone, Icons.Phone));
        form.Children.Add(MobiUi.Field(this.password, Icons.Lock));
        form.Children.Add(this.consent);
        form.Children.Add(this.status);
        form.Children.Add(this.submit);
        form.Children.Add(this.toggle);

        var card = MobiUi.Card(form, new Thickness(18, 20));
        // The top margin of -26 pulls the card up into the hero's 30-unit bottom padding, so the
        // card overlaps the banner.
        card.Margin = new Thickness(16, -26, 16, 0);

        var scroll = new ScrollView();
        var stack = new VerticalStackLayout();
        stack.Children.Add(hero);
        stack.Children.Add(card);
        stack.Children.Add(Footer());
        scroll.Content = stack;

        this.Content = scroll;
        // Applies login-mode visibility and texts to every mode-dependent control, including the
        // hidden name field, consent block and status.
        this.SetMode(false);
    }

    private static View TrustRow()
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        row.Children.Add(MobiUi.Chip("Аптеки ≤ 10 км", MobiBrand.OnDark, Colors.White.WithAlpha(0.18f), Icons.Place));
        row.Children.Add(MobiUi.Chip("Часть IXROTO", MobiBrand.OnDark, Colors.White.WithAlpha(0.18f), Icons.VerifiedUser));
        return row;
    }

    private View BuildConsent()
    {
        var terms = MobiUi.Ghost("Условия и оговорка о доставке");
        terms.HorizontalOptions = LayoutOptions.Start;
        terms.Padding = 0;
        terms.Clicked += async (_, _) => await this.DisplayAlert(
            "Условия использования",
            "IXROTO MOBI — витрина товаров аптек. MELVIVIK (IXROTO) предоставляет только программную платформу.\n\n" +
            "• Мы НЕ осуществляем доставку и не отвечаем за неё — доставку или самовывоз обеспечивает сама аптека.\n" +
            "• Наличие, цена, состав и годность товара — на стороне аптеки.\n" +
            "• Все вопросы по заказу и оплате решаются напрямую с аптекой.\n\n" +
            "Регистрируясь, вы принимаете эти условия.",
            "Понятно");

        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(new Label
        {
            Text = "Регистрируясь, вы соглашаетесь: IXROTO — витрина; доставку обеспечивает аптека, не MELVIVIK.",
            FontSize = MobiBrand.Micro,
            TextColor = MobiBrand.Muted,
        });
        stack.Children.Add(terms);
        return stack;
    }

    private static View Footer()
    {
        return new Label
        {
            Text = "© IXROTO Ecosystem · MELVIVIK",
            FontSize = MobiBrand.Micro,
            TextColor = MobiBrand.Faint,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 18, 0, 24),
        };
    }

    /// <summary>
    /// Holds all mode-dependent texts in one place. Clearing status here keeps an error from one
    /// mode from lingering after a switch.
    /// </summary>
    private void SetMode(bool register)
    {
        this.registerMode = register;
        this.nameField.IsVisible = register;
        this.consent.IsVisible = register;
        this.formTitle.Text = register ? "Создать аккаунт" : "С возвращением";
        this.formHint.Text = register ? "Бесплатная регистрация за минуту" : "Войдите, чтобы продолжить покупки";
        this.submit.Text = register ? "Зарегистрироваться" : "Войти";
        this.toggle.Text = register ? "У меня уже есть аккаунт — войти" : "Нет аккаунта? Зарегистрироваться";
        this.status.IsVisible = false;
    }

    private async Task SubmitAsync()
    {
        if (this.busy)
        {
            return;
        }

        // Only the phone is trimmed, so spaces typed in the password count toward its length.
        var ph = this.phone.Text?.Trim() ?? "";
        var pw = this.password.Text ?? "";
        // Checks that the trimmed phone has at least 6 characters, the raw password has at least
        // 6, and, in registration only, the name is not blank. For example, " 12345 " trims to 5
        // characters and is rejected before any request is sent.
        if (ph.Length < 6 || pw.Length < 6 || (this.registerMode && string.IsNullOrWhiteSpace(this.name.Text)))
        {
            this.Show("Заполните все поля (пароль от 6 символов).");
            return;
        }

        this.busy = true;
        this.submit.IsEnabled = false;
        // Shows an ellipsis while waiting; the finally block restores the real label.
        this.submit.Text = "…";
        try
        {
            (MobiAuth? auth, string? error) result = this.registerMode
                ? await this.api.RegisterAsync(ph, pw, this.name.Text.Trim())
                : await this.api.LoginAsync(ph, pw);

            // A null auth means the server refused. Its error text is shown, or a generic fallback
            // when none came back.
            if (result.auth is null)
            {
                this.Show(result.error ?? "Ошибка.");
                return;
            }

            // The session is stored before the root is replaced, so this page is discarded only
            // after sign-in has succeeded.
            this.session.SignIn(result.auth);
            App.SetRoot(new AppShell());
        }
        catch
        {
            // Any exception from the request or sign-in ends up here and shows the connection
            // message.
            this.Show("Нет связи с сервером. Проверьте интернет.");
        }
        finally
        {
            // Runs after success, failure and exceptions alike, re-enabling the button for another
            // attempt.
            this.busy = false;
            this.submit.IsEnabled = true;
            // The label follows the current mode, which the toggle may have switched meanwhile.
            this.submit.Text = this.registerMode ? "Зарегистрироваться" : "Войти";
        }
    }

    private void Show(string message)
    {
        this.status.Text = message;
        this.status.IsVisible = true;
    }
}
