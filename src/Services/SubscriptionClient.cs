/*
 * Talks JSON over HTTP to the subscription server. Login returns a bearer token, the router list
 * check enforces a per-account limit, and Bind records a router's Software ID using such a token.
 * Every request goes through Send, which turns transport failures and timeouts into a "No
 * Internet" InvalidOperationException. Server refusals become InvalidOperationException with a
 * user-facing text chosen by ErrorMessage.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace ZalbeVia.Config.Services;
public sealed class SubscriptionClient:ISubscriptionClient,IDisposable
{
 private readonly HttpClient http;
 public SubscriptionClient(HttpMessageHandler? handler=null)
 {
  // Redirects are not followed, so a 3xx reaches the checks as an unsuccessful status.
  handler??=new HttpClientHandler{AllowAutoRedirect=false};
  // Relative paths such as /api/login resolve against this base. A timeout after 35 seconds raises
  // TaskCanceledException, which Send maps to No Internet.
  http=new HttpClient(handler){BaseAddress=RemoteAccessSetupService.Endpoint,Timeout=TimeSpan.FromSeconds(35)};
 }
 private async Task<JsonElement> Post(string path,object body,string? token=null)
 {
  using var request=new HttpRequestMessage(HttpMethod.Post,path){Content=JsonContent.Create(body)};
  if(token!=null)request.Headers.Authorization=new("Bearer",token);
  using var response=await Send(request);
  JsonDocument document;
  try{document=JsonDocument.Parse(await response.Content.ReadAsStringAsync());}
  catch(JsonException)
  {throw new InvalidOperationException("Subscription server returned an invalid response.");}
  using(document)
  {
  var data=document.RootElement;
  // A body with ok set to false fails even under a 2xx status; a missing or true ok passes.
  if(data.ValueKind!=JsonValueKind.Object||!response.IsSuccessStatusCode||Is(data,"ok",false))
   throw new InvalidOperationException(ErrorMessage(data,(int)response.StatusCode));
  // The element is cloned because it would become invalid once the document is disposed at the end
  // of this block.
  return data.Clone();
  }
 }
 // Keep subscription messages consistent even if callers use different
 // transports or a socket drops after the server already applied a request.
 private async Task<HttpResponseMessage> Send(HttpRequestMessage request)
 {
  try{return await http.SendAsync(request);}
  catch(HttpRequestException){throw new InvalidOperationException("No Internet");}
  catch(TaskCanceledException){throw new InvalidOperationException("No Internet");}
 }
 private static string Text(JsonElement data,string key)=>data.ValueKind==JsonValueKind.Object&&data.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString()??"":"";
 private static string ErrorMessage(JsonElement data,int status)
 {
  // Message text is lowercased so matches ignore case, and codes and known messages win over the
  // status fallbacks. Example: a 409 mentioning another subscriber gives the other-email text, and
  // any other 409 gives the router-limit text.
  var code=Text(data,"code");var text=Text(data,"message").ToLowerInvariant();
  if(code=="EMAIL_NOT_REGISTERED"||text=="email is not registered.")return "Email is not registered";
  if(code=="WRONG_PASSWORD"||text=="wrong password.")return "Wrong password";
  if(text.Contains("invalid email or password"))return "Invalid email or password";
  if(status==401)return "Session expired. Please log in again.";
  if(status==403)return "Subscription is inactive or expired.";
  if(status==409)return text.Contains("another subscriber")?"This router is already used with another email.":"Your email has reached its router limit.";
  if(status>=500)return "Login server is unavailable.";
  return "Login request failed.";
 }
 /// <summary>
 /// Logs in, lists the account's routers and returns the token unless this Software ID is new and
 /// the account is already full.
 /// </summary>
 public async Task<string> LoginForRouter(string email,string password,string softwareId)
 {
  var user=await LoginData(email,password);var token=Text(user,"token");
  using var request=new HttpRequestMessage(HttpMethod.Get,"/api/router/list");request.Headers.Authorization=new("Bearer",token);
  using var response=await Send(request);JsonDocument document;
  try{document=JsonDocument.Parse(await response.Content.ReadAsStringAsync());}catch(JsonException){throw new InvalidOperationException("Subscription server returned an invalid response.");}
  // Unlike Post, this response is not checked for ok set to false.
  using var owned=document;var data=document.RootElement;if(data.ValueKind!=JsonValueKind.Object||!response.IsSuccessStatusCode)throw new InvalidOperationException(ErrorMessage(data,(int)response.StatusCode));
  if(!data.TryGetProperty("items",out var items)||items.ValueKind!=JsonValueKind.Array)throw new InvalidOperationException("Could not verify registered routers.");
  var routers=items.EnumerateArray().ToArray();
  // Only a new Software ID for a full subscriber is blocked; updates for the
  // saved router must continue to reach the submit endpoint's update branch.
  var limit=user.TryGetProperty("maxRouters",out var value)&&value.TryGetInt32(out var max)?Math.Max(1,max):1;
  // The limit is maxRouters raised to at least 1, or 1 when it is missing or not an integer.
  // Example: with a limit of 2 and two listed routers, this throws unless one of them already has
  // this Software ID.
  if(!routers.Any(router=>Text(router,"software_id")==softwareId)&&routers.Length>=limit)
  {
   var list=string.Join("; ",routers.Select(router=>(string.IsNullOrWhiteSpace(Text(router,"router_model"))?"Unknown model":Text(router,"router_model"))+", "+Text(router,"software_id")));
   throw new InvalidOperationException("Your email is already used with ("+list+")");
  }
  return token;
 }
 /// <summary>
 /// Returns true only for that exact JSON boolean, so a missing or non-boolean flag never blocks.
 /// </summary>
 private static bool Is(JsonElement data,string key,bool value)=>data.TryGetProperty(key,out var item)&&item.ValueKind==(value?JsonValueKind.True:JsonValueKind.False);
 public async Task<string> Login(string email,string password)
 {
  return Text(await LoginData(email,password),"token");
 }
 private async Task<JsonElement> LoginData(string email,string password)
 {
 var data=await Post("/api/login",new{email=email.Trim(),password});
 // An explicit inactive, unusable or expired flag, or a missing or blank token string, rejects the
 // login.
 if(Is(data,"active",false)||Is(data,"usable",false)||Is(data,"expired",true)||
  !data.TryGetProperty("token",out var token)||token.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(token.GetString()))
  throw new InvalidOperationException("Subscription is not usable.");
 return data;
 }
 public async Task Bind(string token,string softwareId,string name,string model)
 {var data=await Post("/api/router/bind",new{softwareId,name,model},token);
 // Binding counts only when the server echoes this exact Software ID back.
 if(!data.TryGetProperty("boundSoftwareId",out var bound)||bound.GetString()!=softwareId)throw new InvalidOperationException("Server did not confirm the router Software ID.");}
 public void Dispose()=>http.Dispose();
}
