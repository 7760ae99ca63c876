using ZalbeVia.Config.Models;
using ZalbeVia.Config.Services;

namespace ZalbeVia.Config.Tests;

public class RouterScriptsTests
{
    private static readonly HotspotNetwork Network = HotspotNetwork.Create("10.5.50.100", 250);

    [Theory]
    [InlineData("Internet NAT", "src-address=10.5.50.0/24 out-interface-list=\"WAN\"")]
    [InlineData("Hotspot IP", "address=10.5.50.100/24 interface=\"mw-hotspot\"")]
    [InlineData("Address pool", "name=\"mw-hotspot-pool\" ranges=10.5.50.10-10.5.50.99,10.5.50.101-10.5.50.254")]
    [InlineData("DHCP server", "name=\"mw-hotspot-dhcp\" interface=\"mw-hotspot\" address-pool=\"mw-hotspot-pool\"")]
    [InlineData("DHCP network", "address=10.5.50.0/24 gateway=10.5.50.100 dns-server=10.5.50.100")]
    [InlineData("DNS", "servers=1.1.1.1,8.8.8.8")]
    [InlineData("Hotspot local route", "dst-address=10.5.50.0/24 action=lookup-only-in-table table=main")]
    [InlineData("Hotspot profile", "hotspot-address=10.5.50.100 dns-name=\"wifi.login\" html-directory=\"flash/hotspot\" login-by=http-pap")]
    [InlineData("Hotspot server", "name=\"mw-hotspot\" interface=\"mw-hotspot\" address-pool=\"mw-hotspot-pool\" profile=\"mw-hotspot-profile\" disabled=no")]
    [InlineData("Hotspot accounting", "shared-users=1")]
    [InlineData("Hotspot REST access", "name=\"zalbevia-rest\"")]
    [InlineData("Client isolation", "in-bridge=\"mw-hotspot\" action=drop")]
    [InlineData("VPN 0", "protocol=ipsec-esp")]
    [InlineData("VPN 1", "protocol=gre")]
    [InlineData("VPN 2", "dst-port=1194")]
    [InlineData("VPN 3", "dst-port=1701,51820")]
    public void TemplateFillsEveryLabel(string label, string expected)
    {
        var script = RouterScripts.Template(label, Network, "flash/hotspot", "1.1.1.1,8.8.8.8");
        Assert.Contains(expected, script);
        Assert.DoesNotContain("{{", script);
        if (label.StartsWith("VPN")) Assert.Contains("comment=\"zalbevia:block-vpn-bypass\"", script);
    }

    [Fact]
    public void TemplateRefusesAnUnknownLabel() =>
        Assert.Throws<KeyNotFoundException>(() => RouterScripts.Template("Hotspot", Network, "hotspot", "8.8.8.8"));

    [Theory]
    [InlineData("login.html", "$(link-login-only)")]
    [InlineData("alogin.html", "$(link-redirect)")]
    [InlineData("redirect.html", "$(link-redirect)")]
    [InlineData("status.html", "$(link-logout)")]
    [InlineData("quota.rsc", "limit-bytes-total")]
    public void PortalResourcesLoadUnderTheirNames(string file, string expected)
    {
        using var stream = typeof(AutoConfigurator).Assembly.GetManifestResourceStream("ZalbeVia.Config.Portal." + file);
        Assert.NotNull(stream);
        Assert.Contains(expected, new StreamReader(stream).ReadToEnd());
    }

    [Fact]
    public void QuoteAndEnsureBuildRouterCommands()
    {
        Assert.Equal("\"a\\\"b\\$c\\\\d\\r\\n\"", RouterScripts.Quote("a\"b$c\\d\r\n"));
        Assert.Equal(":local ids [/ip pool find where name=\"p\"]; :if ([:len $ids] = 0) do={ /ip pool add name=\"p\"; } else={ /ip pool set [:pick $ids 0] name=\"p\"; }",
            RouterScripts.Ensure("/ip pool", "name=\"p\"", "name=\"p\""));
    }

    private static readonly PortOptions[] Wans =
    [
        new() { Name = "ether1", Role = PortRole.WAN },
        new() { Name = "ether2", Role = PortRole.WAN, Mode = WanMode.Manual, Gateway = "203.0.113.1" },
        new() { Name = "ether3", Role = PortRole.WAN },
    ];

    [Fact]
    public void StateUsesDhcpOrManualGatewaysAndTableDistances()
    {
        var one = RouterScripts.State(Wans[..1]);
        Assert.Contains(":set mwGateway1 [/ip dhcp-client get $mwRouteDhcp1 gateway]", one);
        Assert.Contains("routing-table=main distance=1 ", one);
        Assert.Contains("routing-table=mw-wan1 distance=1 ", one);
        Assert.DoesNotContain("mwGateway2", one);
        var three = RouterScripts.State(Wans);
        Assert.Contains(":set mwGateway2 \"203.0.113.1\"", three);
        Assert.Contains(":if ([/interface get [find where name=\"ether2\"] running]) do={ :set mwBound2 true; }", three);
        Assert.DoesNotContain("mwClient2", three);
        Assert.Contains("[/ip dhcp-client find where interface=\"ether3\" and disabled=no]", three);
        Assert.Contains("routing-table=main distance=3 check-gateway=none comment=\"zalbevia:pcc:main:wan3\"", three);
        Assert.Contains("routing-table=mw-wan2 distance=11 check-gateway=none comment=\"zalbevia:pcc:table2:wan1\"", three);
        Assert.Contains("routing-table=mw-wan2 distance=1 check-gateway=none comment=\"zalbevia:pcc:table2:wan2\"", three);
        Assert.Contains("routing-table=mw-wan2 distance=13 check-gateway=none comment=\"zalbevia:pcc:table2:wan3\"", three);
    }

    [Fact]
    public void RoutingSplitsOnlyBetweenSeveralWans()
    {
        var one = RouterScripts.Routing(Wans[..1], "10.5.50.1");
        Assert.DoesNotContain("per-connection-classifier", one);
        Assert.DoesNotContain("mw-pcc-lan", one);
        Assert.Contains("/interface list member add list=\"WAN\" interface=\"ether1\"", one);
        Assert.EndsWith(RouterScripts.State(Wans[..1]), one);
        var three = RouterScripts.Routing(Wans, "10.5.50.1", "bridge");
        foreach (var i in new[] { 0, 1, 2 })
            Assert.Contains($"per-connection-classifier=both-addresses-and-ports:3/{i} action=mark-connection new-connection-mark=\"mw-wan{i + 1}-conn\"", three);
        Assert.Contains("/interface list member add list=\"mw-pcc-lan\" interface=\"bridge\"", three);
        Assert.Contains("dst-address=\"10.5.50.1\" action=accept", three);
        Assert.EndsWith(RouterScripts.State(Wans), three);
    }

    [Fact]
    public void TimeFollowsTheRouterDateFormatInMyanmarTime()
    {
        var now = new DateTimeOffset(2026, 12, 13, 20, 0, 0, TimeSpan.Zero);
        Assert.Contains("date=\"2026-12-14\" time=\"02:30:00\"", RouterScripts.Time("2026-12-13", now));
        Assert.Contains("date=\"dec/14/2026\" time=\"02:30:00\"", RouterScripts.Time("dec/13/2026", now));
    }
}
