// Stand-in for Xamarin.Essentials, the device: a phone of 1080x1920 px at density 3, vibration and
// links printed, the main thread and the file picker handed over by the platform stand-in.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public struct DisplayInfo
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Density { get; set; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo { Width = 1080, Height = 1920, Density = 3 };
    }

    public static class AppInfo
    {
        public static string VersionString => "1.0";
        public static string BuildString => "1";
    }

    public static class DeviceInfo
    {
        public static string VersionString => Environment.OSVersion.VersionString;
    }

    public static class Vibration
    {
        public static void Vibrate() => Vibrate(500);
        public static void Vibrate(double duration) => Console.WriteLine($"(vibrates {duration} ms)");
    }

    public static class MainThread
    {
        /// <summary>The platform's main loop; set by the platform stand-in.</summary>
        public static SynchronizationContext Context { get; set; }

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (Context == null) action();
            else Context.Post(_ => action(), null);
        }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }
        public static PickOptions Images => new PickOptions { PickerTitle = "image" };
    }

    public class FileResult
    {
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
        public FileResult(string fullPath) { FullPath = fullPath; }
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class FilePicker
    {
        /// <summary>Asks the user for a path; set by the platform stand-in. Null or empty: cancelled.</summary>
        public static Func<PickOptions, Task<string>> PathProvider { get; set; }

        public static async Task<FileResult> PickAsync(PickOptions options = null)
        {
            if (PathProvider == null) throw new FeatureNotSupportedException();
            var path = await PathProvider(options);
            return string.IsNullOrEmpty(path) ? null : new FileResult(path);
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine("(opens " + uri + ")");
            return Task.CompletedTask;
        }
        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }
}
