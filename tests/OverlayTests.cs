/*
 * Covers three things: OverlayFocusReturn's wait rule, OverlayReadiness.RequireReady's retry rule,
 * and the overlay hotkey on a form started hidden. RequireReady is given a ping delegate, a
 * foreground check and a delay action. The counters pings and delays record how often each is
 * called.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace GarvoVio {
    /// <summary>The rules the overlay rests on, and its hotkey without a game.</summary>
    internal static class OverlayTests {
        internal static void Run(Action<bool, string> check) {
            FocusReturnWait wait = new OverlayFocusReturn(null, 1000).Wait;
            // The wait is built with 1000, and the checks show it ends 500 later: 1499 is still
            // pending and 1500 is refused.
            check(wait.Evaluate(1499, true, false, true, true) == FocusReturnProgress.Pending && wait.Evaluate(1500, true, false, true, true) == FocusReturnProgress.Refused,
                "focus return waits in transition for less than 500 ms");
            check(wait.Evaluate(1100, true, true, true, true) == FocusReturnProgress.Confirmed && wait.Evaluate(1100, true, false, false, true) == FocusReturnProgress.Refused,
                "verified game foreground confirms; a foreign foreground refuses at once");
            check(wait.Evaluate(1100, true, true, true, false) == FocusReturnProgress.Refused && wait.Evaluate(1100, false, true, true, true) == FocusReturnProgress.Refused,
                "an ended lease or an invalid target refuses even a verified return");

            string notReady = "dispatcher_not_ready; request was not queued or executed";
            string ready = "runtime=1.11.240;protocol=v1;dispatcher=ready;load_epoch=1;capabilities=count";
            int pings = 0, delays = 0;
            // The first two pings answer UNSUPPORTED with the not-ready detail and the third
            // answers OK. So three pings need exactly two delays between them.
            OverlayReadiness.RequireReady(() => new BridgeReply { Status = ++pings < 3 ? "UNSUPPORTED" : "OK", Detail = pings < 3 ? notReady : ready }, () => true, ms => delays++);
            check(pings == 3 && delays == 2, "readiness retries a dispatcher that is not ready yet");
            pings = 0;
            check(Throws<InvalidOperationException>(() => OverlayReadiness.RequireReady(() => { pings++; return new BridgeReply { Status = "UNSUPPORTED", Detail = notReady }; }, () => true, ms => { })) && pings == 3,
                "readiness gives up after three pings");
            pings = 0;
            // Only an UNSUPPORTED reply with the not-ready detail is retried. An ERROR reply
            // throws InvalidDataException after one ping.
            check(Throws<InvalidDataException>(() => OverlayReadiness.RequireReady(() => { pings++; return new BridgeReply { Status = "ERROR", Detail = notReady }; }, () => true, ms => { })) && pings == 1,
                "readiness retries nothing but an unsupported not-ready reply");
            pings = 0;
            bool foreground = true;
            // The ping itself clears foreground, so even a ready reply ends in
            // InvalidOperationException after one ping.
            check(Throws<InvalidOperationException>(() => OverlayReadiness.RequireReady(() => { pings++; foreground = false; return new BridgeReply { Status = "OK", Detail = ready }; }, () => foreground, ms => { })) && pings == 1,
                "readiness stops when the game loses foreground");

            using (var form = new LiveTrainerForm(StartupOptions.Parse(new[] { "--start-hidden" }))) {
                form.Show();
                form.OverlayHotkeyPressed();
                TextBox status = TestMain.Find<TextBox>(form, box => box.ReadOnly);
                check(!form.Visible && status.Text.Contains("Overlay not shown: Game bridge not connected."), "the hotkey without a game leaves the window hidden and says why");
            }
        }

        /// <summary>
        /// Returns true only for T or a type derived from it. Any other exception escapes, so it
        /// cannot be mistaken for a failed check.
        /// </summary>
        static bool Throws<T>(Action action) where T : Exception {
            try { action(); return false; }
            catch (T) { return true; }
        }
    }
}
