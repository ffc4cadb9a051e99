using System.Text.Json;
using Ixroto.Mobi.Device;
using Ixroto.Mobi.Server;
using Microsoft.AspNetCore.Builder;

namespace Ixroto.Mobi.Tests;

/// <summary>
/// The server stand-in on a free loopback port with an empty releases folder of its own; the app
/// finds it through IXROTO_API_URL.
/// </summary>
public sealed class ShopServer : IDisposable
{
    private readonly WebApplication app;
    private TaskCompletionSource nextSearchAnswered = new();

    public ShopServer()
    {
        Releases = Directory.CreateTempSubdirectory("mobi-releases-").FullName;
        app = MobiServer.Build(["--urls", "http://127.0.0.1:0", "--Releases", Releases, "--Logging:LogLevel:Default=Warning"]);
        app.Use(async (context, next) =>
        {
            if (context.Request.Path != "/api/mobi/search" || context.Request.Query["q"] != SlowSearch)
            {
                await next();
                nextSearchAnswered.TrySetResult();
                return;
            }
            var waiting = nextSearchAnswered = new TaskCompletionSource();
            var wire = context.Response.Body;
            using var body = new MemoryStream();
            context.Response.Body = body;
            await next();
            context.Response.Body = wire;
            await wire.FlushAsync();
            await waiting.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await Task.Delay(300);
            await wire.WriteAsync(body.ToArray());
        });
        app.StartAsync().GetAwaiter().GetResult();
        Url = app.Urls.Single();
        Environment.SetEnvironmentVariable("IXROTO_API_URL", Url);
    }

    public string Url { get; }
    public string Releases { get; }

    /// <summary>
    /// A search for this text sends the head of its reply at once and the body only after the next
    /// search is answered, as a slow network does.
    /// </summary>
    public string? SlowSearch { get; set; }

    public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
}

/// <summary>One phone at a time: the app's MAUI state is per process.</summary>
[CollectionDefinition("phone")]
public sealed class PhoneCollection : ICollectionFixture<ShopServer>;

/// <summary>A phone with the app on the device stand-in, driven by the device's typed commands.</summary>
public sealed class Phone : IDisposable
{
    private readonly PhoneDevice device;

    public Phone(string? folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("mobi-device-").FullName;
        device = new PhoneDevice(Folder);
        Screen = device.Boot();
    }

    public string Folder { get; }
    public string Screen { get; private set; }

    /// <summary>Boots a phone whose preferences hold a session, as a sign-in leaves them.</summary>
    public static Phone WithSavedSession()
    {
        var folder = Directory.CreateTempSubdirectory("mobi-device-").FullName;
        var profile = JsonSerializer.Serialize(new { id = Guid.NewGuid(), phone = "+992 900000000", contactName = "Аня", address = "" });
        File.WriteAllText(Path.Combine(folder, "preferences.json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["/mobi.token"] = "saved", ["/mobi.profile"] = profile }));
        return new Phone(folder);
    }

    public static string NewNumber() => $"+992 9{Random.Shared.Next(10_000_000, 99_999_999)}";

    public string Do(params string[] commands)
    {
        foreach (var command in commands)
            Screen = device.Run(command);
        return Screen;
    }

    public Phone Restart()
    {
        Dispose();
        return new Phone(Folder);
    }

    public void Dispose() => device.Dispose();

    public string SignUp(string number, string name = "Аня") =>
        Do("tap Нет аккаунта", $"type Ваше имя = {name}", $"type Телефон = {number}", "type Пароль = secret1", "tap Зарегистрироваться");

    public string SetPlace() =>
        Do("tap Указать место", "type Широта = 38.5598", "type Долгота = 68.7870", "type Название = Дом", "tap Сохранить");
}
