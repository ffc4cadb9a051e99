// Device stand-in: the phone. No Android device or emulator can be had here, so this boots the app
// as Android would, gives MAUI the platform parts that plain net10.0 lacks (a UI thread and its
// dispatcher, Preferences, FileSystem, AppInfo, handlers and alerts), shows each screen as text and
// takes typed taps. It is the app project's entry point: `dotnet run --project src`.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Ixroto.Mobi.Android;

namespace Ixroto.Mobi.Device;

public sealed class PhoneDevice : IDisposable
{
    public static PhoneDevice? Current { get; private set; }

    private readonly UiThread ui = new();
    private readonly List<string> notices = [];
    private Window? window;
    private (AlertArguments Args, TaskCompletionSource<bool> Answer)? alert;

    public PhoneDevice(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(Path.Combine(folder, "cache"));
        HttpWatch.Start();
        ui.Crashed += ex => Notify($"Android: the app crashed: {ex}");
    }

    /// <summary>The phone's storage for this app: preferences.json and the cache folder.</summary>
    public string Folder { get; }

    public static void Main(string[] args)
    {
        var folder = Environment.GetEnvironmentVariable("MOBI_DEVICE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixroto-mobi-device");
        using var device = new PhoneDevice(folder);
        Console.WriteLine(device.Boot());
        string? line;
        while ((line = Console.ReadLine()) is not null && line.Trim() != "quit")
        {
            if (line.Trim().Length > 0)
                Console.WriteLine(device.Run(line));
        }
    }

