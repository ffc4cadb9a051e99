/*
 * Shows the user's orders as cards and lets them cancel an order that can still be cancelled. Each
 * time the page appears, LoadAsync fetches the list from the server and rebuilds the cards, or
 * shows an empty state or a no-connection state instead. OrderCard builds each card from the
 * order's store, status, lines and total. CancelAsync asks for confirmation, calls the server and
 * reports a refusal or a lost connection in an alert. It then loads the list again, so the card
 * shows the status the server now reports.
 */
namespace Ixroto.Mobi.Android;

/// <summary>Мои заказы: статус, состав, сумма и отмена нового заказа.</summary>
public sealed class OrdersPage : ContentPage
{
    private readonly MobiApi api;
    private readonly VerticalStackLayout listHost;
    private readonly ActivityIndicator spinner;

    public OrdersPage()
    {
        api = Svc.Get<MobiApi>();

        Shell.SetNavBarIsVisible(this, false);
        BackgroundColor = MobiBrand.Bg;

        listHost = new VerticalStackLayout { Spacing = 12 };
        spinner = new ActivityIndicator { Color = MobiBrand.Teal, IsVisible = false, Margin = new Thickness(0, 20) };

        var hero = MobiUi.Hero(new Label { Text = "Мои заказы", FontSize = MobiBrand.H1, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.OnDark });
        // Row 0 sizes to the header, and the star row takes the rest of the screen, so the scroll
        // view fills it.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        root.Add(hero, 0, 0);
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 16, 16, 24),
                Spacing = 12,
                Children = { spinner, listHost },
            },
        }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// Reloads on every appearance, so an order placed a moment ago shows when checkout opens this
    /// tab.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        spinner.IsVisible = true;
        try
        {
            var orders = await api.GetOrdersAsync(CancellationToken.None);
            // Cleared only after the fetch returns, so the old cards stay up while loading and
            // repeated appearances don't pile up duplicate cards.
            listHost.Children.Clear();
            if (orders.Count == 0)
            {
                listHost.Children.Add(MobiUi.EmptyState(Icons.ReceiptLong, "Заказов пока нет",
                    "Найдите товар на главной и оформите заказ в аптеке рядом."));
                return;
            }
            // The server gives the newest order first; the list keeps that order.
            foreach (var order in orders)
                listHost.Children.Add(OrderCard(order));
        }
        catch
        {
            // Any exception, a server error as well as a network one, replaces the list with the
            // no-connection state.
            listHost.Children.Clear();
            listHost.Children.Add(MobiUi.EmptyState(Icons.Error, "Нет связи", "Проверьте интернет и попробуйте снова."));
        }
        finally
        {
            spinner.IsVisible = false;
        }
    }

    private View OrderCard(OnlineOrder order)
    {
        var statusColor = OrderStatus.Color(order.Status);
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        header.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                MobiUi.Title(order.StoreName),
                MobiUi.Muted(order.StorePhone),
                MobiUi.Muted(order.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")),
            },
        }, 0, 0);
        // The chip uses the status colour for its text and the same colour at 14% opacity for its
        // background.
        header.Add(MobiUi.Chip(OrderStatus.Label(order.Status), statusColor, statusColor.WithAlpha(0.14f)), 1, 0);

        var card = new VerticalStackLayout { Spacing = 10, Children = { header, MobiUi.StatusStepper(order.Status) } };
        foreach (var line in order.Lines)
            card.Children.Add(MobiUi.Body($"{line.ProductName} — {line.Quantity:0.##} × {line.UnitPrice:0.##} TJS"));
        card.Children.Add(MobiUi.Price(order.Total, "TJS"));
        if (!string.IsNullOrWhiteSpace(order.Comment))
            card.Children.Add(MobiUi.Muted($"Комментарий: {order.Comment}"));
        if (!string.IsNullOrWhiteSpace(order.DeclineReason))
            card.Children.Add(new Label { Text = $"Причина отказа: {order.DeclineReason}", FontSize = MobiBrand.Caption, TextColor = MobiBrand.Danger });

        // Only an order the pharmacy has not taken yet can be cancelled.
        if (OrderStatus.CanCancel(order.Status))
        {
            var cancel = MobiUi.Soft("Отменить заказ", MobiBrand.Danger, MobiBrand.DangerSoft);
            // Each handler captures the order of its own card, so a button cancels only that
            // order.
            cancel.Clicked += async (_, _) => await CancelAsync(order);
            card.Children.Add(cancel);
        }
        return MobiUi.Card(card);
    }

    private async Task CancelAsync(OnlineOrder order)
    {
        if (!await DisplayAlert("Отмена заказа", $"Отменить заказ в «{order.StoreName}»?", "Отменить заказ", "Нет"))
            return;
        try
        {
            // A false result is reported as a refusal by the pharmacy; an exception is reported as
            // no connection.
            if (!await api.CancelOrderAsync(order.Id, CancellationToken.None))
                await DisplayAlert("Заказ", "Не удалось отменить заказ: возможно, аптека уже приняла его.", "Закрыть");
        }
        catch
        {
            await DisplayAlert("Заказ", "Нет связи с сервером.", "Закрыть");
        }
        // Runs after a refusal or an error too, so the card shows whatever status the server now
        // reports.
        await LoadAsync();
    }
}
