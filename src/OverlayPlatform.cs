using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace GarvoVio {
    /// <summary>
    /// Snapshot of the chosen game window: handle, identity, client rectangle and work area in
    /// screen pixels, and monitor DPI. TargetStillValid rechecks identity and visibility but not
    /// position.
    /// </summary>
    internal sealed class OverlayTarget {
        internal IntPtr Handle;
        internal GameIdentity Identity;
        internal Rectangle ClientBounds;
        internal Rectangle WorkArea;
        internal int Dpi;
        internal string DpiSource;

        /// <summary>
        /// Invariant culture keeps logged numbers independent of the user's locale.
        /// </summary>
        internal string Describe() {
            return "Game PID=" + Identity.Pid.ToString(CultureInfo.InvariantCulture) +
                "; start_ticks=" + Identity.StartTicks.ToString(CultureInfo.InvariantCulture) +
                "; hwnd=0x" + Handle.ToInt64().ToString("x", CultureInfo.InvariantCulture) +
                "; client=" + ClientBounds +
                "; work=" + WorkArea +
                "; dpi=" + Dpi.ToString(CultureInfo.InvariantCulture) +
                " (" + DpiSource +
                "); exclusive-fullscreen overlay compatibility is not verified";
        }
    }

    /// <summary>
    /// Win32 helpers for finding the game window, planning and placing the overlay, and guarded
    /// focus return. Every focus change first requires the game or this process's overlay to hold
    /// foreground.
    /// </summary>
    internal static class OverlayPlatform {
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpNoOwnerZOrder = 0x0200;
        private const uint MonitorDefaultToNearest = 0x00000002;
        private const uint GaRootOwner = 3;
        private const uint GwOwner = 4;
        internal const int CanvasWidthDip = 744;
        internal const int PreferredWidthDip = 780;
        internal const int PreferredHeightDip = 600;
        internal const int MarginDip = 12;
        private static readonly IntPtr TopMost = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint {
            internal int X;
            internal int Y;

            internal NativePoint(int x, int y) {
                X = x;
                Y = y;
            }
        }

        private delegate bool EnumWindowCallback(IntPtr window, IntPtr parameter);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MonitorInfo {
            internal int Size;
            internal NativeRect Monitor;
            internal NativeRect Work;
            internal uint Flags;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EnumWindows(EnumWindowCallback callback, IntPtr parameter);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetClientRect(IntPtr window, out NativeRect rectangle);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("shcore.dll")]
        private static extern int GetScaleFactorForMonitor(IntPtr monitor, out int scalePercent);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

        internal static int NormalizeDpi(int dpi) {
            // A DPI outside 48 to 960, including 0 from a failed native query, falls back to 96.
            return dpi >= 48 && dpi <= 960 ? dpi : 96;
        }

        internal static int ScaleDip(int dip, int dpi) {
            // Scales by dpi / 96, rounds halves away from zero and never goes below 1. 12 DIP
            // becomes 15 pixels at 120 DPI and 18 at 144, and 780 DIP becomes 975 at 120.
            return Math.Max(1, (int)Math.Round(dip * (NormalizeDpi(dpi) / 96.0), MidpointRounding.AwayFromZero));
        }

        private static bool ValidRectangle(Rectangle value) {
            // Edges are summed in long so an X or Y near int.MaxValue is rejected instead of
            // wrapping negative. X = int.MaxValue - 1 with width 20 fails here.
            long right = (long)value.X + value.Width;
            long bottom = (long)value.Y + value.Height;
            return value.Width > 0 && value.Height > 0 &&
                right <= int.MaxValue && right >= int.MinValue &&
                bottom <= int.MaxValue && bottom >= int.MinValue;
        }

        internal static Rectangle AvailableBounds(Rectangle client, Rectangle work) {
            if (!ValidRectangle(client) || !ValidRectangle(work)) {
                return Rectangle.Empty;
            }
            // The intersection is computed in long. The result is either Rectangle.Empty or has
            // positive width and height, so callers can rely on IsEmpty alone.
            long left = Math.Max(client.Left, work.Left);
            long top = Math.Max(client.Top, work.Top);
            long right = Math.Min((long)client.X + client.Width, (long)work.X + work.Width);
            long bottom = Math.Min((long)client.Y + client.Height, (long)work.Y + work.Height);
            if (right <= left || bottom <= top || right - left > int.MaxValue || bottom - top > int.MaxValue) {
                return Rectangle.Empty;
            }
            return new Rectangle((int)left, (int)top, (int)(right - left), (int)(bottom - top));
        }

        /// <summary>
        /// Returns the panel rectangle in screen pixels inside the client and work-area
        /// intersection, or Rectangle.Empty when they do not overlap.
        /// </summary>
        internal static Rectangle PlanBounds(Rectangle client, Rectangle work, int dpi) {
            Rectangle available = AvailableBounds(client, work);
            if (available.IsEmpty) {
                return Rectangle.Empty;
            }
            int margin = ScaleDip(MarginDip, dpi);
            // Capping each margin at (size - 1) / 2 always leaves at least one pixel for the
            // panel, so a tiny area shrinks the margin instead of giving a zero or negative size.
            // A 10-pixel-wide area with a 12-pixel margin gets margin 4 and width 2.
            int horizontalMargin = Math.Min(margin, (available.Width - 1) / 2);
            int verticalMargin = Math.Min(margin, (available.Height - 1) / 2);
            int width = Math.Min(ScaleDip(PreferredWidthDip, dpi), available.Width - horizontalMargin * 2);
            int height = Math.Min(ScaleDip(PreferredHeightDip, dpi), available.Height - verticalMargin * 2);
            // The panel hugs the top-right corner of the visible game area. For client (100, 50,
            // 1600, 900) on work (0, 0, 1920, 1040) at 96 DPI: margin 12, size 780 x 600, X = 1700
            // - 12 - 780 = 908, Y = 50 + 12 = 62.
            return new Rectangle(available.Right - horizontalMargin - width, available.Top + verticalMargin, width, height);
        }

        internal static Rectangle PlanBounds(OverlayTarget target) {
            return target != null
                ? PlanBounds(target.ClientBounds, target.WorkArea, target.Dpi)
                : Rectangle.Empty;
        }

        /// <summary>
        /// Same plan with a caller-supplied DPI instead of the monitor DPI captured in target.Dpi.
        /// A null target gives Rectangle.Empty.
        /// </summary>
        internal static Rectangle PlanBounds(OverlayTarget target, int effectiveDpi) {
            return target != null
                ? PlanBounds(target.ClientBounds, target.WorkArea, effectiveDpi)
                : Rectangle.Empty;
        }

        private static bool TryClientBounds(IntPtr window, out Rectangle bounds) {
            bounds = Rectangle.Empty;
            NativeRect client;
            if (!GetClientRect(window, out client) || client.Right <= client.Left || client.Bottom <= client.Top) {
                return false;
            }
            // Both corners go through ClientToScreen, so the result is in screen coordinates.
            // These are negative on monitors left of or above the primary one.
            NativePoint topLeft = new NativePoint(client.Left, client.Top);
            NativePoint bottomRight = new NativePoint(client.Right, client.Bottom);
            if (!ClientToScreen(window, ref topLeft) || !ClientToScreen(window, ref bottomRight)) {
                return false;
            }
            // Differences are taken in long before narrowing so extreme coordinates cannot
            // overflow width or height.
            long width = (long)bottomRight.X - topLeft.X;
            long height = (long)bottomRight.Y - topLeft.Y;
            if (width <= 0 || height <= 0 || width > int.MaxValue || height > int.MaxValue) {
                return false;
            }
            bounds = new Rectangle(topLeft.X, topLeft.Y, (int)width, (int)height);
            return ValidRectangle(bounds);
        }

        private static bool WindowOwnedBy(IntPtr window, int pid) {
            uint owner;
            // A zero, destroyed or unreadable handle is never treated as owned.
            // GetWindowThreadProcessId returning 0 counts as not owned.
            return window != IntPtr.Zero && IsWindow(window) && GetWindowThreadProcessId(window, out owner) != 0 && owner == (uint)pid;
        }

        private static bool TargetStillValid(OverlayTarget target, out string reason) {
            reason = null;
            try {
                // Throwing here sends every refusal, including any exception from VerifyCurrent,
                // through the single catch that copies its message into reason.
                if (target == null || target.Identity == null || target.Identity.Pid <= 0 || target.Identity.StartTicks <= 0) {
                    throw new InvalidOperationException("A complete verified game identity is required.");
                }
                target.Identity.VerifyCurrent();
                // A window handle can be reused by another process after the game window closes,
                // so ownership by the recorded PID is checked on every call. An owned window is
                // refused to match the unowned top-level windows TryGetTarget selects.
                if (!WindowOwnedBy(target.Handle, target.Identity.Pid) || GetWindow(target.Handle, GwOwner) != IntPtr.Zero) {
                    throw new InvalidOperationException("The original verified game window is no longer available.");
                }
                if (!IsWindowVisible(target.Handle) || IsIconic(target.Handle)) {
                    throw new InvalidOperationException("The game is hidden or minimized; it will not be restored automatically.");
                }
                return true;
            } catch (Exception error) {
                reason = error.Message;
                return false;
            }
        }

        /// <summary>
        /// Picks the visible, unowned, non-minimized top-level window of the game process with the
        /// largest client area. On any failure it returns false with target null and reason set.
        /// </summary>
        internal static bool TryGetTarget(out OverlayTarget target, out string reason) {
            target = null;
            reason = null;
            try {
                GameIdentity identity = GameIdentity.Read();
                IntPtr selected = IntPtr.Zero;
                Rectangle selectedClient = Rectangle.Empty;
                long largest = 0;
                bool minimized = false;
                EnumWindowCallback callback = delegate(IntPtr window, IntPtr parameter) {
                    if (!WindowOwnedBy(window, identity.Pid) || GetWindow(window, GwOwner) != IntPtr.Zero || !IsWindowVisible(window)) {
                        return true;
                    }
                    // A minimized window is never chosen, but it is remembered so the error can
                    // say the game is minimized rather than missing.
                    if (IsIconic(window)) {
                        minimized = true;
                        return true;
                    }
                    Rectangle client;
                    if (!TryClientBounds(window, out client)) {
                        return true;
                    }
                    // Area is computed in long because width times height can exceed int range.
                    // The largest client area wins, and ties keep the first window enumerated.
                    long area = (long)client.Width * client.Height;
                    if (area > largest) {
                        selected = window;
                        selectedClient = client;
                        largest = area;
                    }
                    return true;
                };
                if (!EnumWindows(callback, IntPtr.Zero)) {
                    throw new InvalidOperationException("Game-window enumeration failed.");
                }
                // Keeps the callback delegate reachable until EnumWindows has returned. Native
                // code holds only a function pointer, so a collected delegate could otherwise be
                // called mid-enumeration.
                GC.KeepAlive(callback);
                if (selected == IntPtr.Zero) {
                    throw new InvalidOperationException(minimized
                        ? "The game is minimized; it will not be restored automatically."
                        : "No visible main window of the verified game is available.");
                }
                // Right is exclusive, so Right - 1 is the last client column. The monitor is
                // chosen at the top-right corner because that is where the panel is anchored.
                NativePoint topRight = new NativePoint(selectedClient.Right - 1, selectedClient.Top);
                IntPtr monitor = MonitorFromPoint(topRight, MonitorDefaultToNearest);
                // GetMonitorInfo requires Size to hold the structure size before the call.
                MonitorInfo monitorInfo = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref monitorInfo)) {
                    throw new InvalidOperationException("The game monitor work area could not be read.");
                }
                Rectangle work = Rectangle.FromLTRB(monitorInfo.Work.Left, monitorInfo.Work.Top, monitorInfo.Work.Right, monitorInfo.Work.Bottom);
                int dpi = 96;
                string dpiSource = "fallback96";
                // If shcore.dll or GetScaleFactorForMonitor is absent, the 96 fallback and its
                // source label stay in place.
                try {
                    int scalePercent;
                    if (GetScaleFactorForMonitor(monitor, out scalePercent) == 0 && scalePercent >= 50 && scalePercent <= 1000) {
                        // Converts at 96 DPI per 100%: 125% gives 120 and 150% gives 144. The
                        // accepted 50 to 1000 maps to 48 to 960, the same bounds NormalizeDpi
                        // keeps.
                        dpi = NormalizeDpi((int)Math.Round(scalePercent * 96.0 / 100.0, MidpointRounding.AwayFromZero));
                        dpiSource = "monitor-scale-percent=" + scalePercent;
                    }
                } catch (DllNotFoundException) {
                } catch (EntryPointNotFoundException) {
                }
                OverlayTarget candidate = new OverlayTarget {
                    Handle = selected,
                    Identity = identity,
                    ClientBounds = selectedClient,
                    WorkArea = work,
                    Dpi = dpi,
                    DpiSource = dpiSource
                };
                // A plan is empty only when the client and work area do not intersect or either is
                // invalid. This rejects a game window lying entirely outside the work area of its
                // nearest monitor.
                if (PlanBounds(candidate).IsEmpty) {
                    throw new InvalidOperationException("The game client and monitor work area do not overlap.");
                }
                // Enumeration and the monitor lookup take time, so identity, ownership and
                // visibility are checked again before the target is handed out. On failure reason
                // already holds the cause.
                if (!TargetStillValid(candidate, out reason)) {
                    return false;
                }
                target = candidate;
                return true;
            } catch (Exception error) {
                reason = error.Message;
                return false;
            }
        }

        internal static int GetOverlayDpi(IntPtr overlayWindow) {
            if (!WindowOwnedBy(overlayWindow, Process.GetCurrentProcess().Id)) {
                return 96;
            }
            try {
                // GetDpiForWindow returns 0 for an invalid window, and NormalizeDpi turns that
                // into 96. A Windows version without this export also gives 96.
                return NormalizeDpi((int)GetDpiForWindow(overlayWindow));
            } catch (EntryPointNotFoundException) {
                return 96;
            }
        }

        internal static void PlaceWithoutActivation(IntPtr overlayWindow, Rectangle bounds) {
            if (!WindowOwnedBy(overlayWindow, Process.GetCurrentProcess().Id)) {
                throw new InvalidOperationException("Only this process's overlay window can be positioned.");
            }
            if (!ValidRectangle(bounds)) {
                throw new ArgumentException("Overlay placement is empty or invalid.");
            }
            // TopMost combined with SwpNoActivate keeps the panel above the game without taking
            // keyboard focus from it. The move and resize happen in one call.
            if (!SetWindowPos(overlayWindow, TopMost, bounds.X, bounds.Y, bounds.Width, bounds.Height, SwpNoActivate | SwpNoOwnerZOrder)) {
                throw new InvalidOperationException("The overlay could not be positioned without activation.");
            }
        }

        private static bool ForegroundOwnedByOverlay(IntPtr overlayWindow, IntPtr foreground) {
            int current = Process.GetCurrentProcess().Id;
            if (!WindowOwnedBy(overlayWindow, current) || !WindowOwnedBy(foreground, current)) {
                return false;
            }
            // The overlay itself or any window whose root owner is the overlay counts as overlay
            // foreground. Both windows must belong to this process, so a zero handle never
            // matches.
            return foreground == overlayWindow || GetAncestor(foreground, GaRootOwner) == overlayWindow;
        }

        internal static bool IsForegroundGameOrOverlay(OverlayTarget target, IntPtr overlayWindow) {
            string reason;
            if (!TargetStillValid(target, out reason)) {
                return false;
            }
            IntPtr foreground = GetForegroundWindow();
            return foreground == target.Handle || ForegroundOwnedByOverlay(overlayWindow, foreground);
        }

        internal static bool IsForegroundGame(OverlayTarget target) {
            string reason;
            return TargetStillValid(target, out reason) && GetForegroundWindow() == target.Handle;
        }

        internal static bool IsForegroundOverlay(IntPtr overlayWindow) {
            return ForegroundOwnedByOverlay(overlayWindow, GetForegroundWindow());
        }

        internal static string DescribeCurrent() {
            OverlayTarget target;
            string reason;
            bool available = TryGetTarget(out target, out reason);
            Dictionary<string, object> values = new Dictionary<string, object> {
                { "schema", 1 }, { "read_only", true }, { "available", available }, { "reason", reason },
                { "runtime", GameIdentity.ExpectedVersion }, { "exclusive_fullscreen_overlay_support", "unverified" },
                // This endpoint describes geometry only; it never restores or focuses the game.
                { "game_restored_resized_or_focused", false }, { "bridge_or_gameplay_request", false }
            };
            // Target fields are read only when available is true, since target is null otherwise.
            // In that case reason is null in the output.
            if (available) {
                values["game_pid"] = target.Identity.Pid;
                values["game_start_utc_ticks"] = target.Identity.StartTicks;
                values["game_hwnd"] = "0x" + target.Handle.ToInt64().ToString("x", CultureInfo.InvariantCulture);
                values["client"] = new {
                    left = target.ClientBounds.Left, top = target.ClientBounds.Top, width = target.ClientBounds.Width, height = target.ClientBounds.Height
                };
                values["work_area"] = new {
                    left = target.WorkArea.Left, top = target.WorkArea.Top, width = target.WorkArea.Width, height = target.WorkArea.Height
                };
                values["dpi"] = target.Dpi;
                values["dpi_source"] = target.DpiSource;
                values["game_foreground"] = IsForegroundGame(target);
                // Always false here, because TryGetTarget fails on a minimized game and no target
                // exists in that state.
                values["minimized"] = false;
                try {
                    // The 32-bit user32.dll does not export GetWindowLongPtrW, so a 32-bit process
                    // takes the catch and reports style_read as unavailable.
                    values["style"] = "0x" + GetWindowLongPtr(target.Handle, -16).ToInt64().ToString("x", CultureInfo.InvariantCulture);
                    values["extended_style"] = "0x" + GetWindowLongPtr(target.Handle, -20).ToInt64().ToString("x", CultureInfo.InvariantCulture);
                } catch (EntryPointNotFoundException) {
                    values["style_read"] = "unavailable";
                }
            }
            return new JavaScriptSerializer().Serialize(values);
        }

        internal static bool CanReturnFocus(bool overlayOwnsForeground, bool exactGameIdentity, bool sameWindowOwner, bool visible, bool iconic) {
            return overlayOwnsForeground && exactGameIdentity && sameWindowOwner && visible && !iconic;
        }

        internal static bool BeginFocusReturn(IntPtr overlayWindow, OverlayTarget target, Func<bool> leaseCurrent, out OverlayFocusReturn request, out string reason) {
            request = null;
            reason = null;
            // The lease is checked here and again just before activation, so an expired deadline
            // never leads to a focus change. A null lease counts as expired.
            if (leaseCurrent == null || !leaseCurrent()) {
                reason = "The action deadline expired before focus return; no activation was requested.";
                return false;
            }
            if (!TargetStillValid(target, out reason)) {
                return false;
            }
            // Focus may only move when the game or the overlay already holds foreground. Another
            // application's foreground is left alone.
            IntPtr initialForeground = GetForegroundWindow();
            if (initialForeground != target.Handle && !ForegroundOwnedByOverlay(overlayWindow, initialForeground)) {
                reason = "Another application owns foreground; no focus change was requested.";
                return false;
            }
            // Revalidate immediately before the only focus-changing API.
            if (!TargetStillValid(target, out reason)) {
                return false;
            }
            // Foreground is read again after revalidation because another application may have
            // taken it in between.
            initialForeground = GetForegroundWindow();
            if (initialForeground != target.Handle && !ForegroundOwnedByOverlay(overlayWindow, initialForeground)) {
                reason = "Foreground changed before focus return; no focus change was requested.";
                return false;
            }
            if (!leaseCurrent()) {
                reason = "The action deadline expired during window validation; no activation was requested.";
                return false;
            }
            // True means a request was started, not that the game is foreground. PollFocusReturn
            // confirms it.
            request = new OverlayFocusReturn(target, ClientRequestPolicy.MonotonicMilliseconds());
            request.InitialForeground = initialForeground;
            GetWindowThreadProcessId(initialForeground, out request.InitialPid);
            // SetForegroundWindow is called only when the game is not already foreground. Its
            // result is recorded but not trusted, since FinalForeground is read right after.
            if (initialForeground != target.Handle) {
                request.ActivationCalled = true;
                request.ActivationReturned = SetForegroundWindow(target.Handle);
            }
            request.FinalForeground = GetForegroundWindow();
            GetWindowThreadProcessId(request.FinalForeground, out request.FinalPid);
            return true;
        }

        internal static FocusReturnProgress PollFocusReturn(IntPtr overlayWindow, OverlayFocusReturn request, bool leaseCurrent, out string reason) {
            reason = null;
            if (request == null) {
                reason = "No focus-return request exists.";
                return FocusReturnProgress.Refused;
            }
            // Validity and the current foreground are recorded on every poll, so the request shows
            // the latest state even when refused.
            bool stillValid = TargetStillValid(request.Target, out reason);
            IntPtr foreground = GetForegroundWindow();
            request.FinalForeground = foreground;
            GetWindowThreadProcessId(foreground, out request.FinalPid);
            bool verified = stillValid && foreground == request.Target.Handle;
            // A zero foreground, or one owned by the overlay, is treated as still in transition.
            // Any other window means a different application holds focus.
            bool contender = foreground == IntPtr.Zero || ForegroundOwnedByOverlay(overlayWindow, foreground);
            FocusReturnProgress progress = request.Wait.Evaluate(
                ClientRequestPolicy.MonotonicMilliseconds(), stillValid, verified, contender, leaseCurrent);
            // A reason from TargetStillValid takes priority. Otherwise the first cause is named:
            // expired lease, then foreign foreground, then unconfirmed return.
            if (progress == FocusReturnProgress.Refused && reason == null) {
                reason = !leaseCurrent ? "The action deadline expired before focus was confirmed."
                    // Never retry after another application becomes foreground; that would undo user focus.
                    : (!verified && !contender ? "Another application owns foreground; focus return was not retried."
                    : "Windows did not confirm game foreground within 500ms; no bridge request was started.");
            }
            return progress;
        }

        /// <summary>
        /// Synchronous focus return. True only when the game is confirmed foreground after
        /// activation, or already was.
        /// </summary>
        internal static bool GuardedTryReturnFocus(IntPtr overlayWindow, OverlayTarget target, out string reason) {
            reason = null;
            if (!TargetStillValid(target, out reason)) {
                return false;
            }
            IntPtr foreground = GetForegroundWindow();
            if (foreground == target.Handle) {
                return true;
            }
            // Never steal focus from another application. Our overlay may request return; a game or
            // unrelated window cannot trigger automatic restoration.
            if (!ForegroundOwnedByOverlay(overlayWindow, foreground)) {
                reason = "Another application owns the foreground; no focus change was requested.";
                return false;
            }
            // Revalidate immediately before changing focus.
            if (!TargetStillValid(target, out reason)) {
                return false;
            }
            // exactGameIdentity is true because TargetStillValid has just passed. Foreground is
            // read fresh rather than reusing the earlier value.
            if (!CanReturnFocus(
                ForegroundOwnedByOverlay(overlayWindow, GetForegroundWindow()),
                true,
                WindowOwnedBy(target.Handle, target.Identity.Pid),
                IsWindowVisible(target.Handle),
                IsIconic(target.Handle))) {
                reason = "Foreground or verified window state changed before focus return; no focus change was requested.";
                return false;
            }
            // Success needs both the API result and the game actually being foreground, followed
            // by one more validity and foreground check.
            if (!SetForegroundWindow(target.Handle) || GetForegroundWindow() != target.Handle) {
                reason = "Windows did not return foreground to the verified game; no bridge action should be started.";
                return false;
            }
            if (!TargetStillValid(target, out reason)) {
                return false;
            }
            if (GetForegroundWindow() != target.Handle) {
                reason = "Foreground changed after focus return; no bridge action should be started.";
                return false;
            }
            return true;
        }

        internal static bool AreActionInputsReleased() {
            // Pointer buttons, Enter, Escape, Space, F8, modifiers and Windows keys must all be released.
            int[] blocked = { 1, 2, 4, 5, 6, 13, 27, 32, (int)OverlayHotkeySetting.VirtualKey, 0x10, 0x11, 0x12, 0x5B, 0x5C };
            foreach (int key in blocked) {
                // The high bit of GetAsyncKeyState is set while a key is down. Any single held key
                // blocks the action.
                if ((GetAsyncKeyState(key) & 0x8000) != 0) return false;
            }
            return true;
        }
    }

    internal static class OverlayPlatformPureTests {
        internal static void Run(Action<bool, string> check) {
            Rectangle client = new Rectangle(100, 50, 1600, 900);
            Rectangle work = new Rectangle(0, 0, 1920, 1040);
            Rectangle p96 = OverlayPlatform.PlanBounds(client, work, 96);
            check(p96 == new Rectangle(908, 62, 780, 600), "overlay anchors to client top-right rather than screen origin");
            foreach (int dpi in new[] { 96, 120, 144, 192 }) {
                Rectangle bounds = OverlayPlatform.PlanBounds(client, work, dpi);
                check(client.Contains(bounds) && work.Contains(bounds) && bounds.Width > 0 && bounds.Height > 0,
                    "overlay viewport stays inside game/work intersection at DPI " + dpi);
                check(OverlayPlatform.ScaleDip(OverlayPlatform.CanvasWidthDip, dpi) >= OverlayPlatform.CanvasWidthDip,
                    "overlay readable logical canvas is not reduced at DPI " + dpi);
            }
            // The available area is (-1920, 0, 1920, 1040), so X = 0 - 12 - 780 = -792.
            Rectangle left = OverlayPlatform.PlanBounds(new Rectangle(-1920, 0, 1920, 1080), new Rectangle(-1920, 0, 1920, 1040), 96);
            check(left == new Rectangle(-792, 12, 780, 600), "overlay preserves negative monitor X coordinates");
            // Work top is -1440, so Y = -1440 + 12 = -1428.
            Rectangle above = OverlayPlatform.PlanBounds(new Rectangle(0, -1440, 2560, 1440), new Rectangle(0, -1440, 2560, 1400), 96);
            check(above.Y == -1428, "overlay preserves negative monitor Y coordinates");
            Rectangle tiny = new Rectangle(-400, -250, 320, 180);
            // At 192 DPI the margin is 24, leaving 272 x 132 inside the 320 x 180 area.
            Rectangle inTiny = OverlayPlatform.PlanBounds(tiny, tiny, 192);
            check(tiny.Contains(inTiny) && inTiny.Width < OverlayPlatform.ScaleDip(OverlayPlatform.CanvasWidthDip, 192)
                && inTiny.Height < OverlayPlatform.ScaleDip(710, 192),
                "tiny viewport clamps while full-size readable canvas must scroll");
            Rectangle taskbar = new Rectangle(48, 30, 1872, 1010);
            check(taskbar.Contains(OverlayPlatform.PlanBounds(new Rectangle(0, 0, 1920, 1080), taskbar, 96)), "taskbar work-area offsets constrain overlay bounds");
            check(OverlayPlatform.PlanBounds(Rectangle.Empty, work, 96).IsEmpty
                && OverlayPlatform.PlanBounds(client, new Rectangle(-2000, -2000, 50, 50), 96).IsEmpty,
                "empty or disjoint geometry cannot produce placement");
            // X + Width exceeds int.MaxValue, so ValidRectangle rejects the client before any
            // intersection is computed.
            check(OverlayPlatform.PlanBounds(new Rectangle(int.MaxValue - 1, 0, 20, 50), work, 96).IsEmpty,
                "overflowing rectangle is rejected before arithmetic");
            // DPI 0 normalizes to 96, so the plan must equal the 96-DPI one.
            check(OverlayPlatform.PlanBounds(client, work, 0) == p96, "unknown DPI uses a bounded 96-DPI fallback");
            check(OverlayPlatform.CanReturnFocus(true, true, true, true, false), "focus return is permitted only for owned overlay and exact visible game");
            check(!OverlayPlatform.CanReturnFocus(false, true, true, true, false)
                && !OverlayPlatform.CanReturnFocus(true, false, true, true, false)
                && !OverlayPlatform.CanReturnFocus(true, true, false, true, false),
                "unrelated foreground stale process or recycled window forbids focus return");
            check(!OverlayPlatform.CanReturnFocus(true, true, true, false, false)
                && !OverlayPlatform.CanReturnFocus(true, true, true, true, true),
                "hidden or minimized game is never focused or restored");
        }
    }

    internal static class OverlayReadiness {
        internal static void RequireReady(Func<BridgeReply> ping, Func<bool> foreground, Action<int> delay) {
            // At most three pings, with a 250 ms pause between them and none after the last one.
            for (int attempt = 0; attempt < 3; attempt++) {
                // Foreground is checked before every ping and again after success, so losing focus
                // at any point stops the sequence before an action.
                if (!foreground()) {
                    throw new InvalidOperationException("The verified game must remain foreground before a bridge action.");
                }
                BridgeReply reply = ping();
                if (reply.IsOk) {
                    reply.Capabilities();
                    if (!foreground()) {
                        throw new InvalidOperationException("Foreground changed during readiness verification; no action was sent.");
                    }
                    return;
                }
                // Only an UNSUPPORTED reply with no Before or After value and a
                // dispatcher_not_ready; detail is retried. Every other failure ends the loop at
                // once.
                if (reply.Status != "UNSUPPORTED"
                    || reply.Before.HasValue
                    || reply.After.HasValue
                    || !reply.Detail.StartsWith("dispatcher_not_ready;", StringComparison.Ordinal)) {
                    throw new InvalidDataException("Bridge readiness unavailable: " + reply.Detail);
                }
                if (attempt < 2) {
                    delay(250);
                }
            }
            throw new InvalidOperationException("The game dispatcher is not ready after three read-only checks. No action was sent; inspect the game before trying again.");
        }
    }
}
