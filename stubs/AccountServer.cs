using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalbeVia.Config.Services;

namespace ZalbeVia.Config.Stubs;

/// <summary>
/// A plain stand-in for the account server at RemoteAccessSetupService.Endpoint, not that server:
/// its sign-in, billing and router-commanding parts are not rebuilt. It answers the account API
/// from the accounts a test adds. Every account is unpaid until the test's own call marks it paid.
/// </summary>
public sealed class AccountServer : HttpMessageHandler
{
    public sealed class Account(string password, int maxRouters)
    {
        public string Password { get; } = password;
        public int MaxRouters { get; } = maxRouters;
        public bool Paid { get; set; }
        public Dictionary<string, (string Name, string Model)> Routers { get; } = [];
        public Dictionary<string, (string Username, string Password)> Credentials { get; } = [];
    }

    private readonly Dictionary<string, Account> accounts = [];
    private readonly Dictionary<string, Account> tokens = [];
    // Software ID to the router's registered WireGuard key.
    private readonly Dictionary<string, string> keys = [];
    private readonly string serverKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public Account Add(string email, string password, int maxRouters) => accounts[email] = new(password, maxRouters);

    public void MarkPaid(string email) => accounts[email].Paid = true;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Any other host fails as an unreachable one does.
        if (request.RequestUri!.Host != RemoteAccessSetupService.Endpoint.Host) throw new HttpRequestException("Name or service not known");
        var body = request.Content is null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken)).RootElement;
        lock (accounts) return Answer(request.Method, request.RequestUri.AbsolutePath, body, request.Headers.Authorization?.Parameter);
    }

    private HttpResponseMessage Answer(HttpMethod method, string path, JsonElement body, string? token)
    {
        if (method == HttpMethod.Post && path == "/api/login")
        {
            if (!accounts.TryGetValue(Text(body, "email"), out var login)) return Json(HttpStatusCode.NotFound, new { code = "EMAIL_NOT_REGISTERED" });
            if (login.Password != Text(body, "password")) return Json(HttpStatusCode.Unauthorized, new { code = "WRONG_PASSWORD" });
            if (!login.Paid) return Json(HttpStatusCode.Forbidden, new { message = "Subscription is not paid." });
            var issued = Guid.NewGuid().ToString("N"); tokens[issued] = login;
            return Json(HttpStatusCode.OK, new { ok = true, token = issued, maxRouters = login.MaxRouters });
        }
        if (token is null || !tokens.TryGetValue(token, out var account)) return Json(HttpStatusCode.Unauthorized, new { message = "Sign in again." });
        var id = Regex.Match(path, "^/api/v1/routers/([^/]+)/(wireguard|readiness)$");
        var softwareId = id.Success ? Uri.UnescapeDataString(id.Groups[1].Value) : Text(body, "softwareId");
        switch (method.Method, id.Success ? id.Groups[2].Value : path)
        {
            case ("GET", "/api/router/list"):
                return Json(HttpStatusCode.OK, new { items = account.Routers.Select(r => new { software_id = r.Key, router_model = r.Value.Model }) });
            case ("POST", "/api/router/bind"):
                account.Routers[softwareId] = (Text(body, "name"), Text(body, "model"));
                return Json(HttpStatusCode.OK, new { ok = true, boundSoftwareId = softwareId });
            case ("POST", "/api/v1/routers/remote-access/register"):
                var key = Text(body, "wireguardPublicKey");
                if (keys.Any(k => k.Value == key && k.Key != softwareId)) return Json(HttpStatusCode.Conflict, new { code = "ROUTER_KEY_CONFLICT" });
                keys[softwareId] = key;
                return Json(HttpStatusCode.OK, new { ok = true });
            case ("GET", "wireguard"):
                if (!keys.TryGetValue(softwareId, out var registered)) return Json(HttpStatusCode.NotFound, new { status = "pending" });
                var vpn = "10.99.0." + (keys.Keys.ToList().IndexOf(softwareId) + 2);
                return Json(HttpStatusCode.OK, new { status = "provisioned", routerPublicKey = registered, vpnAddress = vpn, serverAddress = "10.99.0.1", serverPublicKey = serverKey, endpoint = RemoteAccessSetupService.Endpoint.Host + ":51820" });
            case ("POST", "readiness"):
                return Json(HttpStatusCode.OK, new { ready = keys.ContainsKey(softwareId) });
            case ("POST", "/api/router/credentials"):
                account.Credentials[softwareId] = (Text(body, "username"), Text(body, "password"));
                return Json(HttpStatusCode.OK, new { ok = true });
            default:
                return Json(HttpStatusCode.NotFound, new { message = "Not found." });
        }
    }

    private static string Text(JsonElement body, string key) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status) { Content = JsonContent.Create(body) };
}
