/*
 * Wraps a remote HTTP API for automation flows and live-stream statistics, authenticated by an API
 * key. Send checks the key, sends it as a header and turns any non-2xx status into an exception,
 * and Json then reads the body under a byte cap and its own 20-second deadline before parsing it.
 * Streams and StreamStats first resolve the account id through UserId, which costs one extra
 * request per call. Small static readers take response fields leniently, truncating text and
 * falling back to empty, zero, null or the Unix epoch instead of throwing. All requests share one
 * HttpClient, which Dispose releases.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
namespace LiveDeck.Core;
/// <summary>
/// The last three positional values default to 0, so they can be left out when constructing the
/// record.
/// </summary>
public sealed record TiktoryStreamReport(
    string StreamId, DateTimeOffset StartedAt, long DurationSeconds,
    TiktoryCounters Counters, long PeakViewers, double AverageViewers,
    double EngagementRate, List<TiktoryGifter> TopGifters,
    List<TiktoryChatter> ChatLeaderboard, long CurrentViewers = 0,
    long TotalGifters = 0, double AverageWatchTimeSeconds = 0);
public sealed class TiktoryClient:IDisposable{
 readonly HttpClient http;
 public TiktoryClient(HttpMessageHandler?handler=null){
  // With redirects off, a 3xx response stays a 3xx and fails the success check in Send.
  handler??=new HttpClientHandler{AllowAutoRedirect=false};
  // Because Send uses ResponseHeadersRead, this timeout ends once the headers arrive, so Json sets
  // a separate deadline for reading the body.
  http=new(handler){Timeout=TimeSpan.FromSeconds(20)};
 }
 /// <summary>
 /// Trims the key, then requires 8 to 256 characters, all printable ASCII from '!' to '~'; for
 /// example " abcd1234 " passes as "abcd1234", while "abc 12345" fails on its inner space.
 /// </summary>
 public static string ValidateKey(string value){
  value=value.Trim();
  if(value.Length<8||value.Length>256||value.Any(c=>c<'!'||c>'~'))
   throw new InvalidDataException("Bitte einen gültigen CastMonkey-API-Key eingeben.");
  return value;
 }
 /// <summary>
 /// Builds a flat list from the tree: folders only add a path prefix, so a flow "Intro" inside
 /// folder "Show" becomes "Show / Intro". Input that is not an array, or nesting deeper than 20
 /// levels, adds nothing. A node without "name" or "id" makes GetProperty throw.
 /// </summary>
 public static List<TiktoryFlow> Parse(JsonElement tree){
  var result=new List<TiktoryFlow>();
  Collect(tree,"",0);
  return result;
  void Collect(JsonElement nodes,string prefix,int depth){
   if(depth>20||nodes.ValueKind!=JsonValueKind.Array)return;
   foreach(var node in nodes.EnumerateArray()){
    var name=node.GetProperty("name").GetString()??"Flow";
    // A node is a folder only when isFolder is the JSON literal true. Children are visited either
    // way, so a flow that has children is listed together with them.
    if(!node.TryGetProperty("isFolder",out var folder)||folder.ValueKind!=JsonValueKind.True){
     var events=new List<TiktoryNode>();
     if(node.TryGetProperty("eventNodes",out var array)&&array.ValueKind==JsonValueKind.Array)
      foreach(var ev in array.EnumerateArray())
       events.Add(new(ev.GetProperty("id").ToString(),ev.GetProperty("name").GetString()??"Startpunkt"));
     result.Add(new(node.GetProperty("id").ToString(),prefix+name,events));
    }
    if(node.TryGetProperty("children",out var children))
     Collect(children,prefix+name+" / ",depth+1);
   }
  }
 }
 /// <summary>
 /// On success the caller owns the response and must dispose it. On failure it is disposed here,
 /// and 401 or 403 gets a separate access message.
 /// </summary>
 async Task<HttpResponseMessage> Send(string key,string path,HttpMethod method,CancellationToken ct){
  using var request=new HttpRequestMessage(method,"https://app.tiktory.com"+path);
  request.Headers.Add("X-API-Key",ValidateKey(key));
  var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
  if(!response.IsSuccessStatusCode){
   var code=(int)response.StatusCode;response.Dispose();
   throw new InvalidOperationException(code is 401 or 403
    ?"CastMonkey hat den Zugriff abgelehnt. API-Key und Konto-Berechtigung prüfen."
    :$"CastMonkey antwortet mit HTTP {code}. Bitte später erneut versuchen.");
  }
  return response;
 }
 /// <summary>
 /// Stops with an error before a chunk would push the buffer past maxBytes: with the 4 MiB default
 /// (4,194,304 bytes), a buffer at 4,190,000 plus a full 8,192-byte chunk gives 4,198,192 and
 /// throws. The linked source cancels when the caller does or after 20 seconds.
 /// </summary>
 static async Task<JsonDocument> Json(HttpResponseMessage response,CancellationToken outer,int maxBytes=4*1024*1024){
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(outer);
  deadline.CancelAfter(TimeSpan.FromSeconds(20));
  var ct=deadline.Token;
  await using var input=await response.Content.ReadAsStreamAsync(ct);
  using var buffer=new MemoryStream();
  var chunk=new byte[8192];
  int read;
  while((read=await input.ReadAsync(chunk,ct))>0){
   if(buffer.Length+read>maxBytes)throw new InvalidDataException("CastMonkey-Antwort zu groß.");
   buffer.Write(chunk,0,read);
  }
  // Parse failures become InvalidDataException, the same type the size check throws.
  try{return JsonDocument.Parse(buffer.ToArray());}
  catch(JsonException){throw new InvalidDataException("CastMonkey hat ungültige Daten geliefert.");}
 }
 public async Task<List<TiktoryFlow>> Flows(string key,CancellationToken ct=default){
  using var response=await Send(key,"/flows/for-dropdown",HttpMethod.Get,ct);
  using var document=await Json(response,ct,2*1024*1024);
  return Parse(document.RootElement);
 }
 public async Task Run(string key,string flow,string node,bool queue,CancellationToken ct=default){
  if(string.IsNullOrWhiteSpace(flow)||string.IsNullOrWhiteSpace(node))
   throw new InvalidDataException("Flow und Startpunkt auswählen.");
  // Nothing is read from the body, so only the status code matters. The response is still
  // disposed.
  using var _=await Send(key,$"/flows/{Uri.EscapeDataString(flow)}/test/{Uri.EscapeDataString(node)}{(queue?"?addToQueue=true":"")}",HttpMethod.Post,ct);
 }
 public async Task<List<TiktoryStreamSummary>> Streams(string key,int limit=20,CancellationToken ct=default){
  // For example, 100 becomes 50 and 0 becomes 1.
  limit=Math.Clamp(limit,1,50);
  var userId=await UserId(key,ct);
  using var response=await Send(key,$"/stream-stats/{Uri.EscapeDataString(userId)}/overview?page=1&limit={limit}",HttpMethod.Get,ct);
  using var document=await Json(response,ct);
  if(!document.RootElement.TryGetProperty("streams",out var streams)||streams.ValueKind!=JsonValueKind.Array)
   throw new InvalidDataException("CastMonkey-Streamliste fehlt.");
  var rows=new List<TiktoryStreamSummary>();
  foreach(var row in streams.EnumerateArray()){
   var id=Text(row,"id",128);
   // Rows with a missing or empty id are skipped. endedAt becomes null when it is absent or does
   // not parse.
   if(id.Length==0)continue;
   rows.Add(new(id,Date(row,"startedAt"),
    row.TryGetProperty("endedAt",out var ended)&&ended.ValueKind==JsonValueKind.String&&DateTimeOffset.TryParse(ended.GetString(),out var e)?e:null,
    Number(row,"totalDiamonds"),Number(row,"peakViewers"),Decimal(row,"avgViewers"),Decimal(row,"engagementRate")));
  }
  // A row without a parsable startedAt carries the epoch, so it sorts last.
  return rows.OrderByDescending(x=>x.StartedAt).ToList();
 }
 public async Task<TiktoryStreamReport> StreamStats(string key,string streamId,CancellationToken ct=default){
  if(string.IsNullOrWhiteSpace(streamId)||streamId.Length>128)
   throw new InvalidDataException("CastMonkey-Stream fehlt.");
  var userId=await UserId(key,ct);
  using var response=await Send(key,$"/stream-stats/{Uri.EscapeDataString(userId)}/{Uri.EscapeDataString(streamId)}/overview",HttpMethod.Get,ct);
  using var document=await Json(response,ct);
  var root=document.RootElement;
  if(!root.TryGetProperty("stats",out var stats)||stats.ValueKind!=JsonValueKind.Object)
   throw new InvalidDataException("CastMonkey-Statistik fehlt.");
  // counters is required, and GetProperty throws KeyNotFoundException when it is absent.
  var counters=stats.GetProperty("counters");
  var gifters=new List<TiktoryGifter>();
  if(stats.TryGetProperty("topGifters",out var gifterArray)&&gifterArray.ValueKind==JsonValueKind.Array)
   foreach(var item in gifterArray.EnumerateArray().Take(10)){
    var name=Name(item,"viewerName");
    if(name.Length>0)gifters.Add(new(name,Number(item,"diamonds"),Https(item,"avatarUrl")));
   }
  var chatters=new List<TiktoryChatter>();
  if(stats.TryGetProperty("chatLeaderboard",out var chatArray)&&chatArray.ValueKind==JsonValueKind.Array)
   foreach(var item in chatArray.EnumerateArray().Take(100)){
    var name=Name(item,"displayName");
    if(name.Length>0)chatters.Add(new(name,Number(item,"messageCount"),Number(item,"likeCount"),Number(item,"shareCount"),Https(item,"avatarUrl")));
   }
  // Here startedAt is read as a Unix number through DateUnix, while Streams reads it as a date
  // string.
  return new(Text(stats,"streamId",128),DateUnix(stats,"startedAt"),Number(stats,"durationSeconds"),
   new(Number(counters,"diamonds"),Number(counters,"likes"),Number(counters,"comments"),Number(counters,"shares"),
    Number(counters,"follows"),Number(counters,"subscribes"),Number(counters,"gifts"),Number(counters,"totalJoins"),
    Number(counters,"newViewers"),Number(counters,"returningViewers")),
   Number(stats,"peakViewers"),Decimal(stats,"avgViewers"),Decimal(stats,"engagementRate"),gifters,chatters,
   Number(stats,"currentViewers"),Number(stats,"totalGifters"),Decimal(stats,"avgWatchTimeSeconds"));
 }
 async Task<string> UserId(string key,CancellationToken ct){
  using var response=await Send(key,"/users/me",HttpMethod.Get,ct);
  using var document=await Json(response,ct,1024*1024);
  var value=Text(document.RootElement,"id",128);
  if(value.Length==0)throw new InvalidDataException("CastMonkey-Konto-ID fehlt.");
  return value;
 }
 /// <summary>
 /// Non-string or missing values give "", and strings are cut to max characters.
 /// </summary>
 static string Text(JsonElement value,string property,int max)=>
  value.TryGetProperty(property,out var x)&&x.ValueKind==JsonValueKind.String?((x.GetString()??"")[..Math.Min((x.GetString()??"").Length,max)]):"";
 /// <summary>
 /// Truncates to 80 characters before removing control characters and trimming, so the result can
 /// be shorter than 80.
 /// </summary>
 static string Name(JsonElement value,string property)=>new string(Text(value,property,80).Where(c=>!char.IsControl(c)).ToArray()).Trim();
 /// <summary>
 /// Accepts only absolute https URLs without user info and returns the normalized form. Anything
 /// else gives null.
 /// </summary>
 static string? Https(JsonElement value,string property)=>Uri.TryCreate(Text(value,property,2048),UriKind.Absolute,out var uri)&&uri.Scheme==Uri.UriSchemeHttps&&uri.UserInfo.Length==0?uri.AbsoluteUri:null;
 /// <summary>
 /// Negative values become 0, and so do non-integral numbers such as 3.5, because TryGetInt64 fails
 /// on them.
 /// </summary>
 static long Number(JsonElement value,string property)=>value.TryGetProperty(property,out var x)&&x.ValueKind==JsonValueKind.Number&&x.TryGetInt64(out var n)?Math.Max(0,n):0;
 static double Decimal(JsonElement value,string property)=>value.TryGetProperty(property,out var x)&&x.ValueKind==JsonValueKind.Number&&x.TryGetDouble(out var n)&&double.IsFinite(n)?Math.Max(0,n):0;
 static DateTimeOffset Date(JsonElement value,string property)=>value.TryGetProperty(property,out var x)&&x.ValueKind==JsonValueKind.String&&DateTimeOffset.TryParse(x.GetString(),out var n)?n:DateTimeOffset.UnixEpoch;
 /// <summary>
 /// Values of 10,000,000,000 or more count as milliseconds, so 1,700,000,000 is read as seconds and
 /// 1,700,000,000,000 as milliseconds. Zero, negative or missing values give the epoch.
 /// </summary>
 static DateTimeOffset DateUnix(JsonElement value,string property)=>value.TryGetProperty(property,out var x)&&x.ValueKind==JsonValueKind.Number&&x.TryGetInt64(out var n)&&n>0?(n>=10_000_000_000?DateTimeOffset.FromUnixTimeMilliseconds(n):DateTimeOffset.FromUnixTimeSeconds(n)):DateTimeOffset.UnixEpoch;
 public void Dispose()=>http.Dispose();
}
