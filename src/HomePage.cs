/*
 * Builds the home screen in code, runs product searches near the user's saved location and keeps a
 * single-store cart that is sent as one order. Typing in the box schedules a debounced search,
 * while pressing Search or tapping a category searches at once; each run goes through
 * RunSearchAsync, which drops replies to queries no longer in the box. Result cards call
 * AddToCartAsync, which keeps every cart entry from the same store. UpdateCartBar recomputes the
 * bottom bar from the cart, and CheckoutAsync sends the cart and removes only the lines that were
 * sent.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls.Shapes;

namespace Ixroto.Mobi.Android;

/// <summary>
/// Home screen: location chip, search hero, a category row, search results styled as product cards
/// with an add (+) button, and a cart bar for placing the order.
/// </summary>
public sealed class HomePage : ContentPage
{
    /// <summary>
    /// Each category pairs a visible title and icon with a short query stem; tapping the chip puts
    /// that stem in the search box.
    /// </summary>
    private static readonly (string Title, string Icon, string Query)[] Categories =
    [
        ("Обезболивающие", Icons.Medication, "боль"),
        ("Витамины", Icons.Savings, "витамин"),
        ("Простуда", Icons.Warning, "простуд"),
        ("Желудок", Icons.Science, "желуд"),
        ("Аллергия", Icons.Category, "аллер"),
        ("Первая помощь", Icons.CheckCircle, "бинт"),
    ];

    /// <summary>
    /// Both services come from the app's service locator in the constructor; session supplies the
    /// location and profile that search and checkout depend on.
    /// </summary>
    private readonly MobiApi api;
    private readonly MobiSession session;

    private readonly Entry searchBox;
    private readonly Label locationLabel;
    /// <summary>
    /// Results and the status area are separate stacks so an empty-state message can replace
    /// results without rebuilding the cards.
    /// </summary>
    private readonly VerticalStackLayout resultsHost;
    private readonly VerticalStackLayout stateHost;
    private readonly ActivityIndicator spinner;

    // ---- cart ----
    private readonly Dictionary<Guid, (MobiSearchItem Item, int Qty)> cart = [];
    private Guid cartStoreId;
    private string cartStoreName = "";
    private readonly Border cartBar;
    private readonly Label cartSummary;
    /// <summary>
    /// Holds the debounce token for the latest keystroke; each text change cancels the previous
    /// one.
    /// </summary>
    private CancellationTokenSource? searchCts;
    /// <summary>
    /// Set while an order request is in flight, so a second tap on the order button returns without
    /// sending again.
    /// </summary>
    private bool busy;

    public HomePage()
    {
        api = Svc.Get<MobiApi>();
        session = Svc.Get<MobiSession>();

        Shell.SetNavBarIsVisible(this, false);
        BackgroundColor = MobiBrand.Bg;

        searchBox = MobiUi.Entry("Найти лекарство или товар…", false, Keyboard.Text);
        locationLabel = new Label { TextColor = MobiBrand.OnDark, FontAttributes = FontAttributes.Bold, FontSize = MobiBrand.Caption, LineBreakMode = LineBreakMode.TailTruncation };

        resultsHost = new VerticalStackLayout { Spacing = 12 };
        stateHost = new VerticalStackLayout { Spacing = 8 };
        spinner = new ActivityIndicator { Color = MobiBrand.Teal, IsVisible = false, Margin = new Thickness(0, 20) };

        // ---------------- hero (location + search) ----------------
        var locationChip = new Border
        {
            BackgroundColor = MobiBrand.OnDark.WithAlpha(0.16f),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(MobiBrand.RPill) },
            Padding = new Thickness(12, 7),
            HorizontalOptions = LayoutOptions.Start,
            Content = new HorizontalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    MobiUi.Glyph(Icons.Storefront, MobiBrand.OnDark, 16),
                    locationLabel,
                    MobiUi.Glyph(Icons.ExpandMore, MobiBrand.OnDark, 15),
                },
            },
        };
        // Tapping the location chip opens the modal map picker.
        var locationTap = new TapGestureRecognizer();
        locationTap.Tapped += async (_, _) => await ChangeLocationAsync();
        locationChip.GestureRecognizers.Add(locationTap);

        searchBox.ReturnType = ReturnType.Search;
        searchBox.Completed += async (_, _) => await RunSearchAsync();
        searchBox.TextChanged += OnSearchTextChanged;

        var heroContent = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                new Grid
                {
                    // Star then Auto columns let the location chip take the free width while the
                    // wordmark keeps its natural size; both children start in column 0 until the
                    // wordmark is moved.
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                    },
                    Children =
                    {
                        locationChip,
                        MobiUi.Wordmark(),
                    },
                },
                new Label
                {
                    Text = "Что вам нужно?",
                    FontSize = MobiBrand.H1, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.OnDark,
                },
                MobiUi.SearchField(searchBox),
            },
        };

        var hero = MobiUi.Hero(heroContent);
        // Wordmark sits top-right of the hero grid.
        Grid.SetColumn((View)((Grid)heroContent.Children[0]).Children[1], 1);

        // ---------------- category row ----------------
        var categoryRow = new HorizontalStackLayout { Spacing = 8, Padding = new Thickness(16, 0) };
        for (var i = 0; i < Categories.Length; i++)
        {
            var (title, icon, query) = Categories[i];
            // Accent colours cycle through the palette by index, so category i uses entry i %
            // Accents.Length and wraps when there are more categories than colours.
            var (fg, bg) = MobiBrand.Accents[i % MobiBrand.Accents.Length];
            var chip = MobiUi.Chip(title, fg, bg, icon);
            var chipTap = new TapGestureRecognizer();
            chipTap.Tapped += async (_, _) =>
            {
                searchBox.Text = query;
                await RunSearchAsync();
            };
            chip.GestureRecognizers.Add(chipTap);
            categoryRow.Children.Add(chip);
        }
        var categoryScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = categoryRow,
        };

        // ---------------- cart bar ----------------
        var orderNow = new Button
        {
            Text = "Оформить", BackgroundColor = MobiBrand.OnDark, TextColor = MobiBrand.CoralPressed,
            FontAttributes = FontAttributes.Bold, CornerRadius = 14, HeightRequest = 44,
            Padding = new Thickness(18, 0),
        };
        // The order button only triggers CheckoutAsync, which does its own busy, empty-cart and
        // profile checks.
        orderNow.Clicked += async (_, _) => await CheckoutAsync();

        cartSummary = new Label { TextColor = MobiBrand.OnDark, FontAttributes = FontAttributes.Bold, FontSize = MobiBrand.Body };
        var cartGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            VerticalOptions = LayoutOptions.Center,
        };
        cartGrid.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                MobiUi.Glyph(Icons.ShoppingCart, MobiBrand.OnDark, 20),
                cartSummary,
            },
        }, 0, 0);
        cartGrid.Add(orderNow, 1, 0);
        // The cart bar starts hidden and is shown only by UpdateCartBar once the cart has at least
        // one entry.
        cartBar = new Border
        {
            Background = MobiBrand.CoralBrush(),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(MobiBrand.RControl) },
            Margin = new Thickness(14, 0, 14, 12),
            Padding = new Thickness(16, 10),
            IsVisible = false,
            Shadow = MobiBrand.LiftShadow(),
            Content = cartGrid,
        };

        // ---------------- assemble ----------------
        var content = new ScrollView();
        content.Content = new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                hero,
                categoryScroll,
                new VerticalStackLayout
                {
                    Padding = new Thickness(16, 0, 16, 24),
                    Spacing = 12,
                    Children = { spinner, stateHost, resultsHost },
                },
            },
        };

        // The scrolling content takes the remaining height and the cart bar gets an Auto row below
        // it, so the bar stays fixed at the bottom while results scroll.
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
        };
        root.Add(content, 0, 0);
        root.Add(cartBar, 0, 1);
        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The label is refreshed on every appearance, which picks up a location chosen in the
        // modal picker when this page shows again.
        RefreshLocation();
        // The hint is shown only when no results are on screen, so returning to the page keeps an
        // earlier search.
        if (resultsHost.Children.Count == 0)
            ShowHint();
    }

    private void ShowHint()
    {
        stateHost.Children.Clear();
        // Without a saved location, the hint asks for one and adds a button that opens the picker;
        // with a location, it invites a search.
        stateHost.Children.Add(session.HasLocation
            ? MobiUi.EmptyState(Icons.Search, "Найдите нужный товар", "Введите название или выберите категорию выше — покажем аптеки в радиусе 10 км от вас.")
            : MobiUi.EmptyState(Icons.Storefront, "Укажите местоположение", "Нажмите на кнопку места вверху, чтобы искать товары в аптеках рядом с вами.",
                "Указать на карте", async (_, _) => await ChangeLocationAsync()));
    }

    private void RefreshLocation()
    {
        // There are three outcomes: the saved label, a generic label when the label is blank, or a
        // prompt to set a place when there is no location.
        var label = session.Profile?.LocationLabel;
        locationLabel.Text = session.HasLocation
            ? (string.IsNullOrWhiteSpace(label) ? "Моё местоположение" : label)
            : "Указать место";
    }

    private async Task ChangeLocationAsync()
    {
        // The picker receives the current coordinates, which are null when there is no profile,
        // and it is pushed modally inside a NavigationPage.
        var page = new LocationPickerPage(session.Profile?.Latitude, session.Profile?.Longitude);
        await Navigation.PushModalAsync(new NavigationPage(page));
    }

    // ---------------- search ----------------

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        searchCts?.Cancel();
        // The closure captures this page's own token in a local, so it still watches the right
        // token after a later keystroke replaces the field.
        var cts = searchCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                // A keystroke within 350 ms cancels this delay, which throws
                // TaskCanceledException, so only the last pause in typing starts a search.
                await Task.Delay(350, cts.Token);
                // The search is marshalled to the main thread because RunSearchAsync changes
                // views; cancelling after this point does not stop it, and the stale-query check
                // drops its reply.
                await MainThread.InvokeOnMainThreadAsync(RunSearchAsync);
            }
            catch (TaskCanceledException) { /* superseded */ }
        });
    }

    private async Task RunSearchAsync()
    {
        var q = searchBox.Text?.Trim() ?? "";
        // With no location, no request is made and the hint asks the user to pick one; any
        // existing results stay in place.
        if (!session.HasLocation)
        {
            ShowHint();
            return;
        }
        // Queries shorter than two characters after trimming clear results and show the hint, so
        // "а" does nothing but "аб" searches.
        if (q.Length < 2)
        {
            resultsHost.Children.Clear();
            ShowHint();
            return;
        }

        // The status area is cleared before the request so an old message does not show beside the
        // spinner.
        stateHost.Children.Clear();
        spinner.IsVisible = true;
        try
        {
            var (results, error) = await api.SearchAsync(q);
            // A reply to a query that is no longer in the box is dropped, so a late reply does not
            // overwrite the results of a later query.
            if (q != (searchBox.Text?.Trim() ?? "")) return;
            resultsHost.Children.Clear();

            if (error is not null)
            {
                stateHost.Children.Add(MobiUi.EmptyState(Icons.Error, "Не получилось", error));
                return;
            }
            // An empty list is shown as a "nothing nearby" message instead of a bare header.
            if (results.Count == 0)
            {
                stateHost.Children.Add(MobiUi.EmptyState(Icons.Search, "Ничего не найдено",
                    "В аптеках рядом нет такого товара. Попробуйте другое название."));
                return;
            }

            resultsHost.Children.Add(MobiUi.SectionHeader($"Найдено: {results.Count}"));
            foreach (var item in results)
                resultsHost.Children.Add(ResultCard(item));
        }
        catch
        {
            // Any exception from the request, including network failures, lands here; the same
            // stale-query check keeps a late failure from hiding newer results.
            if (q != (searchBox.Text?.Trim() ?? "")) return;
            resultsHost.Children.Clear();
            stateHost.Children.Add(MobiUi.EmptyState(Icons.Error, "Нет связи", "Проверьте интернет и попробуйте снова."));
        }
        finally
        {
            // The spinner is hidden on every path, including early returns for stale replies.
            spinner.IsVisible = false;
        }
    }

    // ---------------- result card ----------------

    private View ResultCard(MobiSearchItem it)
    {
        // Each card's add button captures its own item, so a tap adds exactly that product and
        // store.
        var add = MobiUi.IconButton(Icons.Add, MobiBrand.OnDark, MobiBrand.Coral, 46);
        add.Shadow = MobiBrand.LiftShadow();
        add.Clicked += async (_, _) => await AddToCartAsync(it);

        var info = new VerticalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = it.Name, FontAttributes = FontAttributes.Bold, FontSize = MobiBrand.Body, TextColor = MobiBrand.Ink, LineBreakMode = LineBreakMode.TailTruncation },
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        MobiUi.Chip($"{it.DistanceKm:0.0} км", MobiBrand.Teal, MobiBrand.TealSoft, Icons.Storefront),
                        MobiUi.Muted(it.StoreName, MobiBrand.Caption),
                    },
                },
                MobiUi.Price(it.Price, it.Currency),
            },
        };

        var grid = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        // The badge colour is chosen from the product name, with the icon on the left, details in
        // the Star middle column and the add button on the right.
        grid.Add(MobiUi.IconBadge(Icons.Medication, MobiBrand.AccentFor(it.Name)), 0, 0);
        grid.Add(info, 1, 0);
        grid.Add(new ContentView { Content = add, VerticalOptions = LayoutOptions.Center }, 2, 0);
        return MobiUi.Card(grid, new Thickness(14));
    }

    // ---------------- cart & checkout ----------------

    private async Task AddToCartAsync(MobiSearchItem it)
    {
        // A product from a different store asks whether to empty the cart; cancelling leaves the
        // cart and its store unchanged.
        if (cart.Count > 0 && cartStoreId != it.StoreId)
        {
            var clear = await DisplayAlert("Другая аптека",
                $"В корзине товары из «{cartStoreName}». Очистить и начать заказ в «{it.StoreName}»?", "Очистить", "Отмена");
            if (!clear) return;
            cart.Clear();
        }
        cartStoreId = it.StoreId;
        cartStoreName = it.StoreName;

        // The first tap stores quantity 1 and each later tap adds 1; the stored item is replaced
        // by the latest one, so its newest price is used in totals.
        cart[it.ProductId] = (it, cart.TryGetValue(it.ProductId, out var cur) ? cur.Qty + 1 : 1);
        UpdateCartBar();
    }

    private void UpdateCartBar()
    {
        if (cart.Count == 0)
        {
            cartBar.IsVisible = false;
            return;
        }
        // For 2 × 12.5 and 1 × 3 the bar shows "3 шт · 28 TJS"; the 0.## format drops trailing
        // zeros and keeps at most two decimals.
        var total = cart.Values.Sum(x => x.Item.Price * x.Qty);
        var qty = cart.Values.Sum(x => x.Qty);
        cartSummary.Text = $"{qty} шт · {total:0.##} TJS";
        cartBar.IsVisible = true;
    }

    private async Task CheckoutAsync()
    {
        if (busy || cart.Count == 0) return;
        var p = session.Profile;
        // Ordering needs a profile with both address and contact name; otherwise the user may jump
        // to the profile tab and nothing is sent.
        if (p is null || string.IsNullOrWhiteSpace(p.Address) || string.IsNullOrWhiteSpace(p.ContactName))
        {
            if (await DisplayAlert("Заполните профиль", "Чтобы оформить заказ, укажите имя и адрес — аптека свяжется с вами.", "Открыть профиль", "Отмена"))
                await Shell.Current.GoToAsync("//profile");
            return;
        }

        busy = true;
        try
        {
            // The lines are copied into a list at send time, so taps made during the request do
            // not change what was sent.
            var body = new MobiCreateOrderBody(
                cartStoreId,
                cart.Values.Select(x => new MobiOrderLineBody(x.Item.ProductId, x.Qty)).ToList());
            var (order, error) = await api.CreateOrderAsync(body);
            if (order is null)
            {
                await DisplayAlert("Заказ", error ?? "Не удалось оформить заказ.", "Закрыть");
                return;
            }
            // Only after the order succeeds do the sent lines leave the cart; what was added while
            // it was in flight stays.
            foreach (var line in body.Lines)
                if (cart.TryGetValue(line.ProductId, out var left) && left.Qty > line.Quantity)
                    cart[line.ProductId] = (left.Item, left.Qty - (int)line.Quantity);
                else
                    cart.Remove(line.ProductId);
            UpdateCartBar();
            await DisplayAlert("Заказ оформлен ✓",
                "Заказ отправлен в «" + order.StoreName + "». Аптека свяжется с вами по телефону. Доставку организует аптека — IXROTO доставку не осуществляет.", "Хорошо");
            // After the confirmation is dismissed, the app switches to the orders tab.
            await Shell.Current.GoToAsync("//orders");
        }
        catch
        {
            // Any exception while sending shows a connection message and leaves the cart
            // unchanged.
            await DisplayAlert("Заказ", "Нет связи с сервером.", "Закрыть");
        }
        finally
        {
            busy = false;
        }
    }
}
