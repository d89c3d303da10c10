// Stand-in for the CastMonkey web API at app.tiktory.com, which can't be reached here: an
// HttpMessageHandler for TiktoryClient that answers from an account file (stubs/tiktory-account.json:
// API key, user id, flow tree, streams with their statistics). It checks X-API-Key (401 otherwise),
// answers 404 for an unknown flow, node or stream, honours limit and records each flow run.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
namespace LiveDeck.Stubs;
/// <summary>
/// Matches the request method and unescaped path segments against the parsed account file. Only the
/// first X-API-Key value is compared. The stream list defaults to 20 rows and drops each row's
/// stats. A flow run searches nested children recursively, then is added to Runs under a lock.
/// </summary>
public sealed class TiktoryApiStub:HttpMessageHandler{
 readonly JsonObject account;
 public List<(string Flow,string Node,bool Queued)> Runs{get;}=[];
 public TiktoryApiStub(string accountFile)=>account=JsonNode.Parse(File.ReadAllText(accountFile))!.AsObject();
 protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct){
  if(!request.Headers.TryGetValues("X-API-Key",out var keys)||keys.First()!=account["apiKey"]?.ToString())
   return Answer(HttpStatusCode.Unauthorized,new JsonObject{["message"]="Invalid API key"});
  var uri=request.RequestUri!;
  var path=uri.AbsolutePath.Split('/',StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
  var query=uri.Query.TrimStart('?').Split('&').Select(x=>x.Split('=',2)).Where(x=>x.Length==2).ToDictionary(x=>x[0],x=>x[1]);
  var user=account["userId"]!.ToString();
  var streams=account["streams"]!.AsArray();
  return (request.Method.Method,path) switch{
   ("GET",["users","me"])=>Answer(HttpStatusCode.OK,new JsonObject{["id"]=user}),
   ("GET",["flows","for-dropdown"])=>Answer(HttpStatusCode.OK,account["flows"]!.DeepClone()),
   ("POST",["flows",var flow,"test",var node])=>RunFlow(flow,node,query.GetValueOrDefault("addToQueue")=="true"),
   ("GET",["stream-stats",var u,"overview"]) when u==user=>Answer(HttpStatusCode.OK,new JsonObject{
    ["streams"]=new JsonArray(streams.Take(int.TryParse(query.GetValueOrDefault("limit"),out var limit)?limit:20)
     .Select(x=>{var row=x!.DeepClone().AsObject();row.Remove("stats");return (JsonNode)row;}).ToArray())}),
   ("GET",["stream-stats",var u,var id,"overview"]) when u==user&&streams.FirstOrDefault(x=>x?["id"]?.ToString()==id) is {} row=>
    Answer(HttpStatusCode.OK,new JsonObject{["stats"]=row["stats"]!.DeepClone()}),
   _=>Answer(HttpStatusCode.NotFound,new JsonObject{["message"]="Not found"})
  };
 }
 Task<HttpResponseMessage> RunFlow(string flow,string node,bool queued){
  var found=Flows(account["flows"]!.AsArray()).FirstOrDefault(x=>x["id"]?.ToString()==flow);
  if(found?["eventNodes"]?.AsArray().Any(x=>x?["id"]?.ToString()==node)!=true)
   return Answer(HttpStatusCode.NotFound,new JsonObject{["message"]="Flow or node not found"});
  lock(Runs)Runs.Add((flow,node,queued));
  return Answer(HttpStatusCode.OK,new JsonObject{["success"]=true,["queued"]=queued});
 }
 static IEnumerable<JsonNode> Flows(JsonArray nodes)=>nodes.OfType<JsonNode>().SelectMany(x=>
  x["children"] is JsonArray children?Flows(children).Prepend(x):[x]);
 static Task<HttpResponseMessage> Answer(HttpStatusCode code,JsonNode body)=>
  Task.FromResult(new HttpResponseMessage(code){Content=new StringContent(body.ToJsonString(),Encoding.UTF8,"application/json")});
}
