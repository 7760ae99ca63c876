using Renci.SshNet.Common;
using ZalbeVia.Config.Services;

namespace ZalbeVia.Config.Tests;

public class RouterConnectionTests(RouterStandIn router) : IClassFixture<RouterStandIn>
{
    [Fact]
    public void ConnectReadsTheRouterAsConnectClickDoes()
    {
        using var connection = router.Connect();
        Assert.Equal("MikroTik", connection.Checked(":put [/system identity get name]"));
        Assert.Equal("7.16.2 (stable)", connection.Checked(":put [/system resource get version]"));
        Assert.Equal(["ether1", "ether2", "ether3", "ether4", "ether5"], connection.Ports());
        Assert.False(connection.HasFlash());
        Directory.CreateDirectory(Path.Combine(router.Files, "flash"));
        try { Assert.True(connection.HasFlash()); }
        finally { Directory.Delete(Path.Combine(router.Files, "flash")); }
    }

    [Fact]
    public void ConnectRefusesAWrongPassword() =>
        Assert.Throws<SshAuthenticationException>(() => router.Connect("wrong"));

    [Fact]
    public void CheckedThrowsWhenTheRouterAnswersWithAnError()
    {
        using var connection = router.Connect();
        Assert.Throws<InvalidOperationException>(() => connection.Checked(":foreach i in=[/interface wireless find] do={ :put [/interface wireless get $i name]; }"));
    }

    [Fact]
    public void FilesLandOnTheRouter()
    {
        using var connection = router.Connect();
        byte[] page = "<html>$(link-login-only)</html>"u8.ToArray(), package = new byte[4096];
        Random.Shared.NextBytes(package);
        connection.UploadVerified("hotspot", "login.html", page);
        Assert.Equal(page, File.ReadAllBytes(Path.Combine(router.Files, "hotspot/login.html")));
        connection.UploadPackage("routeros-7.16.2-arm64.npk", package);
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(router.Files, "routeros-7.16.2-arm64.npk")));
        Assert.Throws<ArgumentException>(() => connection.UploadPackage("hotspot/routeros.npk", package));
        Assert.Throws<ArgumentException>(() => connection.UploadPackage("routeros.zip", package));
        var pem = connection.ExportRestCertificate();
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", pem);
        Assert.DoesNotContain("PRIVATE KEY", pem);
        Assert.Empty(Directory.GetFiles(router.Files, "*.crt"));
    }
}

public class RouterJobTests
{
    [Fact]
    public void EnableServicesSwitchesToAdvancedMode()
    {
        using var router = new RouterStandIn("home");
        using (var before = router.Connect())
        {
            Assert.True(DeviceModeSetup.IsRequired(before.Checked("/system device-mode print")));
            Assert.Equal("Enable Services to check MikroTik Internet.", Assert.Throws<InvalidOperationException>(() => RouterLoginChecks.VerifyInternet(before)).Message);
            before.Run(DeviceModeSetup.UpdateCommand, 60);
        }
        // EnsureAdvancedMode's reconnect.
        using var after = router.Connect();
        Assert.False(DeviceModeSetup.IsRequired(after.Checked("/system device-mode print")));
        RouterLoginChecks.VerifyInternet(after);
    }

    [Fact]
    public void RemovePasswordBlanksTheLoginPassword()
    {
        using var router = new RouterStandIn();
        using var connection = router.Connect();
        // RemovePassword_Click's command, for the user admin.
        connection.Checked($"/user set [find where name={RouterScripts.Quote("admin")}] password=\"\"");
        connection.PasswordRemoved();
        Assert.Equal("", connection.Password);
        Assert.Throws<SshAuthenticationException>(() => router.Connect());
        using var _ = router.Connect("");
    }

    [Fact]
    public void RemoveSkinsRemovesOnlySkinFolders()
    {
        using var router = new RouterStandIn();
        foreach (var file in new[] { "skins/a.json", "flash/skins/b.json", "skinsX/c.json", "hotspot/login.html" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(router.Files, file))!);
            File.WriteAllText(Path.Combine(router.Files, file), "x");
        }
        using var connection = router.Connect();
        // RemoveSkins_Click's command.
        connection.Checked(""":foreach f in=[/file find] do={ :local n [/file get $f name]; :if ($n ~ "^(flash/)?skins(/|$)") do={ /file remove $f; }; }""");
        Assert.False(Directory.Exists(Path.Combine(router.Files, "skins")));
        Assert.False(Directory.Exists(Path.Combine(router.Files, "flash/skins")));
        Assert.True(File.Exists(Path.Combine(router.Files, "skinsX/c.json")));
        Assert.True(File.Exists(Path.Combine(router.Files, "hotspot/login.html")));
    }
}

// Swaps the host key store, so it runs alone.
[CollectionDefinition(nameof(HostKeyTests), DisableParallelization = true), Collection(nameof(HostKeyTests))]
public class HostKeyTests
{
    [Fact]
    public void ConnectRefusesARouterWhoseHostKeyChanged()
    {
        using var router = new RouterStandIn();
        var store = RouterConnection.KnownHostsFile;
        try
        {
            RouterConnection.KnownHostsFile = Path.Combine(router.Folder, "known_hosts");
            router.Connect().Dispose();
            var recorded = File.ReadAllText(RouterConnection.KnownHostsFile);
            Assert.StartsWith($"127.0.0.1:{router.Port} ", recorded);
            router.Connect().Dispose();
            // Another key now answers at the same address.
            File.WriteAllText(RouterConnection.KnownHostsFile, $"127.0.0.1:{router.Port} {Convert.ToBase64String(new byte[51])}\n");
            Assert.StartsWith("Router host key changed.", Assert.Throws<InvalidOperationException>(() => router.Connect()).Message);
        }
        finally { RouterConnection.KnownHostsFile = store; }
    }
}
