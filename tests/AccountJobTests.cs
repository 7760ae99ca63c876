using ZalbeVia.Config.Models;
using ZalbeVia.Config.Services;
using ZalbeVia.Config.Stubs;

namespace ZalbeVia.Config.Tests;

public class AccountJobTests
{
    private const string Email = "owner@example.com", Password = "account-pass";
    private const string KeyQuery = ":put [/interface wireguard get [find where name=\"zalbevia-vps\"] public-key]";

    // Connect_Click's roles: ether1 WAN, ether2 Hotspot, every other port Free.
    private static SetupOptions Options(params string[] ports) => new("127.0.0.1", Email, "", 250, "10.5.50.1",
        ports.Select(p => new PortOptions { Name = p, Role = p == "ether1" ? PortRole.WAN : p == "ether2" ? PortRole.Hotspot : PortRole.Free }).ToArray());

    private static (AccountServer Server, AccountServer.Account Account) PaidAccount()
    {
        var server = new AccountServer();
        var account = server.Add(Email, Password, 1);
        server.MarkPaid(Email);
        return (server, account);
    }

    private static async Task<string> Login(AccountServer server, RouterConnection connection)
    {
        using var client = new SubscriptionClient(server);
        var token = await client.LoginForRouter(Email, Password, connection.Checked(":put [/system license get software-id]"));
        RouterLoginChecks.VerifyInternet(connection);
        return token;
    }

    [Fact]
    public async Task SubscriptionLoginNeedsAPaidAccountWithinItsLimit()
    {
        using var router = new RouterStandIn();
        using var connection = router.Connect();
        var server = new AccountServer();
        server.Add(Email, Password, 1);
        using var client = new SubscriptionClient(server);
        var id = connection.Checked(":put [/system license get software-id]");
        Assert.Equal("Subscription is inactive or expired.", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginForRouter(Email, Password, id))).Message);
        server.MarkPaid(Email);
        var token = await Login(server, connection);
        Assert.NotEmpty(token);
        await client.Bind(token, id, "MikroTik", "hAP ax3");
        Assert.Equal($"Your email is already used with (hAP ax3, {id})", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginForRouter(Email, Password, "OTHER-1234"))).Message);
        // The bound router itself still passes.
        Assert.NotEmpty(await client.LoginForRouter(Email, Password, id));
        Assert.Equal("Wrong password", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginForRouter(Email, "wrong", id))).Message);
        Assert.Equal("Email is not registered", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginForRouter("other@example.com", Password, id))).Message);
    }

    [Fact]
    public async Task AutoConfigBindsConfiguresAndSetsUpRemoteAccess()
    {
        using var router = new RouterStandIn();
        using var connection = router.Connect();
        var (server, account) = PaidAccount();
        var token = await Login(server, connection);
        var log = new List<string>();
        // Start_Click's join of the three services.
        using var subscription = new SubscriptionClient(server);
        var service = new AutoConfigurator(connection, subscription, Path.Combine(AppContext.BaseDirectory, "Portal"));
        using var remoteHttp = new HttpClient(server, false);
        var remote = new RemoteAccessSetupService(connection, remoteHttp);
        await service.Configure(Options(connection.Ports()), log.Add, token, token => remote.Setup(token, "127.0.0.1", connection.Username, connection.Password, log.Add));

        Assert.Equal("Auto Config complete. Portal: http://wifi.login | Hotspot: 10.5.50.1 | Users: 250", log[^1]);
        Assert.StartsWith("Remote Access ready. VPN address: 10.99.0.", log[^2]);
        Assert.Contains("ranges=10.5.50.10-10.5.50.254", router.Commands);
        Assert.Contains("address=10.5.50.1/24 interface=", router.Commands);
        foreach (var page in new[] { "login.html", "alogin.html", "redirect.html", "status.html" })
        {
            using var resource = new MemoryStream();
            typeof(AutoConfigurator).Assembly.GetManifestResourceStream("ZalbeVia.Config.Portal." + page)!.CopyTo(resource);
            Assert.Equal(resource.ToArray(), File.ReadAllBytes(Path.Combine(router.Files, "hotspot", page)));
        }
        var id = connection.Checked(":put [/system license get software-id]");
        Assert.Equal(("MikroTik", "hAP ax3"), account.Routers[id]);
        Assert.Equal(("admin", RouterStandIn.Password), account.Credentials[id]);
    }

    [Fact]
    public async Task AutoConfigStopsBeforeBindingWhenPortsChanged()
    {
        using var router = new RouterStandIn();
        using var connection = router.Connect();
        var (server, account) = PaidAccount();
        using var subscription = new SubscriptionClient(server);
        var service = new AutoConfigurator(connection, subscription, "");
        var token = await Login(server, connection);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.Configure(Options("ether1", "ether2", "ether3"), _ => { }, token));
        Assert.StartsWith("Ethernet ports changed.", error.Message);
        Assert.Empty(account.Routers);
    }

    [Fact]
    public async Task RepairRemoteRenewsAKeyAnotherRouterHolds()
    {
        using var router = new RouterStandIn();
        using var connection = router.Connect();
        var (server, _) = PaidAccount();
        var token = await Login(server, connection);
        using var http = new HttpClient(server, false);
        var old = connection.Checked(KeyQuery);
        using var other = new HttpRequestMessage(HttpMethod.Post, new Uri(RemoteAccessSetupService.Endpoint, "/api/v1/routers/remote-access/register"))
        { Content = System.Net.Http.Json.JsonContent.Create(new { softwareId = "OTHER-1234", wireguardPublicKey = old }) };
        other.Headers.Authorization = new("Bearer", token);
        (await http.SendAsync(other)).EnsureSuccessStatusCode();
        var log = new List<string>();
        // RepairRemote_Click's call.
        await new RemoteAccessSetupService(connection, http).Setup(token, "127.0.0.1", connection.Username, connection.Password, log.Add);
        Assert.Contains("Remote Access: generating a separate router tunnel key...", log);
        Assert.StartsWith("Remote Access ready. VPN address: 10.99.0.", log[^1]);
        Assert.NotEqual(old, connection.Checked(KeyQuery));
    }
}
