/*
 * Builds RouterOS commands as C# strings, mostly joined with "; " into one-line scripts. Quote
 * escapes each runtime value before it goes into a script. Ensure writes find-then-add-or-set
 * commands, and Template fills placeholders in named scripts read once from an embedded JSON
 * resource. Routing first removes its earlier rules and rebuilds the WAN list. With two or more
 * WANs it also adds per-connection-classifier mangle rules that start disabled, then appends
 * State, which enables the rules of WANs that are up and rebuilds default routes.
 */
using System.Globalization;
using ZalbeVia.Config.Models;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace ZalbeVia.Config.Services;
public static class RouterScripts
{
 // Script text is external data, whereas interpolation, quoting and preflight
 // variables stay deterministic C#. RouterOS receives the identical command.
 private static readonly Dictionary<string,string> Templates=Load();
 // The management host and real Hotspot subnet are runtime values.
 public static string ManagementAccess(string managementHost,string hotspotNetwork)=>"""
# Resolve the real management prefix and bridge from its router IP.
/system script remove [find where name="mw-management-hotspot"];
/system script add name="mw-management-hotspot" policy=read,write,policy,test comment="zalbevia:management-access:v1" source={
    :local mwHost {{managementHost}};
    :local mwHotspotNetwork {{hotspotNetwork}};
    :local mwAddressId "";
    :foreach mwId in=[/ip address find where disabled=no] do={
        :local mwCidr [:tostr [/ip address get $mwId address]];
        :if ([:pick $mwCidr 0 [:find $mwCidr "/"]] = $mwHost) do={
            :if ([:len $mwAddressId] > 0) do={ :error "Management IP is ambiguous"; };
            :set mwAddressId $mwId;
        };
    };
    :if ([:len $mwAddressId] = 0) do={ :error "Management IP is missing"; };
    :local mwInterface [/ip address get $mwAddressId interface];
    :if ($mwInterface = "mw-hotspot") do={ :error "Management must be separate from Hotspot"; };
    :local mwCidr [:tostr [/ip address get $mwAddressId address]];
    :local mwPrefix [:pick $mwCidr ([:find $mwCidr "/"] + 1) [:len $mwCidr]];
    :local mwNetwork ([:tostr [/ip address get $mwAddressId network]] . "/" . $mwPrefix);
    # Replace only our own rules, including the earlier manual repair.
    /ip firewall filter remove [find where dynamic=no comment="zalbevia:management-to-hotspot"];
    /ip firewall filter remove [find where dynamic=no comment="zalbevia:management-hotspot-replies"];
    # Hotspot inserts dynamic authentication jumps ahead of ordinary rules.
    # Insert both exceptions before the first forward rule, including those jumps.
    :local mwFirst [:pick [/ip firewall filter find where chain=forward] 0];
    :if ([:len $mwFirst] > 0) do={
        /ip firewall filter add chain=forward action=accept in-interface=$mwInterface out-interface="mw-hotspot" src-address=$mwNetwork dst-address=$mwHotspotNetwork connection-state=new,established,related disabled=no comment="zalbevia:management-to-hotspot" place-before=$mwFirst;
        /ip firewall filter add chain=forward action=accept in-interface="mw-hotspot" out-interface=$mwInterface src-address=$mwHotspotNetwork dst-address=$mwNetwork connection-state=established,related disabled=no comment="zalbevia:management-hotspot-replies" place-before=$mwFirst;
    } else={
        /ip firewall filter add chain=forward action=accept in-interface=$mwInterface out-interface="mw-hotspot" src-address=$mwNetwork dst-address=$mwHotspotNetwork connection-state=new,established,related disabled=no comment="zalbevia:management-to-hotspot";
        /ip firewall filter add chain=forward action=accept in-interface="mw-hotspot" out-interface=$mwInterface src-address=$mwHotspotNetwork dst-address=$mwNetwork connection-state=established,related disabled=no comment="zalbevia:management-hotspot-replies";
    };
};
# Reapply after boot, once Hotspot has installed its dynamic firewall jumps.
:local mwScheduler [/system scheduler find where name="mw-management-hotspot"];
:if ([:len $mwScheduler] = 0) do={
    /system scheduler add name="mw-management-hotspot" start-time=startup interval=0s policy=read,write,policy,test on-event=":delay 5s; /system script run mw-management-hotspot" disabled=no comment="zalbevia:management-access:v1";
} else={
    /system scheduler set $mwScheduler start-time=startup interval=0s policy=read,write,policy,test on-event=":delay 5s; /system script run mw-management-hotspot" disabled=no comment="zalbevia:management-access:v1";
};
/system script run mw-management-hotspot;
""".Replace("{{managementHost}}",Quote(managementHost)).Replace("{{hotspotNetwork}}",Quote(hotspotNetwork));
 /// <summary>
 /// Backslash is escaped first so the backslashes added for quotes and dollars are not doubled
 /// again. Escaping $ stops RouterOS variable expansion, and CR/LF escapes keep the value on one
 /// line. Example: a"b$c becomes "a\"b\$c".
 /// </summary>
 public static string Quote(string value)=>"\""+value.Replace("\\","\\\\").Replace("\"","\\\"").Replace("$","\\$").Replace("\r","\\r").Replace("\n","\\n")+"\"";
 /// <summary>
 /// Only the first match of selector is updated and any further duplicates are left alone. menu,
 /// selector and values are inserted verbatim, so runtime values in them must already be quoted.
 /// </summary>
 public static string Ensure(string menu,string selector,string values)=>$":local ids [{menu} find where {selector}]; :if ([:len $ids] = 0) do={{ {menu} add {values}; }} else={{ {menu} set [:pick $ids 0] {values}; }}";
 /// <summary>
 /// Runs once from the static field initializer, so a missing resource or unreadable JSON makes
 /// RouterScripts fail on first use.
 /// </summary>
 static Dictionary<string,string> Load(){using var stream=typeof(RouterScripts).Assembly.GetManifestResourceStream("ZalbeVia.Config.Assets.scripts.json")!;return JsonSerializer.Deserialize<Dictionary<string,string>>(stream)!;}
 /// <summary>
 /// An unknown label throws KeyNotFoundException. The network, directory and dns values go in
 /// unquoted, so they must already be valid script text.
 /// </summary>
 public static string Template(string label,HotspotNetwork network,string directory,string dns)=>Templates[label]
  .Replace("{{address}}",network.Address).Replace("{{network}}",network.Network).Replace("{{pool}}",network.Pool).Replace("{{gateway}}",network.Gateway)
  .Replace("{{directory}}",directory).Replace("{{dns}}",dns);
// Recompute a connectivity-gated PCC member set.
public static string State(IReadOnlyList<PortOptions> wans)
{
// Each WAN gets a 1-based number n that is used in variable names, mangle comments and the
// mw-wan{n} table, so list order decides which rules belong to which WAN.
var commands=new List<string>();for(var index=0;index<wans.Count;index++)
{var n=index+1;var wan=wans[index];var nameRef=Quote(wan.Name);commands.Add($":local mwBound{n} false");
// An Auto WAN counts as up only when an enabled DHCP client on its interface reports bound; any
// other mode only needs the interface to be running.
if(wan.Mode==WanMode.Auto){commands.Add($":local mwClient{n} [/ip dhcp-client find where interface={nameRef} and disabled=no]");commands.Add($":if ([:len $mwClient{n}] > 0) do={{ :local mwDhcp{n} [:pick $mwClient{n} 0]; :if ([/ip dhcp-client get $mwDhcp{n} status] = \"bound\") do={{ :set mwBound{n} true; }}; }}");}
else commands.Add($":if ([/interface get [find where name={nameRef}] running]) do={{ :set mwBound{n} true; }}");
// The four mangle rules of WAN n are enabled exactly when it is up, so a down WAN gets no new PCC
// connections. With one WAN, no such rules exist and nothing is found.
foreach(var id in new[]{"incoming","split","route","output"})
commands.Add($":foreach item in=[/ip firewall mangle find where comment=\"zalbevia:pcc:{id}:wan{n}\"] do={{ /ip firewall mangle set $item disabled=(!$mwBound{n}); }}");}
// comment~ is a regex match, so every zalbevia:pcc route is removed and then rebuilt from the
// current gateways.
commands.Add(":foreach item in=[/ip route find where comment~\"zalbevia:pcc\"] do={ /ip route remove $item; }");
// Second pass: create the routing table if it is missing and find the gateway. The gateway stays
// empty for an unbound DHCP client or an empty static Gateway, and then that WAN gets no routes.
for(var index=0;index<wans.Count;index++){var n=index+1;var wan=wans[index];var nameRef=Quote(wan.Name);commands.Add($":if ([:len [/routing table find where name=\"mw-wan{n}\"]] = 0) do={{ /routing table add fib name=\"mw-wan{n}\" comment=\"zalbevia:pcc\"; }}");
commands.Add($":local mwGateway{n} \"\"");if(wan.Mode==WanMode.Auto){commands.Add($":local mwRouteClient{n} [/ip dhcp-client find where interface={nameRef} and disabled=no]");commands.Add($":if ([:len $mwRouteClient{n}] > 0) do={{ :local mwRouteDhcp{n} [:pick $mwRouteClient{n} 0]; :if ([/ip dhcp-client get $mwRouteDhcp{n} status] = \"bound\") do={{ :set mwGateway{n} [/ip dhcp-client get $mwRouteDhcp{n} gateway]; }}; }}");}
else{commands.Add($":set mwGateway{n} {Quote(wan.Gateway)}");}
// Appending %interface pins the next hop to that WAN, so a gateway G on ether2 becomes G%ether2.
commands.Add($":if ($mwGateway{n} != \"\") do={{ :set mwGateway{n} ($mwGateway{n} . \"%\" . {nameRef}); }}");
// In main, WAN n gets distance n, so the first listed WAN with a gateway carries unmarked traffic
// and later WANs back it up in order.
commands.Add($":if ($mwGateway{n} != \"\") do={{ /ip route add dst-address=0.0.0.0/0 gateway=$mwGateway{n} routing-table=main distance={n} check-gateway=none comment=\"zalbevia:pcc:main:wan{n}\"; }}");}
// Every PCC routing table keeps every WAN. The selected WAN remains primary;
// other WANs are higher-distance backups of the same table.
for(var tableIndex=1;tableIndex<=wans.Count;tableIndex++)
{for(var wanIndex=1;wanIndex<=wans.Count;wanIndex++){
// Example with three WANs: table mw-wan2 gets wan2 at distance 1, wan1 at 11 and wan3 at 13.
commands.Add($":if ($mwGateway{wanIndex} != \"\") do={{ /ip route add dst-address=0.0.0.0/0 gateway=$mwGateway{wanIndex} routing-table=mw-wan{tableIndex} distance={(wanIndex==tableIndex?1:10+wanIndex)} check-gateway=none comment=\"zalbevia:pcc:table{tableIndex}:wan{wanIndex}\"; }}");}}
// Joining into one line keeps the :local variables set earlier visible to the later commands that
// read them.
return string.Join("; ",commands);
}
/// <summary>
/// gateway is the Hotspot gateway address, which is exempted from PCC. managementInterface joins
/// the PCC LAN list and must not be the Hotspot bridge.
/// </summary>
public static string Routing(IReadOnlyList<PortOptions> wans,string gateway,string managementInterface="bridge")
{
// Cleanup comes first so a rerun replaces its earlier output. Auto-added WAN members are removed
// while the WAN list itself is kept.
var commands=new List<string>{
"/ip firewall mangle remove [find where comment~\"zalbevia:pcc\"]",
"/ip firewall filter remove [find where dynamic=no comment~\"^zalbevia:pcc:no-fasttrack:\"]",
":if ([:len [/interface list find where name=\"WAN\"]] = 0) do={ /interface list add name=\"WAN\" comment=\"zalbevia:auto\"; }",
"/interface list member remove [find where list=\"WAN\" comment=\"zalbevia:auto\"]"};
// The PCC LAN list and the accept exemptions exist only for two or more WANs.
if(wans.Count>1){
commands.Add(":if ("+Quote(managementInterface)+" = \"mw-hotspot\") do={ :error \"Management must be separate from Hotspot\"; }");
// Membership is rebuilt on every run, with the Hotspot added here and the management interface
// added next.
commands.Add(":if ([:len [/interface list find where name=\"mw-pcc-lan\"]] = 0) do={ /interface list add name=\"mw-pcc-lan\" comment=\"zalbevia:pcc\"; }; /interface list member remove [find where list=\"mw-pcc-lan\"]; /interface list member add list=\"mw-pcc-lan\" interface=\"mw-hotspot\" comment=\"zalbevia:pcc\"");
commands.Add("/interface list member add list=\"mw-pcc-lan\" interface="+Quote(managementInterface)+" comment=\"zalbevia:pcc\"");
// These accepts are appended before any WAN mark rule, and accept ends mangle processing for that
// packet. As a result, traffic to the router and to its connected subnets is never marked.
commands.Add("/ip firewall mangle add chain=prerouting in-interface-list=\"mw-pcc-lan\" dst-address-type=local action=accept comment=\"zalbevia:pcc:lan-local\"");
// Any router-owned prefix is obviously not Internet traffic and must stay local.
commands.Add(":foreach mwIp in=[/ip address find where disabled=no] do={ :local mwCidr [:tostr [/ip address get $mwIp address]]; :local mwPrefix [:pick $mwCidr ([:find $mwCidr \"/\"] + 1) [:len $mwCidr]]; :local mwSubnet ([:tostr [/ip address get $mwIp network]] . \"/\" . $mwPrefix); /ip firewall mangle add chain=prerouting in-interface-list=\"mw-pcc-lan\" dst-address=$mwSubnet action=accept comment=\"zalbevia:pcc:connected\"; }");
commands.Add(":if ([:len [/interface list find where name=\"LAN\"]] = 0) do={ /interface list add name=\"LAN\" comment=\"zalbevia:auto\"; }");
commands.Add(":if ([:len [/interface list member find where list=\"LAN\" interface=\"mw-hotspot\"]] = 0) do={ /interface list member add list=\"LAN\" interface=\"mw-hotspot\" comment=\"zalbevia:auto\"; }");
// Device DNS/DHCP and the walled-garden redirect must never enter PCC.
foreach(var (line,id) in new[]{("dst-address-type=local","local"),("hotspot=local-dst","hotspot-local-dst"),("dst-address="+Quote(gateway),"hotspot-gateway"),("hotspot=!auth","hotspot-unauth")})
commands.Add($"/ip firewall mangle add chain=prerouting in-interface=\"mw-hotspot\" {line} action=accept comment=\"zalbevia:pcc:{id}\"");}
for(var i=0;i<wans.Count;i++){var n=i+1;var name=Quote(wans[i].Name);
commands.Add($":if ([:len [/interface list member find where list=\"WAN\" interface={name}]] = 0) do={{ /interface list member add list=\"WAN\" interface={name} comment=\"zalbevia:auto\"; }}");
// Inside the loop this holds exactly when there are two or more WANs. These rules are created
// disabled, and State enables them for WANs that are up.
if(wans.Count!=1){
// Existing replies keep their WAN; new classified traffic uses PCC counters.
commands.Add($"/ip firewall mangle add chain=prerouting in-interface={name} connection-mark=no-mark connection-state=new action=mark-connection new-connection-mark=\"mw-wan{n}-conn\" passthrough=yes disabled=yes comment=\"zalbevia:pcc:incoming:wan{n}\"");
// Example: with two WANs, 2/0 marks wan1 and 2/1 marks wan2, since the classifier hashes into
// wans.Count buckets and bucket i goes to WAN i+1.
commands.Add($"/ip firewall mangle add chain=prerouting in-interface-list=\"mw-pcc-lan\" dst-address-type=!local connection-mark=no-mark connection-state=new per-connection-classifier=both-addresses-and-ports:{wans.Count}/{i} action=mark-connection new-connection-mark=\"mw-wan{n}-conn\" passthrough=yes disabled=yes comment=\"zalbevia:pcc:split:wan{n}\"");
// After ZalbeVia learns a healthy upstream gateway, reuse that connection's WAN mark.
commands.Add($"/ip firewall mangle add chain=prerouting in-interface-list=\"mw-pcc-lan\" connection-mark=\"mw-wan{n}-conn\" action=mark-routing new-routing-mark=\"mw-wan{n}\" passthrough=no disabled=yes comment=\"zalbevia:pcc:route:wan{n}\"");
// Marked return traffic must leave an existing RouterOS fasttrack
// connection; otherwise its egress router can be skipped. Keep this rule
// above the generated fasttrack-connection action.
var returnRule=$"chain=forward connection-state=established,related connection-mark=\"mw-wan{n}-conn\" action=accept comment=\"zalbevia:pcc:no-fasttrack:wan{n}\"";
// These filters match the removal pattern at the top, so each run replaces them instead of piling
// them up.
commands.Add($":local mwFasttrack [/ip firewall filter find where action=fasttrack-connection]; :if ([:len $mwFasttrack] > 0) do={{ /ip firewall filter add {returnRule} place-before=[:pick $mwFasttrack 0]; }} else={{ /ip firewall filter add {returnRule}; }}");
// Router-originated packets on a connection marked for WAN n get the same routing mark, so they
// leave through WAN n.
commands.Add($"/ip firewall mangle add chain=output connection-mark=\"mw-wan{n}-conn\" action=mark-routing new-routing-mark=\"mw-wan{n}\" passthrough=no disabled=yes comment=\"zalbevia:pcc:output:wan{n}\"");}}
// State runs in the same script, so the disabled rules above are enabled and the routes are
// rebuilt right away.
commands.Add(State(wans));
return string.Join("; ",commands);}
/// <summary>
/// routerDate is the router's own date text and only selects the output format. The clock value
/// comes from utcNow shifted to UTC+06:30.
/// </summary>
public static string Time(string routerDate,DateTimeOffset utcNow)
{
 // Myanmar uses UTC+06:30 year-round; do not apply daylight-saving rules.
 var myanmarTime=utcNow.ToOffset(TimeSpan.FromMinutes(390));
 // A hyphen means the router shows numeric dates, so yyyy-MM-dd is sent. Otherwise MMM/dd/yyyy is
 // sent with the month abbreviation lowercased, such as jan.
 var date=routerDate.Contains('-')?myanmarTime.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):myanmarTime.ToString("MMM/dd/yyyy",CultureInfo.InvariantCulture).ToLowerInvariant();
 // Autodetect is turned off so the zone stays matched to the time sent.
 return $"/system clock set time-zone-name=\"Asia/Yangon\" time-zone-autodetect=no date={Quote(date)} time={Quote(myanmarTime.ToString("HH:mm:ss",CultureInfo.InvariantCulture))}; /system ntp client set enabled=yes mode=unicast servers=\"pool.ntp.org,time.google.com,time.cloudflare.com\"";
}
}
