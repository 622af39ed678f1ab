/*
 * Main window of a remote-support client. It connects to a relay server with a persistent machine
 * key, shows the id the server assigns and a random password, and runs a request, accept, start,
 * end handshake keyed by request ids. Relay messages arrive off the UI thread. Session-traffic
 * types go straight to the current Session, and all other types are marshalled to the dispatcher
 * and handled by OnControl. The fields _requestRid, _acceptedRid and _sessionRid track the three
 * phases, and Busy treats any of them as occupied. A new password is generated after a refusal and
 * after every session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TLink.Core;

namespace TLink
{
    public partial class MainWindow
    {
        /// <summary>
        /// Used only when neither a --server argument nor the TLINK_SERVER variable supplies a URL.
        /// </summary>
        public const string DefaultServer = "wss://tlink.obrero.cloud/ws";

        Relay _relay;
        Session _session;
        RequestWindow _request;
        SessionBar _bar;
        string _requestRid;
        /// <summary>
        /// Holds the rid the user accepted while no start has arrived for it yet. It is cleared on
        /// start, cancel, disconnect or timeout.
        /// </summary>
        string _acceptedRid;
        string _acceptedTech;
        string _sessionRid;
        readonly System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Once the user accepts, a start message must arrive within 15 s or the acceptance is
        /// dropped.
        /// </summary>
        readonly DispatcherTimer _confirmTimeout = new DispatcherTimer
            { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Replaced by NewPassword in the constructor, before Start connects.
        /// </summary>
        string _password = "";

        public MainWindow()
        {
            InitializeComponent();
            VersionText.Text = "versão " + typeof(MainWindow).Assembly.GetName().Version.ToString(3);
            AdminTip.Visibility = IsAdmin() ? Visibility.Collapsed : Visibility.Visible;
            NewPassword();
            _confirmTimeout.Tick += (_, __) =>
            {
                _confirmTimeout.Stop();
                // Acts only if the acceptance is still pending at the moment the timer fires.
                if (_acceptedRid != null)
                {
                    _acceptedRid = null;
                    SetStatus("pronto");
                    StatusText.Text = "O técnico não chegou a conectar. Pronto para outro atendimento.";
                }
            };
            Loaded += (_, __) => Start();
            // Closing stops any running session and cancels the token passed to RunAsync.
            Closing += (_, __) => { if (_session != null) _session.Stop(); _cts.Cancel(); };
        }

        // --- connection to the server -----------------------------------------

        void Start()
        {
            _relay = new Relay(ServerUri(), MachineKey());
            // The relay raises its events off the UI thread, hence the BeginInvoke calls. Message
            // is deliberately not marshalled here; OnRelayMessage decides where each message goes.
            _relay.IdAssigned += id => Dispatcher.BeginInvoke(new Action(() =>
                IdText.Text = FormatId(id)));
            _relay.Status += s => Dispatcher.BeginInvoke(new Action(() => SetStatus(s)));
            _relay.Disconnected += () => Dispatcher.BeginInvoke(new Action(OnDisconnected));
            _relay.Message += OnRelayMessage;
            _relay.RunAsync(_cts.Token);
        }

        /// <summary>
        /// Message types delivered straight to the running session. Any other type counts as
        /// control traffic.
        /// </summary>
        static readonly HashSet<string> SessionTypes = new HashSet<string>
            { "ack", "mm", "md", "mu", "mw", "kd", "ku", "keys", "screen", "quality", "clip", "chat", "refresh", "release" };

        // Called on the relay's read task: session traffic goes straight to the session.
        void OnRelayMessage(Dictionary<string, object> m)
        {
            string t = Json.Str(m, "t");
            if (SessionTypes.Contains(t))
            {
                // The field is read once so that an EndSession on the UI thread cannot null it
                // between the check and the call. Session messages that arrive with no running
                // session are dropped.
                var s = _session;
                if (s != null && s.Running) s.Handle(m);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => OnControl(m)));
            }
        }

        void OnControl(Dictionary<string, object> m)
        {
            switch (Json.Str(m, "t"))
            {
                case "request": OnRequest(Json.Str(m, "name"), Json.Str(m, "pw"), Json.Str(m, "rid")); break;
                case "cancel": OnCancel(Json.Str(m, "rid")); break;
                case "start": OnStart(Json.Str(m, "rid")); break;
                case "end": OnEnd(Json.Str(m, "rid"), Json.Str(m, "why")); break;
                case "err":
                    // An err message with an empty msg leaves the status text unchanged.
                    if (Json.Str(m, "msg").Length > 0) StatusText.Text = Json.Str(m, "msg");
                    break;
            }
        }

        /// <summary>
        /// Busy while a session runs, a consent dialog is open, or an acceptance awaits its start.
        /// A request that arrives during any of these is denied with "ocupado".
        /// </summary>
        bool Busy { get { return (_session != null && _session.Running) || _request != null || _acceptedRid != null; } }

        // --- the technician knocks ---------------------------------------------

        void OnRequest(string tech, string pw, string rid)
        {
            // A request without a rid is ignored, because no reply could be matched to it.
            if (rid.Length == 0) return;
            tech = CleanName(tech);
            if (Busy)
            {
                Reply("deny", rid, "ocupado");
                return;
            }
            // The typed password is trimmed and compared without case. Generated passwords are
            // lowercase, so "K7M2AB" with a trailing space matches "k7m2ab".
            if (!string.Equals(pw.Trim(), _password, StringComparison.OrdinalIgnoreCase))
            {
                Reply("deny", rid, "senha");
                return;
            }
            _requestRid = rid;
            var w = new RequestWindow(tech);
            _request = w;
            // This handler runs however the dialog closes: Allow, Deny, the 60 s countdown, the
            // window's own close, or CancelByServer. Only a server cancel skips the reply. Every
            // other close without Allow sends a deny and replaces the password.
            w.Closed += (_, __) =>
            {
                // Clears the fields only if they still refer to this dialog.
                if (_request == w) { _request = null; _requestRid = null; }
                if (w.CancelledByServer) return;
                if (w.Allowed) Allow(tech, rid);
                else
                {
                    Reply("deny", rid, "recusado");
                    NewPassword();
                    StatusText.Text = "Acesso recusado. Por segurança, a senha foi trocada.";
                }
            };
            w.Show();
            w.Activate();
        }

        void Allow(string tech, string rid)
        {
            _acceptedRid = rid;
            _acceptedTech = tech;
            Reply("accept", rid, null);
            Dot.Fill = (Brush)FindResource("Gold");
            StatusText.Text = "Conectando o técnico…";
            // Stopping before starting restarts the full 15 s interval.
            _confirmTimeout.Stop();
            _confirmTimeout.Start();
        }

        void OnStart(string rid)
        {
            // A start for an unknown or stale rid is answered with an end message instead of
            // starting a session.
            if (rid.Length == 0 || rid != _acceptedRid)
            {
                _relay.SendTextAsync(Json.Obj("t", "end"));
                return;
            }
            _confirmTimeout.Stop();
            _acceptedRid = null;
            BeginSession(_acceptedTech, rid);
        }

        /// <summary>
        /// Matches the rid against each phase in order: open dialog, pending acceptance, running
        /// session. A cancel for any other rid is ignored.
        /// </summary>
        void OnCancel(string rid)
        {
            if (_request != null && rid == _requestRid)
            {
                // CancelByServer sets CancelledByServer before closing, so the Closed handler
                // sends no deny.
                _request.CancelByServer();
                StatusText.Text = "O técnico cancelou o pedido.";
            }
            else if (_acceptedRid != null && rid == _acceptedRid)
            {
                _confirmTimeout.Stop();
                _acceptedRid = null;
                SetStatus("pronto");
                StatusText.Text = "O técnico cancelou o pedido. Pronto para outro atendimento.";
            }
            else if (_session != null && rid == _sessionRid)
            {
                EndSession("O atendimento foi encerrado.");
            }
        }

        void OnEnd(string rid, string why)
        {
            if (_session == null) return;
            // An end without a rid ends the current session. An end carrying a different rid is
            // ignored.
            if (rid.Length > 0 && rid != _sessionRid) return;
            // "cliente" marks an end that came from this side, so no message is added and the
            // ready text from SetStatus remains.
            EndSession(why == "cliente" ? null : "O técnico encerrou o atendimento.");
        }

        void OnDisconnected()
        {
            if (_request != null) _request.CancelByServer();
            _confirmTimeout.Stop();
            _acceptedRid = null;
            // EndSession returns at once when no session exists, so a disconnect while idle only
            // clears the pending state.
            EndSession("A conexão caiu.");
        }

        void Reply(string type, string rid, string reason)
        {
            _relay.SendTextAsync(reason == null
                ? Json.Obj("t", type, "rid", rid)
                : Json.Obj("t", type, "rid", rid, "reason", reason));
        }

        // --- session ------------------------------------------------------------

        void BeginSession(string tech, string rid)
        {
            _sessionRid = rid;
            _session = new Session(_relay, tech);
            _session.Chat += text => Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { if (_bar != null) _bar.AddChat(text, false); }));
            // Clipboard.SetText can throw when another process holds the clipboard. That failure
            // is swallowed so it does not reach OnError.
            _session.Clipboard += text => Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { try { System.Windows.Clipboard.SetText(text); } catch { } }));
            _session.Start();
            Log.Write("sessão iniciada com " + tech);
            _bar = new SessionBar(tech);
            // The server is told first, and then the session is torn down locally.
            _bar.EndRequested += () =>
            {
                _relay.SendTextAsync(Json.Obj("t", "end"));
                EndSession(null);
            };
            // Reads the field once, so a session ended in between is not used.
            _bar.SendChat += text => { var s = _session; if (s != null) s.SendChatAsync(text); };
            _bar.TargetArea = () => _session == null ? null : _session.CurrentWorkArea;
            _bar.Show();
            // The main window is minimized while the session bar is the visible control.
            WindowState = WindowState.Minimized;
            SetStatus("sessao");
        }

        void EndSession(string message)
        {
            // Repeated calls are harmless, which lets OnDisconnected and OnCancel call this
            // without checking first.
            if (_session == null) return;
            _session.Stop();
            _session = null;
            _sessionRid = null;
            var bar = _bar; _bar = null;
            if (bar != null) bar.CloseForReal();
            Log.Write("sessão encerrada");
            // A fresh password means the one used for this session cannot open another.
            NewPassword();
            WindowState = WindowState.Normal;
            Activate();
            SetStatus("pronto");
            if (message != null) StatusText.Text = message + " Pronto para outro atendimento.";
        }

        // --- password and id -----------------------------------------------------------

        void SetStatus(string s)
        {
            // Status values come from the relay and from this class. An unknown value changes
            // nothing.
            switch (s)
            {
                case "pronto":
                    // While a session or a pending acceptance exists, a "pronto" from the relay
                    // must not overwrite the in-progress status.
                    if (_session != null || _acceptedRid != null) return;
                    Dot.Fill = (Brush)FindResource("Ok");
                    StatusText.Text = "Pronto. Aguardando o técnico.";
                    break;
                case "conectando":
                    Dot.Fill = (Brush)FindResource("Muted");
                    StatusText.Text = "Conectando ao servidor…";
                    break;
                case "offline":
                    Dot.Fill = (Brush)FindResource("Coral");
                    StatusText.Text = "Sem conexão com o servidor. Tentando de novo…";
                    break;
                case "sessao":
                    Dot.Fill = (Brush)FindResource("Gold");
                    StatusText.Text = "Em atendimento.";
                    break;
                case "limite":
                    Dot.Fill = (Brush)FindResource("Coral");
                    StatusText.Text = "O servidor recebeu muitos computadores novos desta rede. Tentando de novo em 1 minuto…";
                    break;
                case "substituido":
                    Dot.Fill = (Brush)FindResource("Coral");
                    IdText.Text = "—";
                    StatusText.Text = "O T-Link foi aberto em outra janela ou em outro usuário deste PC. Feche esta janela.";
                    break;
                case "antigo":
                    Dot.Fill = (Brush)FindResource("Coral");
                    IdText.Text = "—";
                    StatusText.Text = "Esta versão do T-Link é antiga. Baixe a nova em tlink.obrero.cloud.";
                    break;
            }
        }

        void NewPassword()
        {
            var b = new byte[6];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
            // Six random bytes become six characters from a 31-character alphabet that leaves out
            // i, l, o, 0 and 1. For example, the byte 40 gives 40 % 31 = 9, which maps to 'k'.
            _password = new string(b.Select(x => alphabet[x % alphabet.Length]).ToArray());
            PwText.Text = _password;
        }

        void CopyId_Click(object sender, RoutedEventArgs e)
        {
            // Removes the spaces FormatId inserts, so "123 456 789" is copied as "123456789".
            try { System.Windows.Clipboard.SetText(IdText.Text.Replace(" ", "")); } catch { }
        }

        void CopyPw_Click(object sender, RoutedEventArgs e)
        {
            try { System.Windows.Clipboard.SetText(_password); } catch { }
        }

        void NewPw_Click(object sender, RoutedEventArgs e) { NewPassword(); }

        void Elevate_Click(object sender, RoutedEventArgs e)
        {
            // Skips the executable path, quotes each argument, and drops any existing --elevado so
            // the flag appears exactly once.
            var args = System.Environment.GetCommandLineArgs().Skip(1)
                .Where(a => a != "--elevado").Select(a => "\"" + a + "\"").ToList();
            args.Add("--elevado");
            // The mutex is released before launching so the elevated copy, which waits up to 8 s
            // for it, can take it.
            App.ReleaseSingleInstance();
            try
            {
                // With UseShellExecute, the runas verb requests elevation through the system
                // prompt. Refusing the prompt throws, which lands in the catch below.
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                        string.Join(" ", args))
                    { UseShellExecute = true, Verb = "runas" });
                Close();
            }
            catch
            {
                // The prompt was refused: this copy takes the single instance back.
                App.AcquireSingleInstance(0);
            }
        }

        static string FormatId(string id)
        {
            // Nine-character ids are grouped in threes, so "123456789" is shown as "123 456 789".
            // Ids of any other length are shown as they are.
            return id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6) : id;
        }

        // The name comes from the network and is shown to the user.
        static string CleanName(string s)
        {
            // Strips control characters and the zero-width and bidirectional-formatting ranges,
            // which could hide or reorder text in the consent prompt. The result is trimmed, cut
            // to 40 characters, and replaced with "Técnico" when empty.
            string r = new string((s ?? "").Where(c => !char.IsControl(c)
                && !(c >= '\u200B' && c <= '\u200F') && !(c >= '\u202A' && c <= '\u202E')
                && !(c >= '\u2066' && c <= '\u2069')).ToArray()).Trim();
            return r.Length > 40 ? r.Substring(0, 40) : (r.Length == 0 ? "Técnico" : r);
        }

        static bool IsAdmin()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        static Uri ServerUri()
        {
            var args = System.Environment.GetCommandLineArgs();
            // The loop bound guarantees that --server has a following value, and the first
            // --server found wins. A command-line value takes precedence over the environment
            // variable.
            for (int i = 1; i + 1 < args.Length; i++)
                if (args[i] == "--server") return new Uri(args[i + 1]);
            string env = System.Environment.GetEnvironmentVariable("TLINK_SERVER");
            return new Uri(string.IsNullOrEmpty(env) ? DefaultServer : env);
        }

        static string MachineKey()
        {
            string path = Path.Combine(Log.Dir, "maquina.txt");
            try
            {
                if (File.Exists(path))
                {
                    string s = File.ReadAllText(path).Trim();
                    // A stored key shorter than 32 characters is discarded and replaced.
                    if (s.Length >= 32) return s;
                }
                Directory.CreateDirectory(Log.Dir);
                // A new key is two GUIDs in "N" format, which gives 64 hex characters.
                string k = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                File.WriteAllText(path, k);
                return k;
            }
            catch { return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); }
        }
    }
}
