// Server stand-in for the shop's server, which can't be had here: the /api/mobi calls that the app's
// MobiApi makes (accounts, profile, search near the profile's point, orders) and the release feed
// that MobiUpdater reads. Everything but the catalogue and the releases is kept in memory.
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixroto.Mobi.Server;

public static class MobiServer
{
    /// <summary>
    /// The settings: Catalogue (the JSON file of pharmacies) and Releases (the folder of release
    /// files), both beside the server unless set, e.g. `--Releases /tmp/releases`.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var catalogue = app.Configuration["Catalogue"] ?? Path.Combine(AppContext.BaseDirectory, "catalogue.json");
        var releases = app.Configuration["Releases"] ?? Path.Combine(AppContext.BaseDirectory, "releases");
        var shop = new Shop(JsonSerializer.Deserialize<List<Store>>(File.ReadAllText(catalogue), Shop.Json)!);

        var mobi = app.MapGroup("/api/mobi");
        mobi.MapPost("/register", (RegisterBody body) => shop.Register(body));
        mobi.MapPost("/login", (LoginBody body) => shop.Login(body));
        mobi.MapGet("/profile", (HttpRequest request) => shop.WithUser(request, account => Results.Json(account.Profile, Shop.Json)));
        mobi.MapPut("/profile", (HttpRequest request, ProfileBody body) => shop.WithUser(request, account => shop.UpdateProfile(account, body)));
        mobi.MapGet("/search", (HttpRequest request, string? q) => shop.WithUser(request, account => shop.Search(account, q ?? "")));
        mobi.MapPost("/orders", (HttpRequest request, OrderBody body) => shop.WithUser(request, account => shop.CreateOrder(account, body)));
        mobi.MapGet("/orders", (HttpRequest request) => shop.WithUser(request, account => Results.Json(shop.Orders(account), Shop.Json)));
        mobi.MapPost("/orders/{id:guid}/cancel", (HttpRequest request, Guid id) => shop.WithUser(request, account => shop.Cancel(account, id)));

        app.MapGet("/api/launcher/releases/latest", (HttpRequest request, string? channel) =>
        {
            if (ReadRelease(releases, channel) is not { } release)
                return Shop.Error(404, "Для этого канала нет выпусков.");
            var sha256 = release.Sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(releases, release.File))));
            return Results.Json(new
            {
                release.Version,
                channel,
                downloadUrl = $"{request.Scheme}://{request.Host}/api/launcher/releases/{channel}/package",
                sha256,
                releaseNotes = release.Notes,
                release.IsRequired,
                release.PublishedAtUtc,
            }, Shop.Json);
        });
        // Range requests are served, so a partial download resumes where it stopped.
        app.MapGet("/api/launcher/releases/{channel}/package", (string channel) =>
            ReadRelease(releases, channel) is { } release
                ? Results.File(Path.Combine(releases, release.File), "application/vnd.android.package-archive", release.File, enableRangeProcessing: true)
                : Shop.Error(404, "Для этого канала нет выпусков."));
        return app;
    }

    /// <summary>A channel's release is the file {channel}.json in the releases folder.</summary>
    private static Release? ReadRelease(string folder, string? channel)
    {
        if (string.IsNullOrWhiteSpace(channel) || Path.GetFileName(channel) != channel) return null;
        var path = Path.Combine(folder, channel + ".json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Release>(File.ReadAllText(path), Shop.Json) : null;
    }
}

/// <summary>A release file: the package's file name beside it, and a sha256 only where the publisher states one.</summary>
public sealed record Release(string Version, string? Notes, string File, string? Sha256, bool IsRequired, DateTime PublishedAtUtc);

public sealed record Product(Guid Id, string Name, string? Unit, decimal Price, List<string> Tags);

public sealed record Store(Guid Id, string Name, string Address, string Phone, double Latitude, double Longitude, List<Product> Products);

public sealed record RegisterBody(string? Phone, string? Password, string? ContactName);

public sealed record LoginBody(string? Phone, string? Password);

public sealed record ProfileBody(string? ContactName, string? Address, string? Comment, double? Latitude, double? Longitude, string? LocationLabel);

public sealed record OrderLineBody(Guid ProductId, decimal Quantity);

public sealed record OrderBody(Guid StoreId, List<OrderLineBody>? Lines, string? Comment);

public sealed record Profile(Guid Id, string Phone, string ContactName, string Address, string? Comment,
    double? Latitude, double? Longitude, string? LocationLabel);

public sealed record SearchItem(Guid ProductId, string Name, string? Unit, decimal Price, string Currency,
    Guid StoreId, string StoreName, string StoreAddress, string StorePhone, double StoreLatitude, double StoreLongitude, double DistanceKm);

public sealed record OrderLine(Guid ProductId, string ProductName, decimal Quantity, decimal UnitPrice);

public sealed record Order(Guid Id, Guid StoreId, string StoreName, string StorePhone, string Status, string ContactName,
    string Phone, string Address, string? Comment, string? DeclineReason, decimal Total,
    DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc, IReadOnlyList<OrderLine> Lines);

public sealed class Account(Guid id, string phone, byte[] salt, byte[] hash, Profile profile)
{
    public Guid Id { get; } = id;
    public string Phone { get; } = phone;
    public byte[] Salt { get; } = salt;
    public byte[] Hash { get; } = hash;
    public Profile Profile { get; set; } = profile;
}

