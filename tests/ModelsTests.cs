using ZalbeVia.Config.Models;

namespace ZalbeVia.Config.Tests;

public class HotspotNetworkTests
{
    [Theory]
    [InlineData(250, 24, "10.5.50.0/24", "10.5.50.10-10.5.50.254")]
    [InlineData(500, 23, "10.5.50.0/23", "10.5.50.10-10.5.51.254")]
    [InlineData(1000, 22, "10.5.48.0/22", "10.5.48.10-10.5.50.0,10.5.50.2-10.5.51.254")]
    public void CreateSizesTheSubnetByUsers(int users, int prefix, string network, string pool)
    {
        var created = HotspotNetwork.Create("10.5.50.1", users);
        Assert.Equal(new HotspotNetwork("10.5.50.1", prefix, network, pool), created);
        Assert.Equal($"10.5.50.1/{prefix}", created.Address);
    }

    [Fact]
    public void CreateSplitsThePoolAroundAGatewayInsideIt()
    {
        Assert.Equal("10.5.50.10-10.5.50.99,10.5.50.101-10.5.50.254", HotspotNetwork.Create("10.5.50.100", 250).Pool);
        Assert.Equal("10.5.50.10-10.5.50.253", HotspotNetwork.Create("10.5.50.254", 250).Pool);
    }

    [Theory]
    [InlineData("10.5.50.1", 300, "Choose 250, 500 or 1000 users.")]
    [InlineData("10.5.50.0", 250, "Enter a usable unicast Hotspot gateway.")]
    [InlineData("10.5.50.255", 250, "Enter a usable unicast Hotspot gateway.")]
    [InlineData("224.0.0.1", 250, "Enter a usable unicast Hotspot gateway.")]
    public void CreateRefuses(string gateway, int users, string message) =>
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => HotspotNetwork.Create(gateway, users)).Message);

    [Fact]
    public void ContainsMatchesTheSubnetOnly()
    {
        var network = HotspotNetwork.Create("10.5.50.1", 500);
        Assert.True(network.Contains("10.5.51.200"));
        Assert.False(network.Contains("10.5.52.1"));
    }

    [Theory]
    [InlineData("10.1")]
    [InlineData("10.5.50")]
    [InlineData("010.5.50.1.2")]
    [InlineData("::1")]
    public void ParseRefusesShortAndOtherForms(string value) =>
        Assert.Throws<ArgumentException>(() => HotspotNetwork.Parse(value));
}

public class SetupOptionsTests
{
    private static PortOptions[] Ports(PortOptions wan) =>
        [wan, new() { Name = "ether2", Role = PortRole.Hotspot }, new() { Name = "ether3", Role = PortRole.Free }];

    private static PortOptions Manual(string address = "203.0.113.2", int prefix = 24, string gateway = "203.0.113.1", string dns = "1.1.1.1, 8.8.8.8") =>
        new() { Name = "ether1", Role = PortRole.WAN, Mode = WanMode.Manual, Address = address, Prefix = prefix, Gateway = gateway, Dns = dns };

    private static SetupOptions Options(IReadOnlyList<PortOptions> ports, string host = "192.168.88.1", string email = "a@b.c", string password = "secret") =>
        new(host, email, password, 250, "10.5.50.1", ports);

    [Fact]
    public void ValidateReturnsTheNetworkForGoodOptions()
    {
        Assert.Equal("10.5.50.0/24", Options(Ports(Manual())).Validate().Network);
        Assert.Equal(["1.1.1.1", "8.8.8.8"], SetupOptions.DnsAddresses(" 1.1.1.1,\t8.8.8.8 "));
        Assert.Empty(SetupOptions.DnsAddresses(""));
    }

    [Fact]
    public void ValidatePortsRefusesBadAssignments()
    {
        var missing = new PortOptions[] { new() { Name = "ether1", Role = PortRole.WAN }, new() { Name = "ether2", Role = PortRole.Hotspot }, new() { Name = "ether3", Role = PortRole.Hotspot } };
        Assert.Equal("Select at least one Free port.", Assert.Throws<ArgumentException>(() => Options(missing).ValidatePorts()).Message);
        var duplicate = Ports(new() { Name = "ether2", Role = PortRole.WAN });
        Assert.Equal("Assign each detected Ethernet port once.", Assert.Throws<ArgumentException>(() => Options(duplicate).ValidatePorts()).Message);
        var blank = Ports(new() { Name = " ", Role = PortRole.WAN });
        Assert.Equal("Assign each detected Ethernet port once.", Assert.Throws<ArgumentException>(() => Options(blank).ValidatePorts()).Message);
        Assert.Throws<ArgumentException>(() => Options(Ports(Manual())[..2]).ValidatePorts());
    }

    [Fact]
    public void ValidatePortsRefusesABadManualWan()
    {
        Assert.Equal("Invalid prefix for ether1.", Assert.Throws<ArgumentException>(() => Options(Ports(Manual(prefix: 33))).ValidatePorts()).Message);
        Assert.Throws<ArgumentException>(() => Options(Ports(Manual(address: "203.0.113"))).ValidatePorts());
        Assert.Throws<ArgumentException>(() => Options(Ports(Manual(gateway: ""))).ValidatePorts());
        Assert.Throws<ArgumentException>(() => Options(Ports(Manual(dns: "1.1.1.1 8.8"))).ValidatePorts());
        // An automatic WAN's fields are not checked.
        Options(Ports(new() { Name = "ether1", Role = PortRole.WAN, Prefix = 0, Gateway = "x" })).ValidatePorts();
    }

    [Fact]
    public void ValidateRefusesOverlapAndMissingLogin()
    {
        Assert.Equal("Management IP overlaps the Hotspot subnet.", Assert.Throws<ArgumentException>(() => Options(Ports(Manual()), host: "10.5.50.200").Validate()).Message);
        Assert.Equal("Subscription email and password are required.", Assert.Throws<ArgumentException>(() => Options(Ports(Manual()), email: " ").Validate(false)).Message);
        Assert.Throws<ArgumentException>(() => Options(Ports(Manual()), password: "").Validate());
        Options(Ports(Manual()), password: "").Validate(false);
    }
}
