/*
 * Holds one global hotkey registration for a window: Attach registers the setting's modifiers with
 * its fixed key under the fixed Id, Detach unregisters it, and Dispose detaches. The register,
 * unregister and last-error functions are injected, so the second constructor can substitute them
 * while the first uses the user32 calls.
 */
using System;
using System.Runtime.InteropServices;

namespace GarvoVio
{
    internal sealed class OverlayHotkeyRegistration : IDisposable
    {
        internal const int Message = 0x0312;
        internal const int Id = 0x4F38;
        private readonly OverlayHotkeySetting setting;
        private readonly Func<IntPtr, int, uint, uint, bool> register;
        private readonly Func<IntPtr, int, bool> unregister;
        private readonly Func<int> lastError;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        internal bool Registered { get; private set; }
        internal int Error { get; private set; }
        private IntPtr handle;
        internal OverlayHotkeyRegistration(OverlayHotkeySetting value)
            : this(value, RegisterHotKey, UnregisterHotKey, () => Marshal.GetLastWin32Error()) { }
        internal OverlayHotkeyRegistration(OverlayHotkeySetting value, Func<IntPtr, int, uint, uint, bool> reg, Func<IntPtr, int, bool> unreg, Func<int> error)
        {
            setting = value; register = reg; unregister = unreg; lastError = error;
        }
        internal bool Attach(IntPtr hwnd)
        {
            // Attaching the same handle while registered is a no-op; any other handle first
            // releases the old registration.
            if (Registered && handle == hwnd) return true;
            Detach();
            handle = hwnd;
            Registered = register(hwnd, Id, setting.Modifiers, OverlayHotkeySetting.VirtualKey);
            // The last error is read straight after the failed register so it belongs to that
            // call; success resets Error to 0.
            Error = Registered ? 0 : lastError();
            return Registered;
        }
        internal void Detach()
        {
            // The unregister result is ignored and the state is reset either way.
            if (Registered) unregister(handle, Id);
            Registered = false;
            handle = IntPtr.Zero;
        }
        public void Dispose() { Detach(); }
    }
}
