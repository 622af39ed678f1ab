// Stand-in for the T-Link relay server, which can't be had here: it relays for real between the
// T-Link program (/ws) and a technician's program (/tech), on 127.0.0.1 only.
// Usage: relay [port] [--min-version X.Y.Z] [--limit N]
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

string? Option(string name) => Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var minVersion = Option("--min-version") is string mv ? Version.Parse(mv) : null;
int limit = int.Parse(Option("--limit") ?? "0");

var programs = new ConcurrentDictionary<string, Peer>();      // id -> program
var requests = new ConcurrentDictionary<string, (Peer Tech, Peer Program)>(); // rid -> both ends
var keysByAddress = new ConcurrentDictionary<string, HashSet<string>>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"relay: ouvindo em ws://127.0.0.1:{port}/ws e /tech");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(ctx));
}

async Task Serve(HttpListenerContext ctx)
{
    var path = ctx.Request.Url!.AbsolutePath;
    if (!ctx.Request.IsWebSocketRequest || (path != "/ws" && path != "/tech"))
    {
        ctx.Response.StatusCode = 404;
        ctx.Response.Close();
        return;
    }
    var peer = new Peer((await ctx.AcceptWebSocketAsync(null)).WebSocket);
    try
    {
        if (path == "/ws") await ServeProgram(peer, ctx.Request.RemoteEndPoint.Address.ToString());
        else await ServeTech(peer);
    }
    catch (Exception ex) { Console.Error.WriteLine("relay: " + ex.Message); }
    peer.Ws.Dispose();
}

async Task ServeProgram(Peer prog, string address)
{
    var hello = await prog.Receive();
    var key = (string?)hello?["key"] ?? "";
    if (hello == null || (string?)hello["t"] != "hello" || key.Length == 0) return;
    if (minVersion != null && (!Version.TryParse((string?)hello["v"], out var v) || v < minVersion))
    {
        await prog.Close("antigo");
        return;
    }
    var keys = keysByAddress.GetOrAdd(address, _ => new HashSet<string>());
    bool refused;
    lock (keys)
    {
        refused = !keys.Contains(key) && limit > 0 && keys.Count >= limit;
        if (!refused) keys.Add(key);
    }
    if (refused)
    {
        await prog.Close("limite");
        return;
    }
    var id = (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(key))) % 900_000_000 + 100_000_000).ToString();
    Peer? old = null;
    programs.AddOrUpdate(id, prog, (_, o) => { old = o; return prog; });
    if (old != null) await old.Close("substituido");
    await prog.Send(new JsonObject { ["t"] = "id", ["id"] = id });
    try
    {
        while (await prog.Receive() is JsonObject m)
        {
            var rid = (string?)m["rid"];
            if (rid != null)
            {
                // accept and deny go to the technician who owns the rid.
                if (requests.TryGetValue(rid, out var r) && r.Program == prog) await r.Tech.Send(m);
                continue;
            }
            var tech = prog.Partner;
            if (tech != null) await tech.Send(m);
            if ((string?)m["t"] == "end")
                await prog.Send(new JsonObject { ["t"] = "end", ["rid"] = tech?.Rid, ["why"] = "cliente" });
        }
    }
    finally { programs.TryRemove(new(id, prog)); }
}

async Task ServeTech(Peer tech)
{
    try
    {
        while (await tech.Receive() is JsonObject m)
        {
            var t = (string?)m["t"];
            if (t == "request")
            {
                if (!programs.TryGetValue((string?)m["id"] ?? "", out var prog))
                {
                    await tech.Send(new JsonObject { ["t"] = "err", ["msg"] = "Esse ID não está conectado." });
                    continue;
                }
                tech.Rid = Guid.NewGuid().ToString("N")[..12];
                tech.Partner = prog;
                requests[tech.Rid] = (tech, prog);
                await prog.Send(new JsonObject { ["t"] = "request", ["name"] = (string?)m["name"], ["pw"] = (string?)m["pw"], ["rid"] = tech.Rid });
            }
            else if (tech.Partner is Peer prog && tech.Rid != null)
            {
                if (t == "start" || t == "cancel" || t == "end")
                {
                    m["rid"] = tech.Rid;
                    if (t == "start") prog.Partner = tech;
                    await prog.Send(m);
                }
                else if (prog.Partner == tech) await prog.Send(m);
            }
        }
    }
    finally
    {
        if (tech.Partner != null && tech.Rid != null)
            try { await tech.Partner.Send(new JsonObject { ["t"] = "cancel", ["rid"] = tech.Rid }); } catch (WebSocketException) { }
    }
}

sealed class Peer(WebSocket ws)
{
    public WebSocket Ws = ws;
    public volatile Peer? Partner; // a technician's program; a program's technician once started
    public volatile string? Rid;   // a technician's last request
    readonly SemaphoreSlim _sending = new(1, 1);
    // Sent as received: frames carry base64, whose "+" needs no escaping.
    static readonly JsonSerializerOptions AsIs = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public async Task Send(JsonNode m)
    {
        await _sending.WaitAsync();
        try { if (Ws.State == WebSocketState.Open) await Ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJsonString(AsIs)), WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        finally { _sending.Release(); }
    }

    public async Task Close(string why)
    {
        await _sending.WaitAsync();
        try { await Ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, why, default); }
        catch (WebSocketException) { }
        finally { _sending.Release(); }
    }

    // The next text message, or null once the connection closes.
    public async Task<JsonObject?> Receive()
    {
        var buffer = new byte[65536];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await Ws.ReceiveAsync(buffer, default);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return JsonNode.Parse(text.ToArray()) as JsonObject;
        }
    }
}
