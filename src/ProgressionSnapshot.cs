using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GarvoVio {
    /// <summary>
    /// A progression_status readback: level, missing perk ranks and the seven SPECIAL values as
    /// base and effective (base plus modifiers).
    /// </summary>
    internal sealed class ProgressionSnapshot {
        internal int Level, Missing;
        internal readonly int[] Base = new int[7], Effective = new int[7];

        /// <summary>
        /// The detail is schema=progression1;special_base/effective=b/e,... (seven pairs);level=;
        /// xp=;missing=;chart_total=;chart_min_level=;unspent=N|unknown;missing_method=. Every
        /// field must be present once and well formed; unspent may honestly be unknown.
        /// </summary>
        internal static ProgressionSnapshot Parse(BridgeReply reply) {
            if (reply == null || !reply.IsOk) throw new InvalidDataException("Progression status was not read: " + (reply == null ? "no reply" : reply.Detail));
            Dictionary<string, string> fields = Fields(reply.Detail, 0);
            string[] names = { "schema", "special_base/effective", "level", "xp", "missing", "chart_total", "chart_min_level", "unspent", "missing_method" };
            if (fields.Count != names.Length) throw new InvalidDataException("Progression status has unexpected fields.");
            foreach (string name in names) if (!fields.ContainsKey(name)) throw new InvalidDataException("Progression status lacks " + name + ".");
            if (fields["schema"] != "progression1" || fields["missing_method"].Length == 0) throw new InvalidDataException("Unsupported progression status schema.");
            var snapshot = new ProgressionSnapshot { Level = Whole(fields["level"]), Missing = Whole(fields["missing"]) };
            string[] pairs = fields["special_base/effective"].Split(',');
            if (pairs.Length != 7) throw new InvalidDataException("Progression status needs seven SPECIAL values.");
            for (int i = 0; i < 7; i++) {
                string[] pair = pairs[i].Split('/');
                if (pair.Length != 2) throw new InvalidDataException("Invalid SPECIAL base/effective pair.");
                snapshot.Base[i] = Whole(pair[0]);
                snapshot.Effective[i] = Whole(pair[1]);
            }
            Finite(fields["xp"]);
            Whole(fields["chart_total"]);
            Whole(fields["chart_min_level"]);
            if (fields["unspent"] != "unknown") Whole(fields["unspent"]);
            return snapshot;
        }

        internal static bool SpecialVerified(BridgeReply reply) {
            try {
                ProgressionSnapshot snapshot = Parse(reply);
                foreach (int value in snapshot.Base) if (value < 10) return false;
                return true;
            } catch (InvalidDataException) {
                return false;
            }
        }

        /// <summary>
        /// Level 50 is only proven by the engine's own XP award: the award must be the target less
        /// the XP before, rounded up, and the XP after must reach the target.
        /// </summary>
        internal static bool LevelVerified(BridgeReply reply) {
            if (reply == null || !reply.IsOk || reply.After != 50) return false;
            try {
                // The first part is prose, e.g. "Chart prerequisite reached via direct engine XP reward".
                Dictionary<string, string> fields = Fields(reply.Detail, 1);
                double target = Finite(fields["targetXP"]), before = Finite(fields["xp_before"]), after = Finite(fields["xp_after"]);
                long awarded = long.Parse(fields["awarded"], NumberStyles.None, CultureInfo.InvariantCulture);
                return awarded == (long)Math.Ceiling(target - before) && after >= target;
            } catch (Exception error) when (error is InvalidDataException || error is KeyNotFoundException || error is FormatException || error is OverflowException) {
                return false;
            }
        }

        static Dictionary<string, string> Fields(string detail, int skip) {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] parts = (detail ?? "").Split(';');
            for (int i = skip; i < parts.Length; i++) {
                string part = parts[i].Trim();
                int split = part.IndexOf('=');
                // Only the prose of a completion may lack '='; a status field never does.
                if (split < 1) { if (skip == 0) throw new InvalidDataException("Malformed progression field."); continue; }
                if (result.ContainsKey(part.Substring(0, split))) throw new InvalidDataException("Repeated progression field.");
                result.Add(part.Substring(0, split), part.Substring(split + 1));
            }
            return result;
        }

        static int Whole(string text) {
            int value;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("Invalid progression number: " + text);
            return value;
        }

        static double Finite(string text) {
            double value;
            if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidDataException("Invalid progression value: " + text);
            return value;
        }
    }
}
