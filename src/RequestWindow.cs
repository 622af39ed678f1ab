/*
 * Consent dialog shown for one technician request. It counts down from 60 seconds and closes
 * itself at zero. Allowed then stays false, which the caller's Closed handler treats as a refusal.
 * The Allow button is enabled by a one-shot timer 1200 ms after the window loads.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Threading;

namespace TLink
{
    public partial class RequestWindow
    {
        public bool Allowed { get; private set; }
        public bool CancelledByServer { get; private set; }

        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly DispatcherTimer _arm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        /// <summary>
        /// Seconds left before the automatic refusal.
        /// </summary>
        private int _left = 60;

        public RequestWindow(string technician)
        {
            InitializeComponent();
            Message.Text = technician + ", técnico da OBRERO, quer acessar este computador. Permitir?";
            // Called once before the timer starts, so the text shows 60 right away.
            Tick();
            _timer.Tick += (_, __) =>
            {
                _left--;
                Tick();
                // After 60 ticks the window closes with Allowed still false.
                if (_left <= 0) Close();
            };
            _timer.Start();
            // "Permitir" fica desabilitada por um instante, para um clique despercebido
            // durante a digitação não liberar a tela do computador.
            _arm.Tick += (_, __) => { _arm.Stop(); AllowBtn.IsEnabled = true; };
            // The arming delay is counted from Loaded, when the window appears, not from
            // construction.
            Loaded += (_, __) => { SystemSounds.Asterisk.Play(); _arm.Start(); };
            // Both timers stop on close so the window stops ticking after it is gone.
            Closed += (_, __) => { _timer.Stop(); _arm.Stop(); };
        }

        public void CancelByServer()
        {
            CancelledByServer = true;
            Allowed = false;
            Close();
        }

        private void Tick()
        {
            Countdown.Text = string.Format("Recusa automática em {0} s.", _left);
        }

        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            // A click is ignored until the arm timer has enabled the button.
            if (!AllowBtn.IsEnabled) return;
            Allowed = true;
            Close();
        }

        private void Deny_Click(object sender, RoutedEventArgs e)
        {
            Allowed = false;
            Close();
        }
    }
}
