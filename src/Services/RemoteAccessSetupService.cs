/*
 * Enrols a router for remote access over a WireGuard tunnel. It drives the router through Checked
 * scripts and the remote server through JSON requests that carry a bearer token. Setup creates or
 * re-enables the tunnel interface, reads its public key and REST certificate, and registers them
 * with the server; a key-conflict reply leads to one key rotation and a second registration. It
 * then polls until the server reports the tunnel provisioned, checks that the server holds the
 * same router key, and applies the script from BuildScript. Finally it polls the readiness
 * endpoint with the router login and stores the credentials.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalbeVia.Config.Models;

namespace ZalbeVia.Config.Services;

/// <summary>
/// Every server call goes through the injected HttpClient, which this class never disposes.
/// </summary>
public sealed class RemoteAccessSetupService(IRemoteRouterConnection router, HttpClient http)
{
    public static readonly Uri Endpoint = new("https://zalbevia.net");
    /// <summary>
    /// Matches 43 base64-alphabet characters followed by one '=', which is the 44-character form of
    /// a 32-byte WireGuard key. It checks both the router key and the server key.
    /// </summary>
    private static readonly Regex KeyPattern = new("^[A-Za-z0-9+/]{43}=$");

    /// <summary>
    /// Each router step runs through Checked, so a script error or a missing completion marker
    /// throws and stops setup before any later step. The log callback receives progress lines only.
    /// </summary>
    public async Task Setup(string token, string host, string username, string password,
        Action<string> log, TimeSpan? timeout = null, TimeSpan? retryDelay = null)
    {
        // The limit applies to each Poll call separately, so the two polling phases together can
        // wait about twice this value.
        var limit = timeout ?? TimeSpan.FromMinutes(3);
        var delay = retryDelay ?? TimeSpan.FromSeconds(3);
        // A blank token is rejected before anything touches the router.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Remote Access requires an active subscription.");
        // The ID later becomes a URL path segment. The pattern allows 1 to 128 letters, digits,
        // dots, underscores and hyphens, so an empty reply or one with spaces fails here.
        var id = router.Checked(":put [/system license get software-id]");
        if (!Regex.IsMatch(id, "^[A-Za-z0-9._-]{1,128}$"))
            throw new InvalidOperationException("Remote Access requires a valid Software ID.");
        log("Remote Access: preparing router tunnel...");
        // Creates the tunnel interface when none has this name and re-enables it when exactly one
        // does. When more than one matches, the script raises an error, so Checked throws instead
        // of picking one.
        router.Checked(":local ids [/interface wireguard find where name=\"zalbevia-vps\"]; "
            + ":if ([:len $ids] = 0) do={ /interface wireguard add name=\"zalbevia-vps\" mtu=1420 comment=\"zalbevia:remote-access\" disabled=no; } "
            + "else={ :if ([:len $ids] != 1) do={ :error \"Ambiguous tunnel interface\"; }; /interface wireguard set $ids disabled=no; }");
        // The key is read back after creation, so it reflects whatever private key the interface
        // now holds.
        var key = router.Checked(":put [/interface wireguard get [find where name=\"zalbevia-vps\"] public-key]");
        if (!KeyPattern.IsMatch(key)) throw new InvalidOperationException("Router returned an invalid WireGuard public key.");
        // Exported before registration because the server receives the certificate PEM; a failure
        // here throws before any server call.
        var certificate = router.ExportRestCertificate();
        log("Remote Access: registering router with zalbevia.net...");
        JsonElement registered;
        try
        {
            // Identity, board and version are read fresh for the payload. Port 8443 with https
            // matches the www-ssl service that BuildScript configures later.
            registered = await Request(HttpMethod.Post, "/api/v1/routers/remote-access/register", token, new
            {
                softwareId = id,
                name = router.Checked(":put [/system identity get name]"),
                board = router.Checked(":put [/system resource get board-name]"),
                version = router.Checked(":put [/system resource get version]"),
                host,
                port = 8443,
                scheme = "https",
                wireguardPublicKey = key,
                restCertificatePem = certificate
            });
        }
        catch (RouterKeyConflictException)
        {
            // Only a ROUTER_KEY_CONFLICT reply to registration lands here; any other failure
            // propagates.
            log("Remote Access: generating a separate router tunnel key...");
            var old = key;
            // A random, quoted name keeps the temporary interface from colliding with existing
            // ones.
            var temp = RouterScripts.Quote("mw-key-" + Guid.NewGuid().ToString("N"));
            // Rotates the key by adding a disabled throwaway interface, copying its private key
            // onto the tunnel interface, and then removing the throwaway. If the copy fails, the
            // throwaway is removed and the script errors, so Checked throws.
            router.Checked(":local target [/interface wireguard find where name=\"zalbevia-vps\"]; "
                + ":if ([:len $target] != 1) do={ :error \"Tunnel interface was not found\"; }; "
                + "/interface wireguard add name=" + temp + " disabled=yes comment=\"zalbevia:key-renewal\"; "
                + ":local fresh [/interface wireguard find where name=" + temp + "]; :do { "
                + "/interface wireguard set $target private-key=[/interface wireguard get $fresh private-key]; } on-error={ "
                + "/interface wireguard remove $fresh; :error \"Tunnel key renewal failed\"; }; /interface wireguard remove $fresh");
            key = router.Checked(":put [/interface wireguard get [find where name=\"zalbevia-vps\"] public-key]");
            // A malformed key aborts, and so does an unchanged one, since re-registering the old
            // key would meet the same conflict.
            if (!KeyPattern.IsMatch(key) || key == old)
                throw new InvalidOperationException("Router tunnel key did not change. Retry local Remote Access setup.");
            // Last attempt: a second conflict here escapes Setup as RouterKeyConflictException.
            registered = await Request(HttpMethod.Post, "/api/v1/routers/remote-access/register", token, new
            {
                softwareId = id,
                name = router.Checked(":put [/system identity get name]"),
                board = router.Checked(":put [/system resource get board-name]"),
                version = router.Checked(":put [/system resource get version]"),
                host,
                port = 8443,
                scheme = "https",
                wireguardPublicKey = key,
                restCertificatePem = certificate
            });
        }
        // Only an explicit false ok counts as refusal; a reply without ok is accepted.
        if (registered.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) throw new InvalidOperationException("Remote server did not register the router.");
        log("Remote Access: waiting for server provisioning...");
        // A pending status comes back from Request as an empty object whose status text is empty,
        // so polling continues until the server says provisioned.
        var metadata = await Poll(async () =>
        {
            var result = await Request(HttpMethod.Get, $"/api/v1/routers/{Uri.EscapeDataString(id)}/wireguard", token, null, true);
            return Text(result, "status") == "provisioned" ? result : (JsonElement?)null;
        }, limit, delay, "Remote server provisioning timed out. Retry with the same router and account.");
        // The server's key must equal the one just registered; a mismatch stops setup before any
        // router settings change.
        if (Text(metadata, "routerPublicKey") != key)
            throw new InvalidOperationException("Server returned a different router key. Retry Remote Access setup.");
        // BuildScript validates the metadata first, so bad metadata throws before the router is
        // touched.
        var script = BuildScript(metadata);
        log("Remote Access: applying server tunnel settings...");
        router.Checked(script);
        log("Remote Access: checking tunnel and RouterOS API...");
        // The server performs this check using the router login, so success covers both the tunnel
        // path and the REST credentials.
        await Poll(async () =>
        {
            var result = await Request(HttpMethod.Post, $"/api/v1/routers/{Uri.EscapeDataString(id)}/readiness", token,
                new { username, password }, true);
            return result.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.True ? result : (JsonElement?)null;
        }, limit, delay, "Remote tunnel is not ready. Check WAN Internet, peer, firewall and REST service, then retry.");
        log("Remote Access: saving verified router credentials...");
        // allowPending is not set here, so a 404 or gateway status throws instead of returning an
        // empty object.
        var saved = await Request(HttpMethod.Post, "/api/router/credentials", token,
            new { softwareId = id, username, password });
        // Unlike registration, saving requires ok to be present and true.
        if (!saved.TryGetProperty("ok", out var savedOk) || savedOk.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException("Remote Access credentials could not be saved. Retry setup.");
        log("Remote Access ready. VPN address: " + Text(metadata, "vpnAddress"));
    }

    /// <summary>
    /// Runs action at least once and returns its first non-null result, sleeping delay between
    /// attempts until elapsed time reaches timeout. For example, 3 minutes with 3 seconds between
    /// attempts allows roughly 60 attempts, fewer once request time is counted. Exceptions from
    /// action propagate at once, without retry.
    /// </summary>
    private static async Task<JsonElement> Poll(Func<Task<JsonElement?>> action, TimeSpan timeout, TimeSpan delay, string error)
    {
        var watch = Stopwatch.StartNew();
        do { if (await action() is { } result) return result; if (watch.Elapsed >= timeout) break; await Task.Delay(delay); } while (watch.Elapsed < timeout);
        throw new InvalidOperationException(error);
    }

    /// <summary>
    /// Attaches the token as bearer authorization and an optional JSON body, and returns a root
    /// object for every outcome that does not throw.
    /// </summary>
    private async Task<JsonElement> Request(HttpMethod method, string path, string token, object? body = null, bool allowPending = false)
    {
        using var request = new HttpRequestMessage(method, new Uri(Endpoint, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/json");
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request);
        // 401 and 403 always throw, whatever allowPending says.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Remote Access authorization failed. Sign in again and check router ownership.");
        // Only the registration path inspects a conflict body. RouterKeyConflictException is not a
        // JsonException, so it escapes the catch; an unparsable body falls through to the generic
        // failure below.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict && path == "/api/v1/routers/remote-access/register")
        {
            try
            {
                using var conflictDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (conflictDoc.RootElement.ValueKind == JsonValueKind.Object && Text(conflictDoc.RootElement, "code") == "ROUTER_KEY_CONFLICT")
                    throw new RouterKeyConflictException();
            }
            catch (JsonException) { }
        }
        // With allowPending set, 404, 502, 503 and 504 mean not ready yet. Any other failure
        // throws with its numeric code, for example HTTP 500.
        if (!response.IsSuccessStatusCode && !(allowPending &&
            response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout))
            throw new InvalidOperationException($"Remote server request failed (HTTP {(int)response.StatusCode}).");
        // A pending status yields an empty object, on which Text returns empty strings and
        // TryGetProperty finds nothing.
        if (!response.IsSuccessStatusCode) return JsonSerializer.SerializeToElement(new { });
        JsonDocument document;
        try { document = JsonDocument.Parse(await response.Content.ReadAsStringAsync()); }
        catch (JsonException) { throw new InvalidOperationException("Remote server returned an invalid response."); }
        using (document)
        {
            // Callers read named properties, so arrays, strings and other non-object roots are
            // rejected.
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Remote server returned an invalid response.");
            // Clone detaches the element from the document, which is disposed when this block
            // ends.
            return document.RootElement.Clone();
        }
    }

    /// <summary>
    /// Returns an empty string for a missing key or a non-string value, so a numeric status
    /// compares unequal instead of throwing.
    /// </summary>
    private static string Text(JsonElement data, string key) =>
        data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// Moves the marked rule before the first static rule with a different comment, and only when
    /// such a rule exists; when the marked rule is the only static one, nothing moves. Doubled
    /// braces are literal braces in the interpolated string.
    /// </summary>
    private static string MoveBeforeStaticRules(string menu, string comment) =>
        $":if ([:len [{menu} find where dynamic=no and comment!={RouterScripts.Quote(comment)}]] > 0) do={{ {menu} move [find where comment={RouterScripts.Quote(comment)}] destination=[:pick [{menu} find where dynamic=no and comment!={RouterScripts.Quote(comment)}] 0]; }}";

    /// <summary>
    /// Checks every value taken from the server before building any command, so invalid metadata
    /// throws without producing a script.
    /// </summary>
    public static string BuildScript(JsonElement metadata)
    {
        var vpnAddress = Text(metadata, "vpnAddress");
        var gateway = Text(metadata, "serverAddress");
        var serverKey = Text(metadata, "serverPublicKey");
        // Both addresses pass through HotspotNetwork.Parse; its result is not kept.
        HotspotNetwork.Parse(vpnAddress);
        HotspotNetwork.Parse(gateway);
        // Requires host:port, with the host made of letters, digits, dots and hyphens. For example
        // "host-1:51820" gives host "host-1" and port 51820.
        var endpoint = Regex.Match(Text(metadata, "endpoint"), @"^([a-zA-Z0-9.-]+):(\d{1,5})$");
        // The pattern allows up to five digits, so 99999 matches it but fails the range check.
        if (vpnAddress == gateway || !KeyPattern.IsMatch(serverKey) || !endpoint.Success || !int.TryParse(endpoint.Groups[2].Value, out var port) || port is < 1 or > 65535)
            throw new InvalidOperationException("Remote server returned invalid tunnel metadata.");
        // Each Ensure call gets a comment filter and the full settings, and every move follows the
        // rule it reorders. The gateway appears as a /32 in the peer, route, routing rule,
        // firewall sources and mangle bypass. The last step adds the gateway to the www-ssl
        // address list only when that list is non-empty and lacks it; an empty list is left as it
        // is.
        var lines = new List<string>
        {
            RouterScripts.Ensure("/interface wireguard peers", "comment=\"zalbevia:vps-peer\"",
                $"interface=\"zalbevia-vps\" public-key={RouterScripts.Quote(serverKey)} endpoint-address={RouterScripts.Quote(endpoint.Groups[1].Value)} endpoint-port={port} allowed-address={RouterScripts.Quote(gateway+"/32")} persistent-keepalive=25s comment=\"zalbevia:vps-peer\" disabled=no"),
            RouterScripts.Ensure("/ip address", "comment=\"zalbevia:vps-address\"",
                "interface=\"zalbevia-vps\" address=" + RouterScripts.Quote(vpnAddress+"/32") + " comment=\"zalbevia:vps-address\""),
            RouterScripts.Ensure("/ip route", "comment=\"zalbevia:vps-route\"",
                "dst-address=" + RouterScripts.Quote(gateway+"/32") + " gateway=\"zalbevia-vps\" comment=\"zalbevia:vps-route\" disabled=no"),
            RouterScripts.Ensure("/routing rule", "comment=\"zalbevia:vps-routing\"",
                "dst-address=" + RouterScripts.Quote(gateway+"/32") + " action=lookup-only-in-table table=main comment=\"zalbevia:vps-routing\" disabled=no"),
            "/routing rule move [find where comment=\"zalbevia:vps-routing\"] 0",
            RouterScripts.Ensure("/ip firewall filter", "comment=\"zalbevia:vps-rest\"",
                "chain=input action=accept in-interface=\"zalbevia-vps\" src-address="+RouterScripts.Quote(gateway+"/32")+" protocol=tcp dst-port=8443 comment=\"zalbevia:vps-rest\" disabled=no"),
            MoveBeforeStaticRules("/ip firewall filter", "zalbevia:vps-rest"),
            RouterScripts.Ensure("/ip firewall filter", "comment=\"zalbevia:vps-icmp\"",
                "chain=input action=accept in-interface=\"zalbevia-vps\" src-address="+RouterScripts.Quote(gateway+"/32")+" protocol=icmp comment=\"zalbevia:vps-icmp\" disabled=no"),
            MoveBeforeStaticRules("/ip firewall filter", "zalbevia:vps-icmp"),
            RouterScripts.Ensure("/ip firewall mangle", "comment=\"zalbevia:vps-bypass\"",
                "chain=output dst-address="+RouterScripts.Quote(gateway+"/32")+" action=accept comment=\"zalbevia:vps-bypass\" disabled=no"),
            MoveBeforeStaticRules("/ip firewall mangle", "zalbevia:vps-bypass"),
            "/ip service set [find where name=\"www-ssl\" and dynamic=no] disabled=no port=8443 certificate=\"zalbevia-rest\"",
            ":local service [/ip service find where name=\"www-ssl\" and dynamic=no]; :if ([:len $service] != 1) do={ :error \"REST service missing\"; }; :local allowed [/ip service get $service address]; " +
            ":if ([:len $allowed] > 0) do={ :local found false; :foreach item in=$allowed do={ :if ($item = " + RouterScripts.Quote(gateway+"/32") + ") do={ :set found true; }; }; :if (!$found) do={ /ip service set $service address=($allowed," + RouterScripts.Quote(gateway+"/32") + "); }; }"
        };
        // Joined with semicolons into one script, which Setup runs as a single Checked call.
        return string.Join("; ", lines);
    }

    /// <summary>
    /// Request throws this only for a registration conflict carrying the ROUTER_KEY_CONFLICT code,
    /// and only Setup catches it.
    /// </summary>
    private sealed class RouterKeyConflictException() : InvalidOperationException(
        "Router WireGuard key conflicts with another router. Retry local Remote Access setup.");
}
