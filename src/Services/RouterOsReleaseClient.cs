using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
namespace ZalbeVia.Config.Services;
/// <summary>Reads the official RouterOS stable release pointer without executing or persisting remote code.</summary>
public sealed class RouterOsReleaseClient(HttpClient http)
{
 public static readonly Uri StableEndpoint=new("https://upgrade.mikrotik.com/routeros/NEWESTa7.stable");
 public static string ParseStable(string response)
 {
  // Takes the first whitespace-separated token. An empty response yields "", which the check below
  // rejects.
  var version=response.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"";
  // The provisioning compatibility range is RouterOS/SwOS 7. If MikroTik ever
  // changes this file format, reject it instead of generating mixed-version URLs.
  if(!Regex.IsMatch(version,@"^7\.\d+(?:\.\d+)?$",RegexOptions.CultureInvariant))
   throw new InvalidOperationException("MikroTik returned an invalid stable RouterOS version.");
  return version;
 }
 public async Task<string> Latest(CancellationToken cancellationToken=default)
 {
  using var request=new HttpRequestMessage(HttpMethod.Get,StableEndpoint);
  // No-cache makes intermediate caches revalidate, so a stale release pointer is not returned.
  request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true};
  using var response=await http.SendAsync(request,cancellationToken);
  response.EnsureSuccessStatusCode();
  return ParseStable(await response.Content.ReadAsStringAsync(cancellationToken));
 }
}
