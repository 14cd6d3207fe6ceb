using System.IO;
using Iptv.Infrastructure;

namespace Iptv.Services;

/// <summary>A plain text log under the local app folder, one line per event with date and time.
/// Safe to call from any thread; a failed write is dropped.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(AppPaths.Local, "iptv.log");

    public static void Info(string text)
    {
        lock (Gate)
        {
            try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}"); }
            catch { }
        }
    }
}
