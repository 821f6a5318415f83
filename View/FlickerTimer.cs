/*
 * Raises FlickerToggled every 700 ms with an alternating on/off flag, driven by one shared Windows
 * Forms timer between paired Start and Stop calls.
 */
using System;
using System.Windows.Forms;
using TalbeNia.Shared;

namespace TalbeNia.View {
    public static class FlickerTimer {
        private static Timer _timer = new Timer();
        private static bool _isHighlight = false;

        public static event EventHandler<BoolEventArgs> FlickerToggled;

        public static void Start() {
            _timer.Interval = 700;
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Start();
        }

        public static void Stop() {
            _timer.Stop();
            _timer.Tick -= new EventHandler(_timer_Tick);
            // Resetting here makes the first tick after the next Start report true.
            _isHighlight = false;
        }

        private static void _timer_Tick(object sender, EventArgs e) {
            _isHighlight = !_isHighlight;

            if (FlickerToggled != null) {
                // The sender is null because the class is static, so handlers have only the flag
                // to go on.
                FlickerToggled(null, new BoolEventArgs(_isHighlight));
            }
        }
    }
}
