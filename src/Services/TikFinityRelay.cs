/*
 * Relays live events from a local WebSocket feed to a remote sink. RunAsync polls a state delegate
 * and opens a connection only while the state calls for a local source. ConnectedAsync runs a
 * receive task that filters frames through Normalize into a shared buffer. Meanwhile a one-second
 * loop drains that buffer and posts batches through the send delegate. Normalize, Portrait,
 * SafeImageUrl and Scalar keep only scalar values with bounded length and https image URLs from a
 * fixed set of hosts.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace DaltaVo.Services;
/// <summary>
/// The first delegate returns the current state object; the second posts a JSON body for the given
/// account id.
/// </summary>
internal sealed class TikFinityRelay{private readonly Func<CancellationToken,Task<JObject>> _state;private readonly Func<JObject,string,CancellationToken,Task<JObject>> _send;internal TikFinityRelay(Func<CancellationToken,Task<JObject>> state,Func<JObject,string,CancellationToken,Task<JObject>> send){_state=state;_send=send;}
 /// <summary>
 /// Any failure other than stopping is swallowed, and the loop waits 30 seconds before checking
 /// again, including after a connection ends normally.
 /// </summary>
 public async Task RunAsync(CancellationToken stop){while(!stop.IsCancellationRequested){try{var a=await _state(stop);if((bool?)a["config"]?["enabled"]==true&&(string?)a["config"]?["source"]!="cloud"&&!string.IsNullOrEmpty((string?)a["channel"]))await ConnectedAsync(a,stop);}catch(OperationCanceledException)when(stop.IsCancellationRequested){break;}catch{}try{await Task.Delay(TimeSpan.FromSeconds(30),stop);}catch(OperationCanceledException){break;}}}
 /// <summary>
 /// A missing _account_id throws here, and RunAsync swallows it; the 3-second linked token bounds
 /// only the connect attempt.
 /// </summary>
 private async Task ConnectedAsync(JObject initial,CancellationToken stop){var account=(string?)initial["_account_id"]??throw new InvalidDataException("Missing owner.");var channel=(string?)initial["channel"]??"";using var socket=new ClientWebSocket();socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(15);using(var connect=CancellationTokenSource.CreateLinkedTokenSource(stop)){connect.CancelAfter(3000);await socket.ConnectAsync(new Uri("ws://127.0.0.1:21213/"),connect.Token);}
 // A Close or binary frame throws and ends the receive task, which the main loop sees through
 // IsCompleted. Pending events are cleared only after a successful send, so failed batches are
 // resent with newer events. lastPost starts at 0, so the first pass normally posts. A loss flag
 // taken by TakeLoss is put back with MarkLost when the send fails.
 using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(stop);var queue=new TikFinityEventBuffer();long lastEvent=0;var receive=Task.Run(async()=>{var buffer=new byte[8192];while(!lifetime.IsCancellationRequested){using var data=new MemoryStream();WebSocketReceiveResult r;do{r=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),lifetime.Token);if(r.MessageType!=WebSocketMessageType.Text)throw new IOException("Local stream closed.");data.Write(buffer,0,r.Count);if(data.Length>65536)throw new InvalidDataException("Local frame too large.");}while(!r.EndOfMessage);JObject? message;try{message=Normalize(JObject.Parse(Encoding.UTF8.GetString(data.ToArray())));}catch(JsonException){continue;}if(message==null)continue;Interlocked.Exchange(ref lastEvent,Environment.TickCount64);queue.Add(message);}},lifetime.Token);var pending=new JArray();var checkedAt=Environment.TickCount64;long lastPost=0;try{while(!stop.IsCancellationRequested&&!receive.IsCompleted){await Task.Delay(1000,stop);if(Environment.TickCount64-checkedAt>=30000){var state=await _state(stop);checkedAt=Environment.TickCount64;if((string?)state["_account_id"]!=account||(string?)state["channel"]!=channel)break;if((bool?)state["config"]?["enabled"]!=true)break;if((string?)state["config"]?["source"]=="cloud")break;}queue.Drain(pending);if(pending.Count>=80||Environment.TickCount64-lastPost>=5000){bool ready=Interlocked.Read(ref lastEvent)>0&&!receive.IsCompleted&&socket.State==WebSocketState.Open;if(ready||pending.Count>0){bool reportedLoss=queue.TakeLoss();lastPost=Environment.TickCount64;var body=new JObject{["channel"]=channel,["ready"]=ready,["events"]=pending.DeepClone(),["lost"]=reportedLoss};try{await _send(body,account,stop);pending.Clear();}catch(OperationCanceledException){if(reportedLoss)queue.MarkLost();throw;}
 catch{if(reportedLoss)queue.MarkLost();}}}}}finally{lifetime.Cancel();socket.Abort();try{await receive;}catch{}using(var connect=new CancellationTokenSource(3000)){try{await _send(new JObject{["channel"]=channel,["ready"]=false,["events"]=new JArray(),["lost"]=pending.Any(e=>(string?)e["event"]!="chat")||queue.HasLoss||queue.SocialCount>0},account,connect.Token);}catch{}}}}
 /// <summary>
 /// Sources are tried in order: direct URL keys first, then up to four entries from each nested URL
 /// list. The first URL that passes SafeImageUrl wins.
 /// </summary>
 private static string? Portrait(params JObject?[] sources){foreach(var source in sources){if(source==null)continue;foreach(var key in new[]{"profilePictureUrl","avatarUrl"}){var value=SafeImageUrl(source[key]);if(value!=null)return value;}foreach(var key in new[]{"profilePicture","avatarThumb","avatar_thumb","avatarMedium","avatar_medium"}){if(source[key] is not JObject image)continue;foreach(var listKey in new[]{"urlList","url_list","urls","mUrls"}){if(image[listKey] is JArray list)foreach(var token in list.Take(4)){var value=SafeImageUrl(token);if(value!=null)return value;}}}}return null;}
 /// <summary>
 /// The roomUser count may be an integer or a numeric string: "1500" becomes 1500, while values
 /// below 0 or above 1e9 drop the event. Other kinds need a non-blank msgId, and user fields fall
 /// back to data itself.
 /// </summary>
 internal static JObject? Normalize(JObject input){var kind=(string?)input["event"];if(input["data"] is not JObject data)return null;if(kind=="roomUser"){var viewerToken=data["viewerCount"]??data["total"];if(viewerToken?.Type is not (JTokenType.Integer or JTokenType.String)||!long.TryParse(viewerToken.ToString(),out long count)||count<0||count>1000000000)return null;return new JObject{["event"]="roomUser",["data"]=new JObject{["viewerCount"]=count,["observed_at"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}};}if(kind!="chat"&&kind!="gift"&&kind!="like")return null;var common=data["common"]??data["event"];var id=Scalar(data["msgId"]??common?["msgId"]);if(id==null||string.IsNullOrWhiteSpace(id.ToString()))return null;var user=data["user"]??data;var output=new JObject{["msgId"]=id,["createTime"]=Scalar(data["createTime"]??common?["createTime"]??data["timestamp"]),["user"]=new JObject{["userId"]=Scalar(user["userId"]??user["id"]??user["uniqueId"]),["uniqueId"]=Scalar(user["uniqueId"]),["nickname"]=Scalar(user["nickname"],80)}};
 // The portrait is looked up on the user object first and then on data.
 if(kind=="like"||kind=="gift"){string? portrait=Portrait(user as JObject,data);if(portrait!=null)((JObject)output["user"]!)["profilePictureUrl"]=portrait;}
 // A comment longer than 500 characters becomes null rather than being truncated.
 if(kind=="chat")output["comment"]=Scalar(data["comment"],500);
 if(kind=="like")output["likeCount"]=Scalar(data["likeCount"]??data["count"]);if(kind=="gift"){var gift=data["giftDetails"]??data["gift"]??data;foreach(string key in new[]{"repeatCount","repeatEnd","groupId","giftId"})output[key]=Scalar(data[key]);output["giftDetails"]=new JObject{["giftType"]=Scalar(gift["giftType"]??gift["type"]??data["giftType"]),["diamondCount"]=Scalar(gift["diamondCount"]??data["diamondCount"])};}return new JObject{["event"]=kind,["data"]=output};}
 internal static string? SafeImageUrl(JToken? token){if(token?.Type!=JTokenType.String)return null;string text=token.Value<string>()??"";if(text.Length>2048||text.Any(c=>c<=' '||c==127||c=='\\'))return null;if(!Uri.TryCreate(text,UriKind.Absolute,out Uri? uri)||uri.Scheme!=Uri.UriSchemeHttps||!uri.IsDefaultPort||uri.UserInfo.Length>0||uri.AbsoluteUri.Length>2048)return null;if(!new[]{"tiktokcdn.com","tiktokcdn-us.com","tiktokcdn-eu.com"}.Any(host=>uri.Host.Equals(host,StringComparison.OrdinalIgnoreCase)||uri.Host.EndsWith("."+host,StringComparison.OrdinalIgnoreCase)))return null;return uri.AbsoluteUri;}
 /// <summary>
 /// Floats, objects, arrays and null give null. The length check uses ToString, so a 181-character
 /// string is dropped under the default limit.
 /// </summary>
 internal static JToken? Scalar(JToken? token,int length=180){bool safe=token is JValue&&token.Type is JTokenType.Integer or JTokenType.String or JTokenType.Boolean;if(!safe||token!.ToString().Length>length)return null;return token.DeepClone();}
}