/// <summary>The shop's accounts, tokens and orders; one lock guards them all.</summary>
public sealed class Shop(List<Store> stores)
{
    public const double RadiusKm = 10;
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = [];
    private readonly Dictionary<string, Account> tokens = [];
    private readonly List<(Guid UserId, Order Order)> orders = [];

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, Json, statusCode: status);

    public IResult Register(RegisterBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Phone) || string.IsNullOrWhiteSpace(body.Password) || string.IsNullOrWhiteSpace(body.ContactName))
            return Error(400, "Укажите телефон, пароль и имя.");
        var phone = body.Phone.Trim();
        var salt = RandomNumberGenerator.GetBytes(16);
        var id = Guid.NewGuid();
        var account = new Account(id, phone, salt, Hash(body.Password, salt),
            new Profile(id, phone, body.ContactName.Trim(), "", null, null, null, null));
        lock (gate)
        {
            if (!accounts.TryAdd(phone, account))
                return Error(409, "Этот номер уже зарегистрирован.");
            return SignIn(account);
        }
    }

    public IResult Login(LoginBody body)
    {
        lock (gate)
        {
            if (body.Phone is null || body.Password is null || !accounts.TryGetValue(body.Phone.Trim(), out var account)
                || !CryptographicOperations.FixedTimeEquals(Hash(body.Password, account.Salt), account.Hash))
                return Error(401, "Неверный номер или пароль.");
            return SignIn(account);
        }
    }

    /// <summary>Runs the call for the account that the Bearer token names; 401 without one.</summary>
    public IResult WithUser(HttpRequest request, Func<Account, IResult> call)
    {
        var header = request.Headers.Authorization.ToString();
        lock (gate)
        {
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(header[7..].Trim(), out var account))
                return Error(401, "Войдите заново.");
            return call(account);
        }
    }

    /// <summary>A null field is left as it is.</summary>
    public IResult UpdateProfile(Account account, ProfileBody body)
    {
        var p = account.Profile;
        account.Profile = p with
        {
            ContactName = body.ContactName ?? p.ContactName,
            Address = body.Address ?? p.Address,
            Comment = body.Comment ?? p.Comment,
            Latitude = body.Latitude ?? p.Latitude,
            Longitude = body.Longitude ?? p.Longitude,
            LocationLabel = body.LocationLabel ?? p.LocationLabel,
        };
        return Results.Json(account.Profile, Json);
    }

    /// <summary>Products whose name or tags contain q, in pharmacies within 10 km of the profile's point, nearest first.</summary>
    public IResult Search(Account account, string q)
    {
        if (account.Profile is not { Latitude: { } lat, Longitude: { } lon })
            return Error(400, "Укажите место поиска в профиле.");
        q = q.Trim();
        var items =
            from store in stores
            let km = DistanceKm(lat, lon, store.Latitude, store.Longitude)
            where km <= RadiusKm
            from product in store.Products
            where q.Length > 0 && (product.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || product.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)))
            orderby km, product.Name
            select new SearchItem(product.Id, product.Name, product.Unit, product.Price, "TJS", store.Id, store.Name,
                store.Address, store.Phone, store.Latitude, store.Longitude, Math.Round(km, 2));
        return Results.Json(items.ToList(), Json);
    }

    public IResult CreateOrder(Account account, OrderBody body)
    {
        if (stores.FirstOrDefault(s => s.Id == body.StoreId) is not { } store)
            return Error(400, "Аптека не найдена.");
        if (body.Lines is not { Count: > 0 })
            return Error(400, "Заказ пуст.");
        var lines = new List<OrderLine>();
        foreach (var line in body.Lines)
        {
            if (line.Quantity <= 0)
                return Error(400, "Количество должно быть больше нуля.");
            if (store.Products.FirstOrDefault(p => p.Id == line.ProductId) is not { } product)
                return Error(400, $"В «{store.Name}» нет такого товара.");
            lines.Add(new OrderLine(product.Id, product.Name, line.Quantity, product.Price));
        }
        var p = account.Profile;
        var now = DateTimeOffset.UtcNow;
        var order = new Order(Guid.NewGuid(), store.Id, store.Name, store.Phone, "new", p.ContactName, p.Phone, p.Address,
            body.Comment ?? p.Comment, null, lines.Sum(l => l.Quantity * l.UnitPrice), now, now, lines);
        orders.Add((account.Id, order));
        return Results.Json(order, Json);
    }

    /// <summary>The account's orders, newest first.</summary>
    public List<Order> Orders(Account account) =>
        orders.Where(o => o.UserId == account.Id).Select(o => o.Order).Reverse().ToList();

    /// <summary>Only the account's own order, and only while it is new, can be cancelled.</summary>
    public IResult Cancel(Account account, Guid id)
    {
        var index = orders.FindIndex(o => o.UserId == account.Id && o.Order.Id == id);
        if (index < 0)
            return Error(404, "Заказ не найден.");
        var order = orders[index].Order;
        if (order.Status != "new")
            return Error(409, "Аптека уже взяла заказ в работу.");
        orders[index] = (account.Id, order with { Status = "cancelled", UpdatedAtUtc = DateTimeOffset.UtcNow });
        return Results.Json(orders[index].Order, Json);
    }

    /// <summary>Great-circle distance on a sphere of the Earth's mean radius.</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 6371.0088;
        double Rad(double deg) => deg * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
            + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private IResult SignIn(Account account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = account;
        return Results.Json(new { accessToken = token, profile = account.Profile }, Json);
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
