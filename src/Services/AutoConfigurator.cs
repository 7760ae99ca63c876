using ZalbeVia.Config.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ZalbeVia.Config.Services;

public sealed class AutoConfigurator
{
    private IRouterConnection router;
    private ISubscriptionClient subscription;
    private string assets;

    public AutoConfigurator(IRouterConnection router, ISubscriptionClient subscription, string assets)
    { this.router = router; this.subscription = subscription; this.assets = assets; }

    public async Task Configure(SetupOptions options, Action<string> log, string? verifiedToken = null, Func<string, Task>? setupRemote = null)
    {
        bool bound = false;
        try
        {
            var network = options.Validate(verifiedToken == null);
            foreach (var role in Enum.GetValues<PortRole>())
                log($"Selected {role}: " + string.Join(", ", options.Ports.Where(p => p.Role == role).Select(p => p.Name)));
            var files = PortalFiles.Append("quota.rsc").ToDictionary(f => f, ReadAsset);
            log("Checking router and port assignments...");
            if (!Regex.IsMatch(router.Checked(":put [/system resource get version]"), @"^(?:[7-9]|[1-9][0-9]+)\.")) throw new InvalidOperationException("Auto Config requires RouterOS 7 or newer.");
            if (!router.Ports().Order().SequenceEqual(options.Ports.Select(p => p.Name).Order())) throw new InvalidOperationException("Ethernet ports changed. Reconnect and assign every port.");
            string managementInterface = router.Checked(":local mwHost " + RouterScripts.Quote(options.Host) + "; :foreach a in=[/ip address find where disabled=no] do={ :local cidr [:tostr [/ip address get $a address]]; :if ([:pick $cidr 0 [:find $cidr \"/\"]] = $mwHost) do={ :put [/ip address get $a interface]; }; }");
            if (string.IsNullOrWhiteSpace(managementInterface) || managementInterface.Contains('\n')) throw new InvalidOperationException("Cannot identify the connected management IP interface. No ports have been changed.");
            bool managementBridge = router.Checked(":put [:len [/interface bridge find where name=" + RouterScripts.Quote(managementInterface) + "]]") == "1";
            if (!managementBridge && options.Ports.Any(p => p.Role == PortRole.Free && p.Name != managementInterface)) throw new InvalidOperationException($"Management IP is directly assigned to {managementInterface}. Keep that port Free, or move management addressing to a bridge before selecting different Free ports.");
            if (DeviceModeSetup.IsRequired(router.Checked("/system device-mode print"))) throw new AdvancedModeRequiredException();
            string softwareId = router.Checked(":put [/system license get software-id]");
            if (string.IsNullOrWhiteSpace(softwareId) || softwareId.Contains('\n')) throw new InvalidOperationException("Router Software ID is missing.");
            string name = router.Checked(":put [/system identity get name]");
            string model = router.Checked(":put [/system resource get board-name]");
            string directory = router.HasFlash() ? "flash/hotspot" : "hotspot";
            log("Checking subscription...");
            var token = verifiedToken ?? await subscription.Login(options.Email, options.Password);
            log($"Binding router {softwareId}...");
            await subscription.Bind(token, softwareId, name, model); bound = true;
            var wans = options.Ports.Where(p => p.Role == PortRole.WAN).ToArray();
            var originalRouteScript = RouterScripts.State(wans);
            // Isolate default routes from DHCP client authority before changing non-WAN ports.
            Apply("Prepare WAN interface list", ":if ([:len [/interface list find where name=\"WAN\"]] = 0) do={ /interface list add name=\"WAN\" comment=\"zalbevia:auto\"; }", log);
            foreach (var wan in wans)
                Apply($"Prepare WAN egress {wan.Name}", $":if ([:len [/interface list member find where list=\"WAN\" interface={RouterScripts.Quote(wan.Name)}]] = 0) do={{ /interface list member add list=\"WAN\" interface={RouterScripts.Quote(wan.Name)} comment=\"zalbevia:auto\"; }}", log);
            Apply("Prepare Internet NAT", RouterScripts.Template("Internet NAT", network, directory, "8.8.8.8,8.8.4.4"), log);
            Apply("Preserve management default routes", originalRouteScript, log);
            Apply("Management LAN membership", ":if ([:len [/interface list find where name=\"LAN\"]] = 0) do={ /interface list add name=\"LAN\" comment=\"zalbevia:auto\"; }; " +
                $":if ([:len [/interface list member find where list=\"LAN\" interface={RouterScripts.Quote(managementInterface)}]] = 0) do={{ /interface list member add list=\"LAN\" interface={RouterScripts.Quote(managementInterface)} comment=\"zalbevia:management\"; }}", log);
            string keepClients = string.Join(" && ", wans.Select(w => $"($iface != {RouterScripts.Quote(w.Name)})"));
            Apply("Remove unused WAN clients", $":foreach c in=[/ip dhcp-client find where comment=\"zalbevia:auto\"] do={{ :local iface [/ip dhcp-client get $c interface]; :if ({keepClients}) do={{ /ip dhcp-client remove $c; }}; }}", log);
            for (int wanIndex = 0; wanIndex < wans.Length; wanIndex++)
            {
                var wan = wans[wanIndex];
                string iface = RouterScripts.Quote(wan.Name), staticComment = RouterScripts.Quote("zalbevia:wan-static:" + wan.Name);
                string assignment = $"/interface bridge port remove [find where interface={iface}]; /ip address remove [find where comment={staticComment}]; " + (wan.Mode == WanMode.Manual
                    ? $"/ip dhcp-client remove [find where interface={iface}]; /ip address add address={RouterScripts.Quote(wan.Address + "/" + wan.Prefix)} interface={iface} comment={staticComment}"
                    : RouterScripts.Ensure("/ip dhcp-client", "interface=" + iface, $"interface={iface} disabled=no add-default-route=no default-route-distance={wanIndex + 1} check-gateway=none use-peer-dns=no comment=\"zalbevia:auto\" script={RouterScripts.Quote(originalRouteScript)}"));
                Apply($"WAN {wanIndex + 1} {wan.Mode} ({wan.Name})", assignment, log);
                Apply($"Refresh management routes after WAN {wanIndex + 1}", originalRouteScript, log);
            }
            Apply("Hotspot bridge", ":if ([:len [/interface bridge find where name=\"mw-hotspot\"]] = 0) do={ /interface bridge add name=\"mw-hotspot\" comment=\"zalbevia:auto\"; }", log);
            Apply("LAN firewall access", ":if ([:len [/interface list find where name=\"LAN\"]] > 0 && [:len [/interface list member find where list=\"LAN\" interface=\"mw-hotspot\"]] = 0) do={ /interface list member add list=\"LAN\" interface=\"mw-hotspot\" comment=\"zalbevia:auto\"; }", log);
            foreach (var p in options.Ports.Where(p => p.Role != PortRole.WAN))
            {
                string q = RouterScripts.Quote(p.Name);
                Apply($"Remove previous WAN settings from {p.Name}", $"/ip dhcp-client remove [find where interface={q}]; /interface list member remove [find where list=\"WAN\" interface={q}]; /ip address remove [find where comment={RouterScripts.Quote("zalbevia:wan-static:" + p.Name)}]", log);
                Apply($"{p.Role} port {p.Name}", p.Role == PortRole.Free
                    ? managementBridge
                        ? $":foreach i in=[/interface bridge port find where interface={q}] do={{ :if ([/interface bridge port get $i bridge] != {RouterScripts.Quote(managementInterface)}) do={{ /interface bridge port remove $i; }}; }}; :if ([:len [/interface bridge port find where interface={q} bridge={RouterScripts.Quote(managementInterface)}]] = 0) do={{ /interface bridge port add interface={q} bridge={RouterScripts.Quote(managementInterface)} comment=\"zalbevia:management\"; }}"
                        : $"/interface bridge port remove [find where interface={q}]"
                    : $":foreach i in=[/interface bridge port find where interface={q}] do={{ :if ([/interface bridge port get $i bridge] != \"mw-hotspot\") do={{ /interface bridge port remove $i; }}; }}; :if ([:len [/interface bridge port find where interface={q} bridge=\"mw-hotspot\"]] = 0) do={{ /interface bridge port add interface={q} bridge=\"mw-hotspot\" comment=\"zalbevia:auto\"; }}", log);
            }
            string dns = string.Join(',', wans.Where(w => w.Mode == WanMode.Manual).SelectMany(w => SetupOptions.DnsAddresses(w.Dns)).Distinct());
            if (dns.Length == 0) dns = "8.8.8.8,8.8.4.4";
            foreach (var label in new[] { "Hotspot IP", "Address pool", "DHCP server", "DHCP network", "DNS", "Internet NAT", "Hotspot local route", "Hotspot profile", "Hotspot server", "Hotspot accounting", "Hotspot REST access" }) Apply(label, RouterScripts.Template(label, network, directory, dns), log);
            Apply("Router time and NTP", RouterScripts.Time(router.Checked(":put [/system clock get date]"), DateTimeOffset.UtcNow), log);
            Apply("Management access to Hotspot devices", RouterScripts.ManagementAccess(options.Host, network.Network), log);
            Apply("Client isolation", RouterScripts.Template("Client isolation", network, directory, dns), log);
            var hotspotPorts = router.Checked(":foreach i in=[/interface bridge port find where bridge=\"mw-hotspot\"] do={ :put [/interface bridge port get $i interface]; }").Split('\n');
            foreach (var (query, change) in new[] { ("/interface wifi", "datapath.client-isolation=yes"), ("/interface wireless", "default-forwarding=no") })
            {
                string[] names;
                try { names = router.Checked($":foreach i in=[{query} find] do={{ :put [{query} get $i name]; }}").Split('\n'); }
                catch (InvalidOperationException) { continue; }
                foreach (var w in names.Intersect(hotspotPorts)) Apply("Wi-Fi client isolation", $"{query} set [find where name={RouterScripts.Quote(w)}] {change}", log);
            }
            Apply("WAN routing / PCC", RouterScripts.Routing(wans, network.Gateway, managementInterface), log);
            foreach (var p in options.Ports)
            {
                var q = RouterScripts.Quote(p.Name);
                string expected = p.Role == PortRole.Hotspot ? "mw-hotspot" : managementInterface;
                if (p.Role == PortRole.WAN) Apply("Verify WAN " + p.Name, $":if ([:len [/interface bridge port find where interface={q}]] != 0) do={{ :error \"WAN remains in a bridge\"; }}; " + $":if ([:len [/interface list member find where list=\"WAN\" interface={q}]] != 1) do={{ :error \"WAN list verification failed\"; }}", log);
                else if (p.Role == PortRole.Hotspot || managementBridge) Apply($"Verify {p.Role} {p.Name}", $":if ([:len [/interface bridge port find where interface={q} bridge={RouterScripts.Quote(expected)}]] != 1) do={{ :error \"Port role verification failed\"; }}", log);
            }
            foreach (var direction in new[] { "in", "out" })
            {
                string tracked = RouterScripts.Quote("zalbevia:hotspot-no-fasttrack-" + direction);
                Apply("FastTrack accounting exclusion", RouterScripts.Ensure("/ip firewall filter", "comment=" + tracked, $"chain=forward {direction}-interface=\"mw-hotspot\" connection-state=established,related action=accept comment={tracked} disabled=no") +
                    "; :local ft [/ip firewall filter find where action=fasttrack-connection]; :if ([:len $ft] > 0) do={ /ip firewall filter move [find where comment=" + tracked + "] destination=[:pick $ft 0]; }", log);
            }
            Apply("Hotspot sharing protection", RouterScripts.Ensure("/ip firewall mangle", "comment=\"zalbevia:block-hotspot-sharing\"", "chain=postrouting out-interface=\"mw-hotspot\" action=change-ttl new-ttl=set:1 passthrough=yes comment=\"zalbevia:block-hotspot-sharing\" disabled=no"), log);
            router.Checked("/ip firewall filter remove [find where dynamic=no comment=\"zalbevia:block-vpn-bypass\"]");
            for (int index = 0; index < 4; index++) Apply("VPN protection", RouterScripts.Template("VPN " + index, network, directory, dns), log);
            Apply("Voucher expiry script", RouterScripts.Ensure("/system script", "name=\"mw-update-config\"", "name=\"mw-update-config\" policy=read,write,policy,test,sensitive comment=\"zalbevia:config:v8\" source=" + RouterScripts.Quote(System.Text.Encoding.UTF8.GetString(files["quota.rsc"]))), log);
            Apply("Voucher expiry scheduler", RouterScripts.Ensure("/system scheduler", "name=\"mw-update-config\"", "name=\"mw-update-config\" start-time=startup interval=5m on-event=\"/system script run mw-update-config\" policy=read,write,policy,test,sensitive comment=\"zalbevia:config:v8\" disabled=no"), log);
            foreach (var file in PortalFiles) { log("Upload and verify " + file + "..."); router.UploadVerified(directory, file, files[file]); }
            // Activate only after every dependency exists.
            Apply("Verify configuration", ":if ([:len [/ip hotspot find where name=\"mw-hotspot\" disabled=no]] != 1) do={ :error \"Hotspot verification failed\"; }; " +
                ":if ([:len [/ip dhcp-server find where name=\"mw-hotspot-dhcp\" disabled=no]] != 1) do={ :error \"DHCP verification failed\"; }; " +
                ":if ([:len [/system scheduler find where name=\"mw-update-config\" disabled=no]] != 1) do={ :error \"Scheduler verification failed\"; }; " +
                ":if ([/system scheduler get [find where name=\"mw-update-config\"] interval] != 5m) do={ :error \"Scheduler interval verification failed\"; }; " +
                ":if ([:len [/ip address find where address=" + RouterScripts.Quote(network.Address) + " interface=\"mw-hotspot\"]] != 1) do={ :error \"Hotspot IP verification failed\"; }; " +
                RouterScripts.Ensure("/system script", "name=\"zalbevia-binding\"", "name=\"zalbevia-binding\" comment=\"Zalbevia App Binding v1; mode=autoConfiguration\" source=\":return true;\""), log);
            if (setupRemote != null) await setupRemote(token);
            log($"Auto Config complete. Portal: http://wifi.login | Hotspot: {network.Gateway} | Users: {options.Users}");
        }
        catch (Exception ex) when (bound) { throw new InvalidOperationException("Account binding succeeded, but router setup is incomplete. Partial router changes remain. Retry with the SAME router and account.\n" + ex.Message, ex); }
    }

