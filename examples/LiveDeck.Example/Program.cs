// The library's example: talks to the CastMonkey API through TiktoryClient.
//   dotnet run --project examples/LiveDeck.Example -- [--key KEY] [--stub FILE] flows
//   … run <flow> <node> [--queue] | streams [limit] | stats <streamId>
// The key comes from --key or CASTMONKEY_API_KEY. With --stub FILE the client talks to the
// stand-in (stubs/TiktoryApiStub.cs) with that account file instead of the real API.
using LiveDeck.Core;
using LiveDeck.Stubs;

var words=args.ToList();
string? Option(string name){
 var at=words.IndexOf(name);
 if(at<0||at+1>=words.Count)return null;
 var value=words[at+1];words.RemoveRange(at,2);return value;
}
var key=Option("--key")??Environment.GetEnvironmentVariable("CASTMONKEY_API_KEY")??"";
var stub=Option("--stub");
var queue=words.Remove("--queue");
using var client=new TiktoryClient(stub is null?null:new TiktoryApiStub(stub));
try{
 switch(words){
  case ["flows"]:
   foreach(var flow in await client.Flows(key))
    Console.WriteLine($"{flow.Id}\t{flow.Name}\t{string.Join(", ",flow.Nodes.Select(n=>$"{n.Id}={n.Name}"))}");
   break;
  case ["run",var flow,var node]:
   await client.Run(key,flow,node,queue);
   Console.WriteLine(queue?"In die Warteschlange gestellt.":"Gestartet.");
   break;
  case ["streams",..var rest]:
   foreach(var stream in await client.Streams(key,rest.Count>0&&int.TryParse(rest[0],out var limit)?limit:20))
    Console.WriteLine($"{stream.Id}\t{stream.Display}");
   break;
  case ["stats",var id]:
   var report=await client.StreamStats(key,id);
   Console.WriteLine($"{report.StreamId}: {report.StartedAt:dd.MM.yyyy HH:mm}, {report.DurationSeconds / 60} Min., {report.Counters.Diamonds} Diamanten, {report.Counters.Likes} Likes, Spitze {report.PeakViewers} Zuschauer");
   foreach(var gifter in report.TopGifters)Console.WriteLine($"  {gifter.Name}: {gifter.Diamonds} Diamanten");
   foreach(var chatter in report.ChatLeaderboard)Console.WriteLine($"  {chatter.Name}: {chatter.Messages} Nachrichten");
   break;
  default:
   Console.Error.WriteLine("Befehle: flows | run <flow> <node> [--queue] | streams [limit] | stats <streamId>");
   return 2;
 }
 return 0;
}catch(Exception x) when (x is InvalidOperationException or InvalidDataException or HttpRequestException or TaskCanceledException){
 Console.Error.WriteLine(x.Message);
 return 1;
}