    /// <summary>Starts the app as Android does: the application, then the launcher activity.</summary>
    public string Boot()
    {
        Current = this;
        ui.Invoke(() =>
        {
            DispatcherProvider.SetCurrent(ui);
            SetEssential(typeof(Preferences), "SetDefault", new DevicePreferences(Path.Combine(Folder, "preferences.json")));
            SetEssential(typeof(FileSystem), "SetCurrent", new DeviceFileSystem(Folder));
            SetEssential(typeof(AppInfo), "SetCurrent", new DeviceAppInfo());
            var application = new MainApplication(IntPtr.Zero, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            var context = new DeviceContext(application.Services, ShowAlert);
            new MainActivity().OnCreate(context);
            window = Microsoft.Maui.Controls.Application.Current!.Windows[0];
            return 0;
        });
        return Settle();
    }

    /// <summary>
    /// Runs one typed command and returns what the screen shows after it. The text to type is
    /// kept as written after "= ", spaces included.
    /// </summary>
    public string Run(string line)
    {
        line = line.TrimStart();
        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line[..space];
        var arg = space < 0 ? "" : line[(space + 1)..];
        switch (verb)
        {
            case "type" when arg.Contains('='):
                var eq = arg.IndexOf('=');
                var text = arg[(eq + 1)..];
                return Type(arg[..eq].Trim(), text.StartsWith(' ') ? text[1..] : text);
            case "enter": return Enter(arg.Trim());
            case "tap": return Tap(arg.Trim());
            case "alert": return Alert(arg.Trim());
            case "back": return Back();
            default: return $"unknown command: {line}";
        }
    }

    public string Type(string placeholder, string text) =>
        Act(() => FindEntry(placeholder) is { } entry ? () => entry.Text = text : null, $"no entry: {placeholder}");

    public string Enter(string placeholder) =>
        Act(() => FindEntry(placeholder) is { } entry ? () => ((IEntry)entry).Completed() : null, $"no entry: {placeholder}");

    /// <summary>
    /// Taps the button, tappable view or tab with that text: the exact text, else the one that
    /// contains it; "text #2" picks the second of several.
    /// </summary>
    public string Tap(string text)
    {
        int? nth = null;
        var hash = text.LastIndexOf(" #", StringComparison.Ordinal);
        if (hash > 0 && int.TryParse(text[(hash + 2)..], out var n))
            (text, nth) = (text[..hash], n);
        string? refusal = null;
        var result = Act(() =>
        {
            var targets = Walk().Targets;
            var exact = targets.Where(t => t.Text == text).ToList();
            var matches = exact.Count > 0 ? exact : targets.Where(t => t.Text.Contains(text, StringComparison.Ordinal)).ToList();
            if (matches.Count > 1 && nth is null) refusal = $"{matches.Count} targets match «{text}»: add #N";
            else if (matches.ElementAtOrDefault((nth ?? 1) - 1) is { } target)
            {
                if (target.Tap is null) refusal = $"«{target.Text}» is disabled";
                return target.Tap;
            }
            return null;
        }, $"no target: {text}");
        return refusal ?? result;
    }

    public string Alert(string button)
    {
        if (alert is not { } open) return "no alert is open";
        bool answer;
        if (button == open.Args.Accept) answer = true;
        else if (button == open.Args.Cancel) answer = false;
        else return $"the alert has no button «{button}»";
        alert = null;
        ui.Invoke(() => open.Answer.TrySetResult(answer));
        return Settle();
    }

    /// <summary>Android's back key: closes the top modal page.</summary>
    public string Back() =>
        Act(() => window!.Navigation.ModalStack.Count > 0 ? () => window.Navigation.PopModalAsync() : null, "nothing to close");

    /// <summary>What is on the screen now, with anything the phone showed since the last look.</summary>
    public string Screen()
    {
        var screen = ui.Invoke(() => Walk().Text);
        lock (notices)
        {
            var text = string.Concat(notices.Select(n => n + "\n")) + screen;
            notices.Clear();
            return text;
        }
    }

    public void Notify(string line)
    {
        lock (notices) notices.Add(line);
    }

    public void Dispose()
    {
        ui.Dispose();
        if (Current == this) Current = null;
    }

    /// <summary>
    /// Finds the action on the UI thread; runs it there and prints the settled screen, or prints
    /// the one line that says why nothing was done.
    /// </summary>
    private string Act(Func<Action?> find, string missing)
    {
        if (alert is { } open) return $"an alert is open: {open.Args.Title}";
        var done = ui.Invoke(() =>
        {
            var action = find();
            action?.Invoke();
            return action is not null;
        });
        return done ? Settle() : missing;
    }

    private Entry? FindEntry(string placeholder) =>
        Walk().Entries.FirstOrDefault(e => e.Placeholder?.StartsWith(placeholder, StringComparison.Ordinal) == true);

    /// <summary>Waits until the app is idle, giving each page that came on screen its handler.</summary>
    private string Settle()
    {
        do ui.WaitIdle();
        while (ui.Invoke(AttachHandlers));
        return Screen();
    }

    private bool AttachHandlers()
    {
        var attached = false;
        foreach (var page in OnScreenPages().Where(p => p.Handler is null))
        {
            page.Handler = new ScreenHandler(window!.Handler!.MauiContext!);
            attached = true;
        }
        return attached;
    }

    private IEnumerable<Page> OnScreenPages()
    {
        if (window?.Page is null) yield break;
        foreach (var page in window.Navigation.ModalStack.Prepend(window.Page))
        {
            yield return page;
            if (page is Shell { CurrentPage: { } shellPage }) yield return shellPage;
            if (page is NavigationPage { CurrentPage: { } navPage }) yield return navPage;
        }
    }

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var answer = new TaskCompletionSource<bool>();
        alert = (args, answer);
        return answer.Task;
    }

    private static void SetEssential(Type facade, string method, object implementation) =>
        facade.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    private sealed record Target(string Text, Action? Tap);

    private sealed record Reading(string Text, List<Target> Targets, List<Entry> Entries);

    /// <summary>Reads the screen: the top page's visible texts, entries, buttons and tappable views.</summary>
    private Reading Walk()
    {
        var text = new StringBuilder();
        var targets = new List<Target>();
        var entries = new List<Entry>();
        var modal = window?.Navigation.ModalStack.LastOrDefault();
        var page = OnScreenPages().LastOrDefault(p => p is not Shell and not NavigationPage) ?? window?.Page;
        if (page is null) return new Reading("(blank screen)", targets, entries);
        text.Append($"== {page.GetType().Name}");
        if (modal is not null && !string.IsNullOrEmpty(page.Title)) text.Append($": {page.Title}");
        text.AppendLine(" ==");
        if (page is ContentPage { Content: { } content }) Read(content, text, targets, entries);

        if (modal is null && window!.Page is Shell { CurrentItem: { } bar })
        {
            text.Append("tabs:");
            foreach (var section in bar.Items)
            {
                var current = section == bar.CurrentItem;
                text.Append(current ? $" [{section.Title}]" : $" {section.Title}");
                targets.Add(new Target(section.Title, () => bar.CurrentItem = section));
            }
            text.AppendLine();
        }
        if (alert is { } open)
        {
            text.AppendLine($"-- alert: {open.Args.Title} --");
            text.AppendLine(open.Args.Message);
            text.AppendLine(open.Args.Accept is null ? $"({open.Args.Cancel})" : $"({open.Args.Accept}) ({open.Args.Cancel})");
        }
        return new Reading(text.ToString().TrimEnd(), targets, entries);
    }

