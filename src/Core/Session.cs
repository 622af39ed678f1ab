using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TLink.Core
{
    // The remote session: shares the screen and takes the technician's mouse, keyboard, chat and
    // clipboard.
    public sealed class Session
    {
        readonly Relay _relay;
        readonly string _tech;
        readonly object _inputLock = new object();
        // What the technician holds down, so that Stop and "release" can let it go.
        readonly HashSet<int> _keysDown = new HashSet<int>();
        readonly HashSet<int> _buttonsDown = new HashSet<int>();
        volatile bool _running;
        volatile bool _refresh;
        volatile int _screen = Math.Max(0, Array.FindIndex(Screen.AllScreens, s => s.Primary));
        volatile int _quality = 50;
        int _unacked;

        public event Action<string> Chat;
        public event Action<string> Clipboard;

        public Session(Relay relay, string tech)
        {
            _relay = relay;
            _tech = tech;
        }

        public bool Running { get { return _running; } }

        public Rectangle? CurrentWorkArea
        {
            get
            {
                var screens = Screen.AllScreens;
                int i = _screen;
                return i < screens.Length ? screens[i].WorkingArea : (Rectangle?)null;
            }
        }

        public void Start()
        {
            _running = true;
            new Thread(ShareScreen) { IsBackground = true, Name = "tela" }.Start();
        }

        public void Stop()
        {
            _running = false;
            Release();
        }

        public Task SendChatAsync(string text)
        {
            return _relay.SendTextAsync(Json.Obj("t", "chat", "text", text));
        }

        void ShareScreen()
        {
            byte[] last = null;
            var clock = Stopwatch.StartNew();
            while (_running)
            {
                clock.Restart();
                try
                {
                    // At most two frames unacknowledged, so a slow link is not flooded.
                    if (Volatile.Read(ref _unacked) < 2)
                    {
                        var screens = Screen.AllScreens;
                        int i = SharedIndex(screens);
                        var b = screens[i].Bounds;
                        byte[] jpeg = Capture(b, _quality);
                        if (_refresh || last == null || !jpeg.SequenceEqual(last))
                        {
                            _refresh = false;
                            last = jpeg;
                            Interlocked.Increment(ref _unacked);
                            _relay.SendTextAsync(Json.Obj("t", "frame", "i", i, "n", screens.Length,
                                "w", b.Width, "h", b.Height, "img", Convert.ToBase64String(jpeg))).Wait();
                        }
                    }
                }
                // The screen can't be read while Windows shows the secure desktop; the session goes on.
                catch { }
                // Ten frames a second at most.
                int rest = 100 - (int)clock.ElapsedMilliseconds;
                if (rest > 0) Thread.Sleep(rest);
            }
        }

        // The shared screen, or the first one when screens were removed since it was chosen.
        int SharedIndex(Screen[] screens)
        {
            return _screen < screens.Length ? _screen : 0;
        }

        static readonly ImageCodecInfo JpegCodec =
            ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        static byte[] Capture(Rectangle b, int quality)
        {
            using (var bmp = new Bitmap(b.Width, b.Height))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                var p = new EncoderParameters(1);
                p.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                bmp.Save(ms, JpegCodec, p);
                return ms.ToArray();
            }
        }

        // Called on the relay's read task.
        public void Handle(Dictionary<string, object> m)
        {
            try
            {
                switch (Json.Str(m, "t"))
                {
                    case "ack":
                        if (Interlocked.Decrement(ref _unacked) < 0) Interlocked.Exchange(ref _unacked, 0);
                        break;
                    case "mm":
                        var s = Screen.AllScreens;
                        var b = s[SharedIndex(s)].Bounds;
                        Cursor.Position = new Point(b.X + Num(m, "x"), b.Y + Num(m, "y"));
                        break;
                    case "md": Button(Num(m, "b"), true); break;
                    case "mu": Button(Num(m, "b"), false); break;
                    case "mw": mouse_event(WheelFlag, 0, 0, Num(m, "d"), UIntPtr.Zero); break;
                    case "kd": Key(Num(m, "k"), true); break;
                    case "ku": Key(Num(m, "k"), false); break;
                    case "keys": SendKeys.SendWait(Json.Str(m, "k")); break;
                    case "screen":
                        int i = Num(m, "i");
                        if (i < 0 || i >= Screen.AllScreens.Length) break;
                        _screen = i;
                        _refresh = true;
                        break;
                    case "quality": _quality = Math.Max(1, Math.Min(100, Num(m, "q"))); break;
                    case "clip": if (Clipboard != null) Clipboard(Json.Str(m, "text")); break;
                    case "chat": if (Chat != null) Chat(Json.Str(m, "text")); break;
                    case "refresh": _refresh = true; break;
                    case "release": Release(); break;
                }
            }
            // Bad input from the technician must not drop the connection that carries the session.
            catch (Exception ex) { Log.Write("sessão: " + ex.Message); }
        }

        static int Num(Dictionary<string, object> m, string key)
        {
            double d;
            double.TryParse(Json.Str(m, key), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            return (int)d;
        }

        // --- user32 input ---------------------------------------------------------

        const uint WheelFlag = 0x800, KeyUpFlag = 0x2, ExtendedFlag = 0x1;
        // Down flags for left, middle and right; each button's up flag is twice its down flag.
        static readonly uint[] ButtonDown = { 0x2, 0x20, 0x8 };
        // Keys that Windows sends with the extended flag: navigation block, arrows, Windows keys,
        // right Ctrl and Alt, numpad divide, Num Lock, Print Screen and Break.
        static readonly HashSet<int> Extended = new HashSet<int>
            { 0x03, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5 };

        [DllImport("user32.dll")]
        static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);

        [DllImport("user32.dll")]
        static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        void Button(int b, bool down)
        {
            if (b < 0 || b >= ButtonDown.Length) return;
            lock (_inputLock)
            {
                if (down) _buttonsDown.Add(b); else _buttonsDown.Remove(b);
                mouse_event(down ? ButtonDown[b] : ButtonDown[b] * 2, 0, 0, 0, UIntPtr.Zero);
            }
        }

        void Key(int k, bool down)
        {
            if (k <= 0 || k > 0xFE) return;
            lock (_inputLock)
            {
                if (down) _keysDown.Add(k); else _keysDown.Remove(k);
                keybd_event((byte)k, 0, (Extended.Contains(k) ? ExtendedFlag : 0) | (down ? 0 : KeyUpFlag),
                    UIntPtr.Zero);
            }
        }

        void Release()
        {
            lock (_inputLock)
            {
                foreach (int k in _keysDown.ToList()) Key(k, false);
                foreach (int b in _buttonsDown.ToList()) Button(b, false);
            }
        }
    }
}
