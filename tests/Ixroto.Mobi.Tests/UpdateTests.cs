/*
 * Exercises the app's update flow end to end through the Phone driver: checking for a release from
 * the profile, downloading and verifying it, resuming a cut-off download, handing it to the
 * installer, and reporting a lost connection. Publish stages a release into the shared server's
 * Releases folder, and Dispose empties that folder after each test, so each test starts with no
 * release on offer. Tests that point the app elsewhere set the process-wide IXROTO_API_URL
 * variable and restore it to the server's address in a finally block, so later tests reach the
 * real server again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Ixroto.Mobi.Tests;

/// <summary>
/// Tests sharing this xUnit collection do not run in parallel with each other, so the
/// IXROTO_API_URL changes below do not overlap.
/// </summary>
[Collection("phone")]
public sealed class UpdateTests(ShopServer server) : IDisposable
{
    private static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "releases");
    /// <summary>
    /// Read once and reused both as the expected content of each downloaded update and as the body
    /// the fake feed cuts short.
    /// </summary>
    private static readonly byte[] Package = File.ReadAllBytes(Path.Combine(Shipped, "ixroto-mobi-1.1.0.apk"));

    /// <summary>Puts the shipped release on the server, with the version or sha256 given.</summary>
    private void Publish(string? version = null, string? sha256 = null)
    {
        File.WriteAllBytes(Path.Combine(server.Releases, "ixroto-mobi-1.1.0.apk"), Package);
        // The shipped manifest is edited in memory, so only the fields passed in change; null
        // keeps the shipped value, while an empty string replaces it.
        var release = JsonNode.Parse(File.ReadAllText(Path.Combine(Shipped, "mobi-android.json")))!;
        if (version is not null) release["version"] = version;
        if (sha256 is not null) release["sha256"] = sha256;
        File.WriteAllText(Path.Combine(server.Releases, "mobi-android.json"), release.ToJsonString());
    }

    /// <summary>
    /// Boots the app in the folder against a feed that offers the version given with no checksum and
    /// breaks its package off after the bytes given, as a lost connection does.
    /// </summary>
    private void BreakOffDownload(string folder, string version, byte[] sent)
    {
        // Port 0 lets the system pick a free port, which is read back to build the feed's address.
        using var feed = new TcpListener(IPAddress.Loopback, 0);
        feed.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)feed.LocalEndpoint).Port}";
        // A minimal HTTP server on a background task answers each connection once and closes it;
        // the task is never awaited and keeps accepting while the listener runs.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await feed.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                // Only the request target is needed; header lines are read up to the blank line
                // that ends them and dropped.
                var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                var json = $$"""{"version":"{{version}}","downloadUrl":"{{url}}/package","sha256":""}""";
                // Release queries get the JSON offer; any other path gets headers promising the
                // full package length but only the given bytes, and disposing the client then cuts
                // the response short, so with 20 bytes sent the app receives 20 of Package.Length
                // bytes.
                await stream.WriteAsync(path.StartsWith("/api/launcher/releases/latest")
                    ? Encoding.UTF8.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n{json}")
                    : [.. Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {Package.Length}\r\nConnection: close\r\n\r\n"), .. sent]);
            }
        });
        Environment.SetEnvironmentVariable("IXROTO_API_URL", url);
        try
        {
            using var phone = new Phone(folder);
            // The cut-off download must leave exactly one partial file in the cache.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "cache"), "*.partial"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXROTO_API_URL", server.Url);
        }
    }

    private static string CachedUpdate(Phone phone) => Path.Combine(phone.Folder, "cache", "ixroto-mobi-update.apk");

    public void Dispose()
    {
        // Removing staged releases means the next test sees no release, which the first test needs
        // for its HTTP 404 message.
        foreach (var file in Directory.GetFiles(server.Releases)) File.Delete(file);
    }

    [Fact]
    public void UpdateCheck_FromTheProfile_SaysUpToDate_ThenDownloadsANewerRelease()
    {
        using var phone = Phone.WithSavedSession();
        phone.Do("tap Профиль");
        Assert.Contains("Нажмите, чтобы проверить наличие новой версии.", phone.Screen);
        Assert.Contains("Сервер ответил с ошибкой: HTTP 404.", phone.Do("tap Проверить обновления"));

        // Offering 1.0.0 must be reported as up to date, while the shipped 1.1.0 published next is
        // downloaded.
        Publish(version: "1.0.0");
        Assert.Contains("У вас последняя версия.", phone.Do("tap Проверить обновления"));

        Publish();
        phone.Do("tap Проверить обновления");
        Assert.Contains("Обновление 1.1.0 готово к установке.\n(Установить версию 1.1.0)", phone.Screen);
        Assert.Equal(Package, File.ReadAllBytes(CachedUpdate(phone)));
    }

    [Fact]
    public void UpdateDownload_RefusesAWrongChecksum_AndResumesOnlyAPartialFileOfTheSameVersion()
    {
        // The published checksum is replaced, and the app must report a mismatch and keep no
        // cached update.
        Publish(sha256: new string('0', 64));
        using (var phone = Phone.WithSavedSession())
        {
            Assert.Contains("контрольная сумма не совпала", phone.Do("tap Профиль"));
            Assert.False(File.Exists(CachedUpdate(phone)));
        }

        Publish();
        var folder = Directory.CreateTempSubdirectory("mobi-device-").FullName;
        // The first 20 bytes of the same 1.1.0 package are left partial; the new Phone in that
        // folder then fetches from the real server and must end with the whole package.
        BreakOffDownload(folder, "1.1.0", Package[..20]);
        using (var resumed = new Phone(folder))
            Assert.Equal(Package, File.ReadAllBytes(CachedUpdate(resumed)));

        // A release published with no checksum does not resume the broken-off download of an older one.
        Publish(sha256: "");
        var older = Directory.CreateTempSubdirectory("mobi-device-").FullName;
        // The partial file holds unrelated bytes for 1.0.5, so appending the rest of 1.1.0 to it
        // could not equal Package; the assertion shows the download started over.
        BreakOffDownload(older, "1.0.5", Encoding.ASCII.GetBytes("older package"));
        using var fresh = new Phone(older);
        Assert.Equal(Package, File.ReadAllBytes(CachedUpdate(fresh)));
    }

    [Fact]
    public void Install_HandsTheDownloadedUpdateToThePackageInstaller()
    {
        Publish();
        using var phone = Phone.WithSavedSession();
        phone.Do("tap Профиль", "tap Установить версию 1.1.0");
        // The update is opened through a content URI of the app's file provider with the APK MIME
        // type.
        Assert.Contains("Android: startActivity android.intent.action.VIEW content://com.ixroto.mobi.fileprovider/cache/ixroto-mobi-update.apk application/vnd.android.package-archive", phone.Screen);
    }

    [Fact]
    public void Offline_SignInOrdersAndTheUpdateCheckSayThereIsNoConnection()
    {
        // Starting and stopping a listener yields a local port with nothing listening, so the
        // app's requests find no server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("IXROTO_API_URL", $"http://127.0.0.1:{closedPort}");
        try
        {
            using (var signIn = new Phone())
                Assert.Contains("Нет связи с сервером. Проверьте интернет.", signIn.Do("type Телефон = +992 900000000", "type Пароль = secret1", "tap Войти"));

            using var phone = Phone.WithSavedSession();
            Assert.Contains("Нет связи\nПроверьте интернет и попробуйте снова.", phone.Do("tap Заказы"));
            phone.Do("tap Профиль", "tap Проверить обновления");
            Assert.Contains("Проверка обновлений не удалась: нет связи с сервером", phone.Screen);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXROTO_API_URL", server.Url);
        }
    }
}