    private static void Read(Element element, StringBuilder text, List<Target> targets, List<Entry> entries)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label:
                var shown = LabelText(label);
                if (shown.Length > 0) text.AppendLine(shown);
                return;
            case Entry entry:
                entries.Add(entry);
                var value = entry.IsPassword ? new string('•', entry.Text?.Length ?? 0) : entry.Text;
                text.AppendLine($"[{entry.Placeholder}: {value}]");
                return;
            case Button button:
                var name = button.FontFamily == "MaterialIcons" ? GlyphName(button.Text) : button.Text;
                text.AppendLine(button.IsEnabled ? $"({name})" : $"({name}) (disabled)");
                targets.Add(new Target(name, button.IsEnabled ? ((IButton)button).Clicked : null));
                return;
            case ProgressBar bar:
                text.AppendLine($"[progress {bar.Progress:0%}]");
                return;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap:
                var inner = new StringBuilder();
                foreach (var child in ((IVisualTreeElement)view).GetVisualChildren().OfType<Element>())
                    Read(child, inner, [], []);
                var caption = string.Join(" ", inner.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                text.AppendLine($"<{caption}>");
                targets.Add(new Target(caption, () => SendTapped.Invoke(tap, [view, null])));
                return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Read(child, text, targets, entries);
    }

    private static readonly MethodInfo SendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static string LabelText(Label label)
    {
        if (label.FontFamily == "MaterialIcons") return "";
        var text = label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text;
        return text?.Trim() ?? "";
    }

    /// <summary>A glyph-only button is named after the app's own icon table.</summary>
    private static string GlyphName(string glyph) =>
        typeof(Icons).GetFields().FirstOrDefault(f => f.IsLiteral && (string?)f.GetRawConstantValue() == glyph)?.Name
        ?? string.Concat(glyph.Select(c => $"U+{(int)c:X4}"));

    /// <summary>The context that the window and pages get: the app's services plus the alert dialog.</summary>
    private sealed class DeviceContext(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert)
        : IMauiContext, IKeyedServiceProvider
    {
        private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        public IServiceProvider Services => this;
        public IMauiHandlersFactory Handlers => services.GetRequiredService<IMauiHandlersFactory>();
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey is AlertKey && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? alert
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No keyed service {serviceType} «{serviceKey}».");
    }

    /// <summary>The minimal handler a window or page needs to count as on screen.</summary>
    internal sealed class ScreenHandler(IMauiContext context) : IViewHandler
    {
        /// <summary>
        /// No native view stands behind this handler, whereas MAUI's Android handlers create an
        /// Android view for each element they handle.
        /// </summary>
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public IMauiContext? MauiContext { get; private set; } = context;
        public bool HasContainer { get; set; }
        public object? ContainerView => null;
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        /// <summary>
        /// Property changes are dropped here, whereas MAUI's handlers map each changed property
        /// onto the native view.
        /// </summary>
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        /// <summary>
        /// Every element measures as zero size here, and arranging does nothing, unlike MAUI's
        /// handlers, which measure and lay out their native views.
        /// </summary>
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }

