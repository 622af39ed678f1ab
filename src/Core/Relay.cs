using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TLink.Core
{
    // The connection to the relay server: this PC's id, and every message to and from the technician.
    public sealed class Relay
    {
        readonly Uri _server;
        readonly string _key;
        // One send at a time: the UI thread and the session's frame loop send at once.
        readonly SemaphoreSlim _sending = new SemaphoreSlim(1, 1);
        volatile ClientWebSocket _ws;

        public event Action<string> IdAssigned;
        public event Action<string> Status;
        public event Action Disconnected;
        public event Action<Dictionary<string, object>> Message;

        public Relay(Uri server, string machineKey)
        {
            _server = server;
            _key = machineKey;
        }

        // On the thread pool, so that the read loop never waits for the caller's UI thread.
        public Task RunAsync(CancellationToken ct)
        {
            return Task.Run(() => Loop(ct));
        }

        async Task Loop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                Raise(Status, "conectando");
                bool opened = false;
                string why = null;
                using (var ws = new ClientWebSocket())
                {
                    try
                    {
                        await ws.ConnectAsync(_server, ct);
                        opened = true;
                        _ws = ws;
                        await SendTextAsync(Json.Obj("t", "hello", "key", _key,
                            "v", typeof(Relay).Assembly.GetName().Version.ToString(3)));
                        await ReadAsync(ws, ct);
                        why = ws.CloseStatusDescription;
                    }
                    catch (Exception ex)
                    {
                        if (!ct.IsCancellationRequested) Log.Write("servidor: " + ex.Message);
                    }
                    _ws = null;
                }
                // Closing the program cancels the token; that is not a lost connection.
                if (ct.IsCancellationRequested) return;
                if (opened && Disconnected != null) Disconnected();
                // Replaced by another copy, or too old: retrying would only repeat the same answer.
                if (why == "substituido" || why == "antigo")
                {
                    Raise(Status, why);
                    return;
                }
                Raise(Status, why == "limite" ? "limite" : "offline");
                try { await Task.Delay(why == "limite" ? 60000 : 5000, ct); }
                catch (OperationCanceledException) { return; }
            }
        }

        async Task ReadAsync(ClientWebSocket ws, CancellationToken ct)
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (r.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                byte[] data = message.ToArray();
                message.SetLength(0);
                if (r.MessageType != WebSocketMessageType.Text) continue;
                var m = Json.Parse(Encoding.UTF8.GetString(data));
                if (Json.Str(m, "t") == "id")
                {
                    Raise(IdAssigned, Json.Str(m, "id"));
                    Raise(Status, "pronto");
                }
                // Raised on this task: MainWindow hands session traffic on without a dispatcher hop.
                else if (Message != null) Message(m);
            }
        }

        // While not connected the message is dropped; a failed send shows up as a lost connection.
        public async Task SendTextAsync(string text)
        {
            var ws = _ws;
            if (ws == null) return;
            await _sending.WaitAsync();
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
                        WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex) { Log.Write("envio: " + ex.Message); }
            finally { _sending.Release(); }
        }

        static void Raise(Action<string> e, string value)
        {
            if (e != null) e(value);
        }
    }
}
