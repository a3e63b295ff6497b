using System;

namespace GarvoVio {
    internal enum FocusReturnProgress { Pending, Confirmed, Refused }

    /// <summary>
    /// One requested return of foreground to the game, with what was seen before and after the
    /// activation call. Wait decides, on each poll, whether the return is confirmed.
    /// </summary>
    internal sealed class OverlayFocusReturn {
        internal readonly OverlayTarget Target;
        internal readonly FocusReturnWait Wait;
        internal IntPtr InitialForeground, FinalForeground;
        internal uint InitialPid, FinalPid;
        internal bool ActivationCalled, ActivationReturned;

        internal OverlayFocusReturn(OverlayTarget target, long startedMilliseconds) {
            Target = target;
            Wait = new FocusReturnWait(startedMilliseconds);
        }
    }

    internal sealed class FocusReturnWait {
        internal const int ConfirmMilliseconds = 500;
        private readonly long started;
        internal FocusReturnWait(long startedMilliseconds) { started = startedMilliseconds; }

        /// <summary>
        /// An ended lease or an invalid target refuses first. Verified foreground confirms; a
        /// foreign foreground refuses at once, since retrying would undo the user's focus. Only a
        /// transition (no foreground, or the overlay's) waits, and only for 500 ms.
        /// </summary>
        internal FocusReturnProgress Evaluate(long now, bool stillValid, bool verified, bool contender, bool leaseCurrent) {
            if (!leaseCurrent || !stillValid) return FocusReturnProgress.Refused;
            if (verified) return FocusReturnProgress.Confirmed;
            if (!contender) return FocusReturnProgress.Refused;
            return now - started >= ConfirmMilliseconds ? FocusReturnProgress.Refused : FocusReturnProgress.Pending;
        }
    }
}
