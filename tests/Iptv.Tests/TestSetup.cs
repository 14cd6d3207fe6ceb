using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]   // AppState.Current is one shared object

namespace Iptv.Tests;

internal static class TestSetup
{
    /// <summary>The program keeps its files in the user's folders: point them at a fresh folder first.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        // A new folder per run so no earlier run's files leak in; this runs before any test
        // touches AppPaths.
        var root = Path.Combine(Path.GetTempPath(), "iptv-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }

    /// <summary>
    /// Lazy starts one server for the whole run, and only once a test first needs it.
    /// </summary>
    private static readonly Lazy<XtreamServer.Server> LazyServer = new(() => XtreamServer.Server.Start());

    /// <summary>The Xtream stand-in, started once for the run.</summary>
    public static XtreamServer.Server Server => LazyServer.Value;

    public const string User = "demo", Pass = "demo123";

    public static string M3uLink => $"{Server.BaseUrl}/get.php?username={User}&password={Pass}&type=m3u_plus";

    /// <summary>A start with no saved data: no subscriptions, no cached lists.</summary>
    public static AppState Fresh()
    {
        // File.Delete does not throw when the file is already gone.
        File.Delete(AppPaths.DataFile);
        foreach (var file in Directory.GetFiles(AppPaths.LibraryCache))
            File.Delete(file);
        // Load drops whatever the shared AppState.Current held from the previous test.
        AppState.Current.Load();
        return AppState.Current;
    }

    /// <summary>Saved data holding these subscriptions, read as the program does at start.</summary>
    public static AppState StartWith(params Subscription[] subs)
    {
        Fresh();
        // Written to disk before Load so the subscriptions are read the way the program reads them
        // at start.
        DataStore.Save(new AppData { Subscriptions = subs.ToList() });
        AppState.Current.Load();
        return AppState.Current;
    }

    public static Subscription Xtream(string pass = Pass, string? server = null) => new()
    {
        Name = "Demo", Type = SourceType.Xtream, Server = server ?? Server.BaseUrl, Username = User, Password = pass,
    };

    public static Subscription M3u(string link) => new() { Name = "Lista", Type = SourceType.M3u, M3uUrl = link };

    /// <summary>An address on this machine where nothing listens.</summary>
    public static string DeadServer()
    {
        // Port 0 lets the system pick a free port; once the listener stops, nothing is listening
        // there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }
}

internal static class Wait
{
    /// <summary>Waits for what the program does in the background (a cache write, a switch of subscription).</summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        // Up to 100 tries 100 ms apart, about ten seconds, then one last check that fails with
        // "timed out".
        for (var tries = 0; tries < 100 && !await condition(); tries++)
            await Task.Delay(100);
        Assert.True(await condition(), "timed out");
    }

    public static Task ForCache(string subscriptionId) =>
        Until(async () => await Iptv.Services.LibraryCache.LoadAsync(subscriptionId) != null);
}

/// <summary>Reports at once, on the caller's thread.</summary>
internal sealed class Reports<T> : List<T>, IProgress<T>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, nothing is posted to a synchronization context, so every report is
    /// already in the list when DownloadAsync returns.
    /// </summary>
    public void Report(T value) => Add(value);
}
