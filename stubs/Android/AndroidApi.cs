// Stand-in for the Android API (Mono.Android, AndroidX) that the app names: no Android workload can
// be installed here. Only the members that MainActivity.cs, Resource.Designer.cs and
// MobiUpdater.Install use; StartActivity shows on the device stand-in what the phone would open.

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    public class Activity : Android.Content.Context
    {
    }

    public class Application : Android.Content.Context
    {
        /// <summary>The application's context, set when Android creates the application.</summary>
        public static Android.Content.Context Context { get; internal set; } = null!;
    }
}

namespace Android.Content
{
    public class Context
    {
        public string PackageName => Microsoft.Maui.ApplicationModel.AppInfo.Current.PackageName;

        /// <summary>The phone opens the activity for the intent; the device shows the request.</summary>
        public void StartActivity(Intent intent) =>
            Ixroto.Mobi.Device.PhoneDevice.Current?.Notify($"Android: startActivity {intent.Action} {intent.Data} {intent.Type} flags={intent.Flags}");
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action) => Action = action;

        public string Action { get; }
        public Android.Net.Uri? Data { get; private set; }
        public string? Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri? data, string? type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewTask = 0x10000000,
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        SingleTop = 1,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        private readonly string text;

        private Uri(string text) => this.text = text;

        public static Uri Parse(string text) => new(text);

        public override string ToString() => text;
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = path;

        public string AbsolutePath { get; }
    }
}

namespace AndroidX.Core.Content
{
    public static class FileProvider
    {
        /// <summary>
        /// A content:// URI for a file that the provider with that authority shares; its cache
        /// files are shared under the path "cache".
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
        {
            var cache = Microsoft.Maui.Storage.FileSystem.CacheDirectory;
            var relative = System.IO.Path.GetRelativePath(cache, file.AbsolutePath);
            if (relative.StartsWith("..", StringComparison.Ordinal) || System.IO.Path.IsPathRooted(relative))
                throw new ArgumentException($"Failed to find configured root that contains {file.AbsolutePath}");
            return Android.Net.Uri.Parse($"content://{authority}/cache/{Uri.EscapeDataString(relative).Replace("%2F", "/")}");
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The resource ids that Android's build generates; the app looks none up.</summary>
    public class ResourceConstant
    {
    }
}
