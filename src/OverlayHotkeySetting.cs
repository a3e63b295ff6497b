/*
 * Accepts only "F8" or "Ctrl+F8", in any letter case, and throws ArgumentException for anything
 * else, null included; both choices use the same key and differ only in modifiers.
 */
using System;

namespace GarvoVio
{
    internal sealed class OverlayHotkeySetting
    {
        internal const uint VirtualKey = 0x77;
        internal const uint NoRepeat = 0x4000;
        internal readonly string Label;
        internal readonly uint Modifiers;
        private OverlayHotkeySetting(string label, uint modifiers)
        {
            Label = label;
            // NoRepeat is always added, so Ctrl+F8 stores 0x2 | 0x4000 = 0x4002.
            Modifiers = modifiers | NoRepeat;
        }

        internal static OverlayHotkeySetting Parse(string value)
        {
            if (string.Equals(value, "F8", StringComparison.OrdinalIgnoreCase)) return new OverlayHotkeySetting("F8", 0);
            if (string.Equals(value, "Ctrl+F8", StringComparison.OrdinalIgnoreCase)) return new OverlayHotkeySetting("Ctrl+F8", 0x2);
            throw new ArgumentException("Overlay hotkey must be F8 or Ctrl+F8.");
        }
    }
}
