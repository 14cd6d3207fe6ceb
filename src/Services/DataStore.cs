using System.IO;
using System.Text.Json;
using Iptv.Infrastructure;
using Iptv.Models;

namespace Iptv.Services;

/// <summary>Settings and subscriptions in one JSON file (AppPaths.DataFile).</summary>
public static class DataStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppData Load()
    {
        if (!File.Exists(AppPaths.DataFile))
            return new AppData();
        using var stream = File.OpenRead(AppPaths.DataFile);
        return JsonSerializer.Deserialize<AppData>(stream, Options) ?? new AppData();
    }

    public static void Save(AppData data) =>
        WriteAtomic(AppPaths.DataFile, stream => JsonSerializer.Serialize(stream, data, Options));

    /// <summary>Writes to a temporary file beside the target and then moves it in place, so a stop
    /// during the write leaves either the old file or the new one.</summary>
    internal static void WriteAtomic(string path, Action<Stream> write)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temp))
                write(stream);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
