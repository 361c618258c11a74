// Stand-in for the AutoUpdater.NET library (namespace AutoUpdaterDotNET), which NuGet does not serve here.
// Only what App.xaml.cs and App.Startup.cs call: it fetches the update XML, compares its version with the
// running assembly's and raises CheckForUpdateEvent; DownloadUpdate fetches the installer and starts it.
// It shows no dialogs of its own; the app's CheckForUpdateEvent handler does the prompting.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

public sealed class UpdateInfoEventArgs : EventArgs
{
    public Exception? Error { get; init; }
    public bool IsUpdateAvailable { get; init; }
    public string? DownloadURL { get; init; }
}

public static class AutoUpdater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string? AppTitle { get; set; }
    public static bool RunUpdateAsAdmin { get; set; }
    public static bool ShowRemindLaterButton { get; set; } = true;
    public static bool Synchronous { get; set; }

    public static event Action<UpdateInfoEventArgs>? CheckForUpdateEvent;

    /// <summary>
    /// The awaits keep the caller's synchronization context, so the event is raised on the calling (UI) thread.
    /// </summary>
    public static async void Start(string url)
    {
        UpdateInfoEventArgs args;
        try
        {
            var xml = await Http.GetStringAsync(url);
            var item = XDocument.Parse(xml).Root!.DescendantsAndSelf("item").First();
            var version = Version.Parse(item.Element("version")!.Value.Trim());
            var running = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            args = new()
            {
                DownloadURL = item.Element("url")!.Value.Trim(),
                IsUpdateAvailable = version > running
            };
        }
        catch (Exception ex)
        {
            args = new() { Error = ex };
        }

        CheckForUpdateEvent?.Invoke(args);
    }

    public static bool DownloadUpdate(UpdateInfoEventArgs args)
    {
        var uri = new Uri(args.DownloadURL!);
        var fileName = Path.GetFileName(uri.LocalPath);
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "update.exe" : fileName);

        // Blocks until the file is there: the caller restarts into the installer right after.
        var bytes = Task.Run(() => Http.GetByteArrayAsync(uri)).GetAwaiter().GetResult();
        File.WriteAllBytes(path, bytes);

        var start = new ProcessStartInfo(path) { UseShellExecute = true };
        if (RunUpdateAsAdmin)
            start.Verb = "runas";
        Process.Start(start);
        return true;
    }
}