    void Apply(string label, string script, Action<string> log)
    {
        log(label + "...");
        try { router.Checked(script); }
        catch (Exception ex) { throw new InvalidOperationException(label + " failed. " + ex.Message, ex); }
    }

    private byte[] ReadAsset(string filename)
    {
        using var resource = typeof(AutoConfigurator).Assembly.GetManifestResourceStream("ZalbeVia.Config.Portal." + filename);
        if (resource == null) return File.ReadAllBytes(Path.Combine(assets, filename));
        using var ms = new MemoryStream();
        resource.CopyTo(ms);
        return ms.ToArray();
    }

    private static readonly string[] PortalFiles = { "login.html", "alogin.html", "redirect.html", "status.html" };
}

public sealed class AdvancedModeRequiredException : InvalidOperationException
{
    public AdvancedModeRequiredException() : base("Advanced device mode is required.") { }
}

public static class DeviceModeSetup
{
    public const string UpdateCommand = "/system device-mode update mode=advanced";
    public const string ConfirmationMessage = "MikroTik ၏ Reset ခလုတ်ကို ၁ချက်နှိပ်လိုက်ပါ၊ Reboot ဖြစ်သွားပြီးပြန်တက်လာပါက Retry နှိပ်ပါ";
    public static bool IsRequired(string output)
    {
        var match = Regex.Match(output, @"(?:^|\n)\s*mode:\s*(\S+)", RegexOptions.IgnoreCase);
        return (match.Success && !match.Groups[1].Value.Equals("advanced", StringComparison.OrdinalIgnoreCase)) || Regex.IsMatch(output, @"(?:hotspot|scheduler|fetch):\s*no\b", RegexOptions.IgnoreCase);
    }
}
