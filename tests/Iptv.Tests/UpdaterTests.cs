/*
 * Tests Updater against the update manifest and installer served by the local test server.
 * CheckAsync must return the offered version, return null when it equals AppInfo.Version, and
 * throw when the server cannot be reached. DownloadAsync must report rising progress up to 100 and
 * reject a file whose SHA-256 does not match.
 */
using System.IO;
using System.Net.Http;
using Iptv.Services;

namespace Iptv.Tests;

public class UpdaterTests
{
    private static XtreamServer.UpdateInfo Offered => TestSetup.Server.Catalog.Update;

    [Fact]
    public async Task The_manifest_offers_a_newer_version_and_nothing_for_our_own()
    {
        var state = TestSetup.Fresh();
        state.Settings.UpdateUrl = TestSetup.Server.BaseUrl + "/update.json";

        var info = await Updater.CheckAsync();
        Assert.Equal((Offered.Version, Offered.Notes), (info!.Version, info.Notes));
        Assert.Equal(TestSetup.Server.BaseUrl + "/notes.html", info.PageUrl);

        var offered = Offered.Version;
        // The shared catalog is changed for one check and restored in finally, so later tests see
        // the original version.
        Offered.Version = AppInfo.Version;
        try { Assert.Null(await Updater.CheckAsync()); }
        finally { Offered.Version = offered; }

        state.Settings.UpdateUrl = TestSetup.DeadServer() + "/update.json";
        await Assert.ThrowsAsync<HttpRequestException>(Updater.CheckAsync);
    }

    [Fact]
    public async Task The_installer_is_downloaded_with_progress_up_to_100()
    {
        TestSetup.Fresh().Settings.UpdateUrl = TestSetup.Server.BaseUrl + "/update.json";
        var reports = new Reports<(double Percent, string Status)>();

        var info = (await Updater.CheckAsync())!;
        var path = await Updater.DownloadAsync(info, reports);

        Assert.Equal(Offered.InstallerSize, new FileInfo(path).Length);
        Assert.Equal(100, reports[^1].Percent);
        // Comparing the percentages with their sorted order proves they never go down.
        Assert.Equal(reports.Select(r => r.Percent).Order(), reports.Select(r => r.Percent));
        Assert.Contains(" av ", reports[^2].Status);
        File.Delete(path);

        // With a Sha256 that does not match the downloaded bytes, DownloadAsync must throw
        // InvalidDataException and leave no file at the earlier path.
        var tampered = new UpdateInfo { Version = info.Version, InstallerUrl = info.InstallerUrl, Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(tampered, reports));
        Assert.False(File.Exists(path));
    }
}
