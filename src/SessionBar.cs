using System;
using System.Windows;
using System.Windows.Threading;

namespace TLink
{
    public partial class SessionBar
    {
        public event Action EndRequested;
        public event Action<string> SendChat;
        /// <summary>
        /// The work area of the shared screen, in screen pixels; the bar keeps to its top centre.
        /// </summary>
        public Func<System.Drawing.Rectangle?> TargetArea;

        private readonly string _tech;
        private bool _closing;
        // The technician can switch screens, so the place is read again every second.
        private readonly DispatcherTimer _place = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public SessionBar(string tech)
        {
            InitializeComponent();
            _tech = tech;
            Caption.Text = "Em atendimento com " + tech + ".";
            _place.Tick += (_, __) => Place();
            Loaded += (_, __) => { Place(); _place.Start(); };
            // The title bar or Alt+F4 count as "Encerrar"; only CloseForReal closes the bar. The
            // request waits for the dispatcher, since a window can't be closed from its own Closing;
            // when the program shuts down, the bar is closed by then and the request is dropped.
            Closing += (_, e) =>
            {
                if (_closing) return;
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() => End_Click(this, null)));
            };
            Closed += (_, __) => { _closing = true; _place.Stop(); };
        }

        public void CloseForReal()
        {
            _closing = true;
            Close();
        }

        public void AddChat(string text, bool mine)
        {
            ChatLog.AppendText((ChatLog.Text.Length > 0 ? "\n" : "") + (mine ? "Você" : _tech) + ": " + text);
            ChatLog.ScrollToEnd();
        }

        private void Place()
        {
            var area = TargetArea == null ? null : TargetArea();
            var source = PresentationSource.FromVisual(this);
            if (area == null || source == null) return;
            var r = area.Value;
            // Screen pixels to WPF units, which differ when Windows scales the display.
            var top = source.CompositionTarget.TransformFromDevice.Transform(
                new Point(r.Left + r.Width / 2.0, r.Top));
            Left = top.X - ActualWidth / 2;
            Top = top.Y;
        }

        private void End_Click(object sender, RoutedEventArgs e)
        {
            if (!_closing && EndRequested != null) EndRequested();
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            string text = ChatText.Text.Trim();
            if (text.Length == 0) return;
            ChatText.Clear();
            if (SendChat != null) SendChat(text);
            AddChat(text, true);
        }
    }
}
