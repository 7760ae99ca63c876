/*
 * Validates router setup input and derives the Hotspot subnet. Validate checks credentials, builds
 * a HotspotNetwork from the gateway and user count, rejects a management host inside that subnet,
 * then checks the ports. HotspotNetwork holds IPv4 addresses as big-endian uints, so masks and
 * pool ranges are plain integer arithmetic.
 */
namespace ZalbeVia.Config.Models;

using System.Net;
using System.Net.Sockets;

public enum WanMode { Auto, Manual }
public enum PortRole { WAN, Free, Hotspot }
public sealed record SetupOptions(string Host, string Email, string Password, int Users, string Gateway, IReadOnlyList<PortOptions> Ports)
{
    public HotspotNetwork Validate(bool requirePassword = true)
    {
        // The password can be skipped when requirePassword is false, but the email is always
        // required.
        if (string.IsNullOrWhiteSpace(Email) || requirePassword && string.IsNullOrEmpty(Password)) throw new ArgumentException("Subscription email and password are required.");
        var network = HotspotNetwork.Create(Gateway, Users);
        if (network.Contains(Host)) throw new ArgumentException("Management IP overlaps the Hotspot subnet.");
        ValidatePorts();
        return network;
    }
    public void ValidatePorts()
    {
        // At least three ports are needed, with unique, non-blank names, so that each of the three
        // roles can get one.
        if (Ports.Count < 3 || Ports.Select(p => p.Name).Distinct().Count() != Ports.Count || Ports.Any(p => string.IsNullOrWhiteSpace(p.Name))) throw new ArgumentException("Assign each detected Ethernet port once.");
        foreach (var role in Enum.GetValues<PortRole>()) if (!Ports.Any(p => p.Role == role)) throw new ArgumentException($"Select at least one {role} port.");
        foreach (var p in Ports.Where(p => p.Role == PortRole.WAN && p.Mode == WanMode.Manual)) 
        {
            HotspotNetwork.Parse(p.Address); HotspotNetwork.Parse(p.Gateway); 
            if(p.Prefix<1||p.Prefix>32)throw new ArgumentException("Invalid prefix for "+p.Name+"."); 
            foreach(var dns in DnsAddresses(p.Dns))HotspotNetwork.Parse(dns);
        }
    }
    public static string[] DnsAddresses(string dns) => dns.Split([',',' ','\t','\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
}
public sealed record HotspotNetwork(string Gateway, int Prefix, string Network, string Pool)
{
    public string Address=>$"{Gateway}/{Prefix}";
    public static uint Parse(string value)
    {
        // The four-part byte check rejects shorthand forms such as "10.1", which
        // IPAddress.TryParse would otherwise accept.
        if(!IPAddress.TryParse(value, out var ip)||ip.AddressFamily!=AddressFamily.InterNetwork||value.Split('.').Length!=4||value.Split('.').Any(x=>!byte.TryParse(x,out _))) throw new ArgumentException("Enter a valid IPv4 address.");
        var b=ip.GetAddressBytes();return ((uint)b[0]<<24)|((uint)b[1]<<16)|((uint)b[2]<<8)|b[3];
    }
    public static string Format(uint ip)=>$"{ip>>24}.{(ip>>16)&255}.{(ip>>8)&255}.{ip&255}";
    public static HotspotNetwork Create(string gateway,int users)
    {
        // Only 250, 500 or 1000 users are accepted, mapping to /24, /23 and /22.
        int prefix = users switch { 250 => 24, 500 => 23, 1000 => 22, _ => throw new ArgumentException("Choose 250, 500 or 1000 users.") };
        // A first octet of 0 or 224 and above is refused, and so is a last octet of 0 or 255.
        var g=Parse(gateway); if(g>>24==0||g>>24>=224||((g&255)is 0 or 255)) throw new ArgumentException("Enter a usable unicast Hotspot gateway.");
        var mask=uint.MaxValue<<(32-prefix);var network=g&mask;var first=network+10;var last=(network|~mask)-1;var ranges=new List<string>();
        if(g<first||g>last)ranges.Add(Format(first)+"-"+Format(last)); else { if(first<g)ranges.Add(Format(first)+"-"+Format(g-1));if(g<last)ranges.Add(Format(g+1)+"-"+Format(last));}
        return new(Format(g),prefix,$"{Format(network)}/{prefix}",string.Join(',',ranges));
    }
    /// <summary>
    /// Shifting the gateway right and then left clears its host bits, just as the mask does for the
    /// address.
    /// </summary>
    public bool Contains(string ip)=>(Parse(ip)&(uint.MaxValue<<(32-Prefix)))==(Parse(Gateway)>>(32-Prefix)<<(32-Prefix));
}