        public void DisconnectHandler()
        {
            var view = VirtualView;
            VirtualView = null;
            if (view is Element element && element.Handler == this) element.Handler = null;
        }
    }

    /// <summary>Preferences kept in a JSON file, so a session survives a restart.</summary>
    private sealed class DevicePreferences(string path) : IPreferences
    {
        private readonly Dictionary<string, JsonElement> values =
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? [] : [];

        public bool ContainsKey(string key, string? sharedName = null) => values.ContainsKey(Key(key, sharedName));

        public void Remove(string key, string? sharedName = null)
        {
            values.Remove(Key(key, sharedName));
            Save();
        }

        public void Clear(string? sharedName = null)
        {
            foreach (var key in values.Keys.Where(k => k.StartsWith(Key("", sharedName), StringComparison.Ordinal)).ToList())
                values.Remove(key);
            Save();
        }

        /// <summary>
        /// Any value that JSON can serialize is stored here, and a null value removes the key;
        /// MAUI's Preferences accept only a fixed set of simple types and throw
        /// NotSupportedException for others.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null)
        {
            if (value is null) values.Remove(Key(key, sharedName));
            else values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value);
            Save();
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            values.TryGetValue(Key(key, sharedName), out var value) ? value.Deserialize<T>() ?? defaultValue : defaultValue;

        private static string Key(string key, string? sharedName) => $"{sharedName}/{key}";

        private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(values));
    }

    private sealed class DeviceFileSystem(string folder) : IFileSystem
    {
        public string CacheDirectory => Path.Combine(folder, "cache");
        public string AppDataDirectory => Path.Combine(folder, "files");
        /// <summary>
        /// Package files are read from the program's output folder here, whereas MAUI on Android
        /// reads them from the assets in the app package.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>The installed package: its version is the app project's Version.</summary>
    private sealed class DeviceAppInfo : IAppInfo
    {
        /// <summary>
        /// The package name and app name are fixed here; MAUI's AppInfo reads them from the
        /// installed package.
        /// </summary>
        public string PackageName => "com.ixroto.mobi";
        public string Name => "IXROTO MOBI";
        /// <summary>
        /// The version comes from the assembly that holds App, so BuildString is that version's
        /// revision number; on Android, MAUI takes VersionString and BuildString from the package's
        /// version name and version code.
        /// </summary>
        public Version Version => typeof(App).Assembly.GetName().Version!;
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Revision.ToString();
        /// <summary>
        /// Always Light and left-to-right here, while MAUI's AppInfo reports the system's current
        /// theme and the device's layout direction.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        /// <summary>
        /// Only a notice line appears in the next screen readout, whereas MAUI on Android opens the
        /// system settings page for the app.
        /// </summary>
        public void ShowSettingsUI() => Current?.Notify("Android: app settings opened");
    }

    /// <summary>
    /// The phone's one UI thread: a queue of work with its SynchronizationContext, serving as MAUI's
    /// dispatcher. It is idle when nothing is queued here or on the thread pool, no HTTP request is
    /// open and half a second has passed quietly.
    /// </summary>
    private sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider, IDisposable
    {
        private readonly BlockingCollection<Action> queue = new();
        private readonly Thread thread;
        private int pending;
        private bool stopped;
        private long lastWork = Environment.TickCount64;

        public UiThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public event Action<Exception>? Crashed;

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

        public bool Dispatch(Action action)
        {
            Interlocked.Increment(ref pending);
            queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Interlocked.Increment(ref pending);
            Task.Delay(delay).ContinueWith(_ => queue.Add(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer(this);

        public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });

        public override SynchronizationContext CreateCopy() => this;

        public T Invoke<T>(Func<T> work)
        {
            if (!IsDispatchRequired) return work();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatch(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action work) => Invoke(() => { work(); return 0; });

        /// <summary>Waits for the app to go idle, for 30 seconds at the most.</summary>
        public void WaitIdle()
        {
            var deadline = Environment.TickCount64 + 30_000;
            while (Environment.TickCount64 < deadline)
            {
                Thread.Sleep(50);
                var quiet = Math.Min(Environment.TickCount64 - lastWork, Environment.TickCount64 - HttpWatch.LastChange);
                if (Volatile.Read(ref pending) == 0 && ThreadPool.PendingWorkItemCount == 0 && HttpWatch.Open == 0 && quiet >= 500) return;
            }
        }

        /// <summary>Stops the loop; work posted later, such as an answer still on its way, is never run.</summary>
        public void Dispose() => Dispatch(() => stopped = true);

        private void Loop()
        {
            SetSynchronizationContext(this);
            while (!stopped)
            {
                var work = queue.Take();
                try { work(); }
                catch (Exception ex) { Crashed?.Invoke(ex); }
                finally
                {
                    lastWork = Environment.TickCount64;
                    Interlocked.Decrement(ref pending);
                }
            }
        }
    }

    private sealed class UiTimer(IDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>Counts the app's open HTTP requests, so the device waits for their answers.</summary>
    private sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        private static int open;
        private static long lastChange;
        private static IDisposable? subscription;

        public static void Start() => subscription ??= DiagnosticListener.AllListeners.Subscribe(new HttpWatch());

        public static int Open => Volatile.Read(ref open);
        public static long LastChange => Volatile.Read(ref lastChange);

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref open);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref open);
            else return;
            lastChange = Environment.TickCount64;
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
