/*
 * Checks a release endpoint for a newer Android build, downloads the APK into the app cache with
 * resume support, verifies its SHA-256, and hands it to the system package installer. CheckAsync
 * fills Available and starts DownloadAsync without awaiting it; DownloadAsync moves a verified
 * file to the fixed final name, and Install reads only that name. Progress is reported through
 * CurrentState, StatusMessage and Progress, and every change raises StateChanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixroto.Mobi.Android;

public enum MobiUpdateState
{
    Idle,
    Checking,
    Available,
    Downloading,
    ReadyToInstall,
    UpToDate,
    Failed
}

public sealed class MobiUpdater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private const string ApkFileName = "ixroto-mobi-update.apk";
    private const string Channel = "mobi-android";
    /// <summary>
    /// Guards against overlapping DownloadAsync calls. It is cleared in finally, so even a failed
    /// download can be retried.
    /// </summary>
    private bool downloading;

    public MobiUpdateState CurrentState { get; private set; } = MobiUpdateState.Idle;
    public MobiUpdateInfo? Available { get; private set; }
    public double Progress { get; private set; }
    public string? StatusMessage { get; private set; }

    /// Обновление найдено — показываем карточку «Обнов.» в навигации и скачиваем само.
    public bool UpdateExists => CurrentState is MobiUpdateState.Available
        or MobiUpdateState.Downloading
        or MobiUpdateState.ReadyToInstall;

    public event Action? StateChanged;

    public async Task CheckAsync(bool silent = false)
    {
        // A check never runs during a check or a download, and never replaces an APK that is ready
        // to install.
        if (CurrentState is MobiUpdateState.Checking or MobiUpdateState.Downloading or MobiUpdateState.ReadyToInstall)
            return;
        // In silent mode, failures leave the state unchanged. UpToDate and Available are still
        // published.
        if (!silent) SetState(MobiUpdateState.Checking, "Проверяем обновления…");

        try
        {
            // One 10-second budget covers both the request and the JSON read.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await Http.GetAsync(
                $"{baseUrl}/api/launcher/releases/latest?channel={Channel}", cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                if (!silent) SetState(MobiUpdateState.Failed, $"Сервер ответил с ошибкой: HTTP {(int)response.StatusCode}.");
                return;
            }

            var release = await response.Content.ReadFromJsonAsync<ReleaseDto>(
                MobiSession.Json, cts.Token);
            if (release is null || string.IsNullOrWhiteSpace(release.Version) || string.IsNullOrWhiteSpace(release.DownloadUrl))
            {
                if (!silent) SetState(MobiUpdateState.Failed, "Не удалось получить информацию об обновлении.");
                return;
            }

            var current = ParseVersion(AppInfo.Current.VersionString);
            var latest = ParseVersion(release.Version);
            // An unparseable latest version counts as up to date. An unparseable current version
            // lets any parseable latest count as newer. For example, current "1.4" becomes 1.4.0
            // and latest "v1.5.0" becomes 1.5.0, which counts as newer.
            if (latest == null || (current != null && latest <= current))
            {
                Available = null;
                SetState(MobiUpdateState.UpToDate, "У вас последняя версия.");
                return;
            }

            // The DTO fields can still deserialize as null, hence the fallbacks. An empty hash
            // makes DownloadAsync skip the checksum comparison.
            Available = new MobiUpdateInfo(
                release.Version.Trim(), release.DownloadUrl, release.Sha256 ?? string.Empty,
                release.ReleaseNotes ?? string.Empty);
            SetState(MobiUpdateState.Available, $"Доступна версия {Available.Version}.");
            // DownloadAsync catches its own exceptions and turns them into the Failed state.
            _ = DownloadAsync(); // скачиваем сразу, без лишних нажатий
        }
        catch (Exception ex)
        {
            if (!silent) SetState(MobiUpdateState.Failed, $"Проверка обновлений не удалась: {Friendly(ex)}");
        }
    }

    public async Task DownloadAsync()
    {
        var info = Available;
        if (info is null || downloading || CurrentState == MobiUpdateState.ReadyToInstall) return;

        downloading = true;
        var finalPath = Path.Combine(FileSystem.CacheDirectory, ApkFileName);
        // Версия — в имени недокачанного файла: продолжается только загрузка той же версии.
        var partialPath = finalPath + "." + info.Version + ".partial";
        try
        {
            Progress = 0;
            SetState(MobiUpdateState.Downloading, $"Скачиваем обновление {info.Version}…");

            // Новое обновление — старый готовый APK больше неактуален.
            if (File.Exists(finalPath))
                File.Delete(finalPath);

            // Возобновляем предыдущую загрузку (Range), как только что у лаунчера.
            var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
            using var request = new HttpRequestMessage(HttpMethod.Get, info.DownloadUrl);
            // Requests the rest of the file from the current size onward. For example, 3145728
            // bytes on disk sends "bytes=3145728-".
            if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);

            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // With a 416 status, nothing lies beyond the offset, so the partial file is treated as
            // complete and goes straight to hash verification.
            if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // Файл уже целиком скачан — сверяем сумму и ставим.
            }
            else
            {
                // A 200 reply to a ranged request carries the whole body. Resetting existing makes
                // the stream below use Create, which overwrites the stale partial file.
                if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
                    existing = 0; // сервер не поддержал Range — качаем с нуля
                response.EnsureSuccessStatusCode();
                // The total adds the bytes already on disk to the remaining length. For example, 3
                // MB on disk plus a Content-Length of 7 MB gives 10 MB, so progress starts near
                // 0.3. Without a length, no progress events fire.
                var total = response.Content.Headers.ContentLength is { } len ? existing + len : (long?)null;

                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = new FileStream(
                    partialPath, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
                var buffer = new byte[81920];
                var written = existing;
                // Starting at -1 makes the first chunk always report. After that, reports come at
                // most about every 1%.
                double lastReported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    written += read;
                    if (total is > 0)
                    {
                        var fraction = Math.Min(1.0, written / (double)total.Value);
                        if (fraction - lastReported >= 0.01) // не чаще раза в 1% — не душим UI
                        {
                            lastReported = fraction;
                            Progress = fraction;
                            RaiseStateChanged();
                        }
                    }
                }
            }

            // The hash covers the whole partial file, including bytes from earlier attempts.
            // ToHexString yields uppercase, which is why the comparison ignores case.
            var hash = await ComputeSha256Async(partialPath);
            if (!string.IsNullOrWhiteSpace(info.Sha256) &&
                !hash.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The bad file is deleted so the next attempt starts from zero instead of resuming
                // corrupt bytes.
                File.Delete(partialPath);
                Progress = 0;
                SetState(MobiUpdateState.Failed, "Файл обновления повреждён: контрольная сумма не совпала. Попробуйте ещё раз.");
                return;
            }
            // Only a file that passed this step gets the final name that Install looks for.
            File.Move(partialPath, finalPath, overwrite: true);

            Progress = 1;
            SetState(MobiUpdateState.ReadyToInstall, $"Обновление {info.Version} готово к установке.");
        }
        catch (Exception ex)
        {
            // The partial file stays on disk here, so a later DownloadAsync resumes it.
            SetState(MobiUpdateState.Failed, $"Не удалось скачать обновление: {Friendly(ex)}");
        }
        finally
        {
            downloading = false;
        }
    }

    public void Install()
    {
        try
        {
            var path = Path.Combine(FileSystem.CacheDirectory, ApkFileName);
            if (!File.Exists(path))
            {
                SetState(MobiUpdateState.Failed, "Файл обновления не найден. Скачайте обновление ещё раз.");
                return;
            }

            // When no activity exists, the application context is used. The NewTask flag lets a
            // non-activity context start the installer. GrantReadUriPermission lets the installer
            // read the content URI. The authority must match a FileProvider declared as package
            // name plus ".fileprovider".
            var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? global::Android.App.Application.Context;
            var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(
                context, context.PackageName + ".fileprovider", new Java.IO.File(path));
            var intent = new global::Android.Content.Intent(global::Android.Content.Intent.ActionView);
            intent.SetDataAndType(uri, "application/vnd.android.package-archive");
            intent.AddFlags(global::Android.Content.ActivityFlags.NewTask | global::Android.Content.ActivityFlags.GrantReadUriPermission);
            context.StartActivity(intent);
        }
        catch (Exception ex)
        {
            SetState(MobiUpdateState.Failed, $"Не удалось запустить установку: {Friendly(ex)}");
        }
    }

    /// <summary>
    /// TaskCanceledException covers the 10-second check timeout and the HttpClient timeout.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        TaskCanceledException => "нет ответа от сервера",
        HttpRequestException => "нет связи с сервером",
        _ => ex.Message
    };

    private static Version? ParseVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim().TrimStart('v', 'V');
        if (!text.Contains('.')) text += ".0";
        if (!Version.TryParse(text, out var version)) return null;
        return new Version(version.Major, Math.Max(version.Minor, 0), Math.Max(version.Build, 0));
    }

    private static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// A trailing slash is trimmed so that joining it with "/api/..." never produces a double
    /// slash.
    /// </summary>
    private readonly string baseUrl =
        (Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://api.shop.example").TrimEnd('/');

    /// <summary>
    /// The state and message are both set before the event fires, so handlers read a consistent
    /// pair.
    /// </summary>
    private void SetState(MobiUpdateState state, string message)
    {
        CurrentState = state;
        StatusMessage = message;
        RaiseStateChanged();
    }

    private void RaiseStateChanged()
    {
        // Handlers run synchronously on whichever thread raised the change.
        try { StateChanged?.Invoke(); }
        catch { /* never let a handler break the update flow */ }
    }

    /// <summary>
    /// Positional record filled by System.Text.Json with the MobiSession.Json options.
    /// </summary>
    private sealed record ReleaseDto(
        string Version,
        string Channel,
        string DownloadUrl,
        string Sha256,
        string ReleaseNotes,
        bool IsRequired,
        DateTime PublishedAtUtc);
}
