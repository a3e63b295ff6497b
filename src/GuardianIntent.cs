using System;
using System.Globalization;
using System.IO;

namespace GarvoVio {
    /// <summary>
    /// One guardian envelope line: g1, transport GUID, a 32-character base64 token, two canonical
    /// numbers, then the operation, its key, its amount and a 64-hex-digit signature field.
    /// Signature is the intent's canonical content, so a reused GUID with other content differs.
    /// </summary>
    internal sealed class GuardianIntent {
        internal Guid Id;
        internal string Operation, Key, Amount;
        internal bool IsMutation { get { return Operation == "add"; } }
        internal string Signature { get { return Operation + "\n" + Key + "\n" + Amount; } }

        internal static GuardianIntent Parse(string line) {
            string[] f = (line ?? "").Split('\t');
            Guid id;
            if (f.Length != 9 || f[0] != "g1" || !Guid.TryParseExact(f[1], "D", out id) || id == Guid.Empty
                || f[2].Length != 32 || !CanonicalBase64(f[2]) || !Canonical(f[3]) || !Canonical(f[4])
                || !Canonical(f[7]) || f[8].Length != 64 || !IsHex(f[8]))
                throw new InvalidDataException("Malformed guardian envelope.");
            var intent = new GuardianIntent { Id = id, Operation = f[5], Key = f[6], Amount = f[7] };
            Guid original;
            bool valid = f[5] == "search" ? CanonicalBase64(f[6])
                : f[5] == "add" ? InstalledCatalogIndex.IsStableKey(f[6], false) && Within(f[7], 1, 1000000)
                : f[5] == "result" && Guid.TryParseExact(f[6], "D", out original) && original != Guid.Empty;
            if (!valid) throw new ArgumentException("Guardian operation, key or amount is outside the allowlist.");
            return intent;
        }

        static bool Canonical(string text) {
            long value;
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value.ToString(CultureInfo.InvariantCulture) == text;
        }

        static bool Within(string text, long low, long high) {
            long value = long.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
            return value >= low && value <= high;
        }

        static bool CanonicalBase64(string text) {
            // Convert tolerates white space and other spellings; only the exact re-encoding counts.
            try { return Convert.ToBase64String(Convert.FromBase64String(text)) == text; }
            catch (FormatException) { return false; }
        }

        static bool IsHex(string text) {
            foreach (char c in text) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
