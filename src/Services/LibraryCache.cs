using System.IO;
using System.Text.Json;
using Iptv.Infrastructure;
using Iptv.Models;

namespace Iptv.Services;

/// <summary>The last fetched Library of each subscription, one JSON file each, so the program can
/// show a list at start without a connection.</summary>
public static class LibraryCache
{
    private static string FileOf(string subscriptionId) => Path.Combine(AppPaths.LibraryCache, subscriptionId + ".json");

    public static Task<Library?> LoadAsync(string subscriptionId) => Task.Run(async () =>
    {
        try
        {
            await using var stream = File.OpenRead(FileOf(subscriptionId));
            return await JsonSerializer.DeserializeAsync<Library>(stream);
        }
        catch
        {
            return null;    // none yet, or unreadable
        }
    });

    public static Task SaveAsync(Library library) => Task.Run(() =>
    {
        try { DataStore.WriteAtomic(FileOf(library.SubscriptionId), s => JsonSerializer.Serialize(s, library)); }
        catch (Exception ex) { Log.Info("Listan kunde inte sparas: " + ex.Message); }
    });

    public static void Delete(string subscriptionId)
    {
        try { File.Delete(FileOf(subscriptionId)); } catch { }
    }
}
