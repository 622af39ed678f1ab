/*
 * Test helpers that start the relay stub as a child dotnet process on a free loopback port, then
 * connect the program's Relay and a raw technician WebSocket to it. Whatever each side receives
 * goes into queues that tests wait on with a timeout. A RelayStub has to exist first, because
 * Client and Tech read its port. Client routes Relay events into Inbox queues and starts RunAsync.
 * Tech runs a background loop that joins text frames into JSON dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TLink.Core;

namespace TLink.Tests
{
    // stubs/relay, started on a free loopback port for one test.
    sealed class RelayStub : IDisposable
    {
        readonly Process _process;
        public readonly int Port;

        public RelayStub(string options = "")
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so the relay process
            // can bind that number itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // tests/bin/<configuration>/net48 -> stubs/relay/bin/<configuration>/net10.0
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            // Four Parent steps climb from net48 up past the configuration, bin and tests folders
            // to the root. bin.Parent.Name reuses the test build's configuration, such as Debug,
            // in the relay path.
            string dll = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs", "relay", "bin",
                bin.Parent.Name, "net10.0", "relay.dll");
            // Stdout is redirected so the constructor can block on the relay's first output line
            // before tests connect.
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port + " " + options)
                { UseShellExecute = false, RedirectStandardOutput = true });
            _process.StandardOutput.ReadLine(); // "ouvindo": it accepts connections now
        }

        public Uri Program { get { return new Uri("ws://127.0.0.1:" + Port + "/ws"); } }

        public void Dispose()
        {
            // Kill's exception is swallowed so WaitForExit still runs and the process is reaped.
            try { _process.Kill(); } catch { }
            _process.WaitForExit();
        }
    }

    // The T-Link program's connection, wired as MainWindow wires it, with what it raised.
    sealed class Client : IDisposable
    {
        public readonly Relay Relay;
        public readonly Task Run;
        public readonly Inbox<string> Ids = new Inbox<string>(), Statuses = new Inbox<string>();
        public readonly Inbox<Dictionary<string, object>> Messages = new Inbox<Dictionary<string, object>>();
        public int Disconnects;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public Client(RelayStub stub, string key = null, Action<Dictionary<string, object>> message = null)
        {
            // The default key is two GUIDs in "N" form, 64 hex characters, so each client gets a
            // distinct key.
            Relay = new Relay(stub.Program, key ?? Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
            Relay.IdAssigned += Ids.Add;
            Relay.Status += Statuses.Add;
            Relay.Disconnected += () => Interlocked.Increment(ref Disconnects);
            // Passing a handler replaces the Messages inbox, which then stays empty.
            Relay.Message += message ?? Messages.Add;
            Run = Relay.RunAsync(_cts.Token);
        }

        /// <summary>
        /// Cancelling only signals RunAsync; Dispose does not wait for Run to finish.
        /// </summary>
        public void Dispose() { _cts.Cancel(); }
    }

    // A technician's program, talking to the stand-in's /tech.
    sealed class Tech : IDisposable
    {
        readonly ClientWebSocket _ws = new ClientWebSocket();
        public readonly Inbox<Dictionary<string, object>> Messages = new Inbox<Dictionary<string, object>>();

        public Tech(RelayStub stub)
        {
            _ws.ConnectAsync(new Uri("ws://127.0.0.1:" + stub.Port + "/tech"), CancellationToken.None).Wait();
            Task.Run(async () =>
            {
                // Messages larger than this 1 MiB buffer arrive over several receives and build up
                // in text until EndOfMessage.
                var buffer = new byte[1 << 20];
                var text = new MemoryStream();
                while (true)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    text.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    Messages.Add(Json.Parse(Encoding.UTF8.GetString(text.ToArray())));
                    // The stream is emptied so the next message starts fresh.
                    text.SetLength(0);
                }
            });
        }

        public void Send(params object[] pairs)
        {
            _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(Json.Obj(pairs))),
                WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        // The next message of that type, skipping others; null when none comes in time.
        public Dictionary<string, object> Next(string type, int ms = 10000)
        {
            return Messages.Next(m => Json.Str(m, "t") == type, ms);
        }

        public void Dispose() { _ws.Dispose(); }
    }

    sealed class Inbox<T> where T : class
    {
        readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        public void Add(T item) { _items.Add(item); }

        /// <summary>
        /// The deadline is fixed once, and each TryTake waits only the time left. For example, with
        /// ms 10000 and 4 s spent on non-matching items, the next wait is about 6000. Skipped items
        /// are removed for good.
        /// </summary>
        public T Next(Func<T, bool> match, int ms = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            T item;
            while (_items.TryTake(out item, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (match(item)) return item;
            return null;
        }
    }
}
