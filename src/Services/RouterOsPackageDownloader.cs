/*
 * Downloads a RouterOS package into memory and caches it on disk in a folder named by the SHA-256
 * hex of the absolute URL. DownloadCached reuses a saved package only when the package and its
 * recorded hash both exist, it is at least 1024 bytes and its hash matches. Otherwise it calls
 * Download and saves the result. IO and access errors on the cache are only logged, so the
 * downloaded bytes are still returned.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
namespace ZalbeVia.Config.Services;
public sealed class RouterOsPackageDownloader
{
 private readonly HttpClient http;
 public RouterOsPackageDownloader(HttpClient http){this.http=http;}
 public async Task<byte[]> DownloadCached(Uri uri,Action<long,long?> progress,Action<string> log,CancellationToken cancellationToken=default,string? cacheRoot=null)
 {
  // Keep successful downloads private and reuse them by canonical package URL,
  // so multiple routers do not fetch identical multi-megabyte data repeatedly.
  cacheRoot??=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalbeVia","Config","PackageCache");
  // Hashing the URL gives a fixed-length folder name that is safe in a path, and the same URL
  // always maps to the same folder.
  var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
  string folder=Path.Combine(cacheRoot,key),file=Path.Combine(folder,"package.npk"),hashFile=Path.Combine(folder,"sha256.txt");
  try
  {
   if(File.Exists(file)&&File.Exists(hashFile))
   {
    var cached=await File.ReadAllBytesAsync(file,cancellationToken);
    var expected=await File.ReadAllTextAsync(hashFile,cancellationToken);
    if(cached.Length>=1024&&Convert.ToHexString(SHA256.HashData(cached))==expected)
    {log("Using saved package: "+Path.GetFileName(uri.LocalPath));progress(cached.Length,cached.Length);return cached;}
    log("Saved package is incomplete or damaged; downloading again.");
   }
  }
  catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){log("Cannot read saved package; downloading again. "+ex.Message);}
  log("Downloading "+Path.GetFileName(uri.LocalPath)+"...");
  var bytes=await Download(uri,progress,cancellationToken);
  // Writing to a unique temp file and then moving it means a half-written file never appears as
  // package.npk.
  var temp=Path.Combine(folder,Guid.NewGuid().ToString("N")+".tmp");
  try
  {
   Directory.CreateDirectory(folder);await File.WriteAllBytesAsync(temp,bytes,cancellationToken);
   // The hash is written after the move, so if that write fails, the missing or stale hash fails
   // the next check and the package is fetched again.
   File.Move(temp,file,true);await File.WriteAllTextAsync(hashFile,Convert.ToHexString(SHA256.HashData(bytes)),cancellationToken);
   log("Package saved for reuse on other routers.");
  }
  catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){log("Package downloaded, but could not be saved for reuse. "+ex.Message);}
  finally{try{File.Delete(temp);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}}
  return bytes;
 }
 public async Task<byte[]> Download(Uri uri,Action<long,long?> progress,CancellationToken cancellationToken=default)
 {
  using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,cancellationToken);response.EnsureSuccessStatusCode();
  // A text content type, such as an HTML error page sent with status 200, is rejected before the
  // body is read.
  if(response.Content.Headers.ContentType?.MediaType?.Contains("text")==true)throw new IOException("Invalid package download.");
  var total=response.Content.Headers.ContentLength;using var source=await response.Content.ReadAsStreamAsync(cancellationToken);
  using MemoryStream output=new();var data=new byte[1<<16];progress(0,total);int read;
  // Progress stops once more bytes arrive than Content-Length announced, so callers never see a
  // count above the total.
  while((read=await source.ReadAsync(data,cancellationToken))>0){await output.WriteAsync(data.AsMemory(0,read),cancellationToken);if(!total.HasValue||output.Length<=total.Value)progress(output.Length,total);}
  // Example: with Content-Length 5000 and 4096 bytes received, this throws; without a length, any
  // body of at least 1024 bytes passes.
  if(output.Length<1024||(total.HasValue&&output.Length!=total.Value))throw new IOException("Invalid or incomplete package download.");
  progress(output.Length,output.Length);return output.ToArray();
 }
}
