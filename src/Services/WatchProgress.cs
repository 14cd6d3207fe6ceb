using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Iptv.Infrastructure;
using Iptv.Models;

namespace Iptv.Services;

/// <summary>
/// Where the user is in each movie and episode, which episode of a series is the current one, and
/// the subtitle chosen per movie or series. Kept in a JSON file, read on first use.
/// </summary>
public static class WatchProgress
{
    public sealed class Entry
    {
        public long PositionMs { get; set; }
        public long LengthMs { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>Series only: the current episode.</summary>
        public string? EpisodeId { get; set; }
        /// <summary>null: nothing chosen; "": subtitles off.</summary>
        public string? Subtitle { get; set; }

        [JsonIgnore] public double Fraction => LengthMs > 0 ? Math.Clamp((double)PositionMs / LengthMs, 0, 1) : 0;
        /// <summary>Watched to the end (the credits may be left).</summary>
        [JsonIgnore] public bool Finished => LengthMs > 0 && Fraction >= FinishedAt;
        [JsonIgnore] public bool CanResume => PositionMs >= MinResumeMs && !Finished;
    }

    private const double FinishedAt = 0.95;
    private const long MinResumeMs = 30_000;                          // less than this is "only just begun"
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);
    private static readonly string FilePath = Path.Combine(AppPaths.Roaming, "progress.json");
    private static readonly object Gate = new();
    private static Dictionary<string, Entry>? _entries;
    private static bool _dirty;
    private static DateTime _savedAt;

    public static event Action? Changed;

    // The subscription is part of every key: two providers' items may have the same id.
    private static string Scope => AppState.Current.Library.SubscriptionId;
    public static string MovieKey(MediaItem movie) => $"{Scope}:movie:{movie.Id}";
    public static string SeriesKey(MediaItem series) => $"{Scope}:series:{series.Id}";
    public static string EpisodeKey(MediaItem series, Episode episode) => $"{Scope}:series:{series.Id}:{episode.Id}";

    public static Entry? Get(string key)
    {
        lock (Gate)
            return Entries.GetValueOrDefault(key);
    }

    /// <summary>Milliseconds to resume from; 0 when there is nothing to resume.</summary>
    public static long ResumePosition(string key) => Get(key) is { CanResume: true } e ? e.PositionMs : 0;

    public static void Report(string key, long positionMs, long lengthMs, MediaItem? series, Episode? episode)
    {
        lock (Gate)
        {
            var e = Touch(key);
            e.PositionMs = positionMs;
            if (lengthMs > 0) e.LengthMs = lengthMs;
            if (series != null && episode != null)
                Touch(SeriesKey(series)).EpisodeId = episode.Id;
            if (DateTime.Now - _savedAt > SaveEvery)
                Save();
        }
        Changed?.Invoke();
    }

    public static void SetCurrentEpisode(MediaItem series, Episode episode)
    {
        lock (Gate)
            Touch(SeriesKey(series)).EpisodeId = episode.Id;
        Changed?.Invoke();
    }

    public static void Reset(string key)
    {
        lock (Gate)
            Touch(key).PositionMs = 0;
        Changed?.Invoke();
    }

    public static string? GetSubtitle(string key) => Get(key)?.Subtitle;

    public static void SetSubtitle(string key, string name)
    {
        lock (Gate)
            Touch(key).Subtitle = name;
    }

    /// <summary>Writes what has changed to disk.</summary>
    public static void Commit()
    {
        lock (Gate)
            if (_dirty) Save();
    }

    private static Dictionary<string, Entry> Entries => _entries ??= Read();

    private static Entry Touch(string key)
    {
        if (!Entries.TryGetValue(key, out var e))
            Entries[key] = e = new Entry();
        e.UpdatedAt = DateTime.Now;
        _dirty = true;
        return e;
    }

    private static Dictionary<string, Entry> Read()
    {
        try
        {
            using var stream = File.OpenRead(FilePath);
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(stream) ?? new();
        }
        catch
        {
            return new();                                             // nothing watched yet
        }
    }

    private static void Save()
    {
        try
        {
            DataStore.WriteAtomic(FilePath, s => JsonSerializer.Serialize(s, Entries));
            _dirty = false;
            _savedAt = DateTime.Now;
        }
        catch (Exception ex)
        {
            Log.Info("Tittarläget kunde inte sparas: " + ex.Message);
        }
    }
}
