using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Iptv.Services;

/// <summary>A newer version named by the update manifest.</summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    /// <summary>Release notes, markdown-like.</summary>
    public string Notes { get; init; } = "";
    public string PageUrl { get; init; } = "";
    public string InstallerUrl { get; init; } = "";
    /// <summary>The installer's SHA-256, in hex, as the manifest gives it.</summary>
    public string Sha256 { get; init; } = "";
}

/// <summary>Looks for a new version in the update manifest, downloads the installer and runs it.</summary>
public static class Updater
{
    private const string DefaultManifest = "https://updates.example/program/iptv/update.json";

    /// <summary>The newer version that the manifest names, or null. Throws when the manifest can't be read.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var setting = AppState.Current.Settings.UpdateUrl.Trim();
        var manifest = new Uri(setting.Length > 0 ? setting : DefaultManifest);
        using var doc = JsonDocument.Parse(await Http.Client.GetStringAsync(manifest));
        var root = doc.RootElement;
        var version = root.NonEmpty("version") ?? throw new InvalidDataException("Uppdateringsfilen saknar version.");
        if (!IsNewer(version, AppInfo.Version))
            return null;
        return new UpdateInfo
        {
            Version = version,
            Notes = root.Str("notes") ?? "",
            PageUrl = Resolve(manifest, root.NonEmpty("page")),
            InstallerUrl = Resolve(manifest, root.NonEmpty("installer")),
            Sha256 = root.NonEmpty("sha256") ?? "",
        };
    }

    private static bool IsNewer(string offered, string current) =>
        System.Version.TryParse(offered, out var a) && System.Version.TryParse(current, out var b)
            ? a > b
            : offered != current;

    /// <summary>Relative addresses are read against the manifest's own address.</summary>
    private static string Resolve(Uri manifest, string? address) =>
        address == null ? "" : new Uri(manifest, address).AbsoluteUri;

    /// <summary>Downloads the installer to a temporary file, reporting how much has come; returns its path
    /// once its SHA-256 is the manifest's, else deletes it and throws.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<(double Percent, string Status)> progress)
    {
        if (info.InstallerUrl.Length == 0)
            throw new InvalidDataException("Uppdateringsfilen anger ingen installationsfil.");
        if (info.Sha256.Length == 0)
            throw new InvalidDataException("Uppdateringsfilen anger ingen kontrollsumma för installationsfilen.");
        using var response = await Http.Client.GetAsync(info.InstallerUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        var name = Path.GetFileName(new Uri(info.InstallerUrl).LocalPath);
        var path = Path.Combine(Path.GetTempPath(), name.Length > 0 ? name : $"IPTV-Player-{info.Version}-setup.exe");

        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, n));
                hash.AppendData(buffer, 0, n);
                done += n;
                var percent = total > 0 ? done * 100.0 / total : 0;
                progress.Report((percent, total > 0
                    ? $"Laddar ner … {Mb(done)} av {Mb(total)}"
                    : $"Laddar ner … {Mb(done)}"));
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                target.Close();
                File.Delete(path);
                throw new InvalidDataException("Installationsfilen stämmer inte med uppdateringsfilens kontrollsumma.");
            }
        }
        progress.Report((100, "Nedladdningen är klar."));
        return path;
    }

    private static string Mb(long bytes) => $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>Starts the downloaded installer and ends the program.</summary>
    public static void InstallAndExit(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }
}
