using ZalbeVia.Config.Services;
using ZalbeVia.Config.Stubs;

namespace ZalbeVia.Config.Tests;

public class PackageJobTests
{
    [Fact]
    public async Task VersionCheckReadsTheStablePointer()
    {
        using var http = new HttpClient(new ReleaseServer("7.16.2"));
        Assert.Equal("7.16.2", await new RouterOsReleaseClient(http).Latest());
        using var old = new HttpClient(new ReleaseServer("6.49.10"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new RouterOsReleaseClient(old).Latest());
    }

    [Fact]
    public async Task InstallDownloadsOnceThenUploadsAndReboots()
    {
        using var router = new RouterStandIn();
        using var connection = router.Connect();
        using var http = new HttpClient(new ReleaseServer("7.16.2"));
        var cache = Directory.CreateTempSubdirectory("packages-").FullName;
        try
        {
            // MainWindow.Install's join.
            var version = await new RouterOsReleaseClient(http).Latest();
            var name = $"routeros-{version}-{connection.Checked(":put [/system resource get architecture-name]")}.npk";
            var uri = new Uri($"https://download.mikrotik.com/routeros/{version}/{name}");
            var downloader = new RouterOsPackageDownloader(http);
            var log = new List<string>();
            var bytes = await downloader.DownloadCached(uri, (_, _) => { }, log.Add, default, cache);
            Assert.Equal(["Downloading routeros-7.16.2-arm64.npk...", "Package saved for reuse on other routers."], log);
            log.Clear();
            Assert.Equal(bytes, await downloader.DownloadCached(uri, (_, _) => { }, log.Add, default, cache));
            Assert.Equal(["Using saved package: routeros-7.16.2-arm64.npk"], log);
            log.Clear();
            File.WriteAllBytes(Directory.GetFiles(cache, "package.npk", SearchOption.AllDirectories).Single(), new byte[2048]);
            Assert.Equal(bytes, await downloader.DownloadCached(uri, (_, _) => { }, log.Add, default, cache));
            Assert.Equal("Saved package is incomplete or damaged; downloading again.", log[0]);
            // A text answer, such as an error page, is no package.
            await Assert.ThrowsAsync<IOException>(() => downloader.Download(RouterOsReleaseClient.StableEndpoint, (_, _) => { }));
            connection.UploadPackage(name, bytes);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(router.Files, name)));
            connection.Checked(":execute {/system reboot}");
        }
        finally { Directory.Delete(cache, true); }
    }
}
