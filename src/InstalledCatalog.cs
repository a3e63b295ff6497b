using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarvoVio {
    /// <summary>
    /// One base form of the installed-item catalogue. DisplayName falls back to the editor ID for
    /// unnamed records.
    /// </summary>
    internal sealed class InstalledCatalogEntry {
        internal string Key, Name, EditorId, Signature, OriginPlugin, SourcePlugin, GrantBlockReason, QuestStatus;
        internal bool Light, Active, InventoryAddable, InventoryType, Nonplayable;
        internal int Maximum;
        internal string DisplayName { get { return string.IsNullOrEmpty(Name) ? EditorId : Name; } }
    }

    /// <summary>
    /// The offline catalogue file, schema 1. Sha256 is of the bytes loaded, ContentSha256 is the
    /// digest the file declares for its content.
    /// </summary>
    internal sealed class InstalledCatalogIndex {
        internal const int PageSize = 40;
        internal readonly List<InstalledCatalogEntry> Entries = new List<InstalledCatalogEntry>();
        internal string Sha256, ContentSha256;

        internal static InstalledCatalogIndex Load(string path) {
            byte[] bytes = File.ReadAllBytes(path);
            // Strict UTF-8 decoding, so a damaged file fails instead of changing names.
            return Parse(new UTF8Encoding(false, true).GetString(bytes), bytes);
        }

        internal static InstalledCatalogIndex Parse(string json) {
            return Parse(json, new UTF8Encoding(false).GetBytes(json));
        }

        static InstalledCatalogIndex Parse(string json, byte[] bytes) {
            Dictionary<string, object> data = StrictJson.Object(StrictJson.Parse(json, 64 * 1024 * 1024));
            var index = new InstalledCatalogIndex { Sha256 = Hash(bytes) };
            try {
                if (!(data["schema"] is long) || (long)data["schema"] != 1) throw new InvalidDataException("Unsupported installed catalogue schema.");
                index.ContentSha256 = (string)data["content_sha256"];
                var active = new HashSet<string>(StringComparer.Ordinal);
                foreach (object item in (List<object>)data["entries"]) {
                    Dictionary<string, object> row = StrictJson.Object(item);
                    var entry = new InstalledCatalogEntry {
                        Key = (string)row["key"], Name = (string)row["name"], EditorId = (string)row["editor_id"],
                        Signature = (string)row["signature"], OriginPlugin = (string)row["origin_plugin"],
                        SourcePlugin = (string)row["source_plugin"], Light = (bool)row["light"], Active = (bool)row["active"],
                        InventoryAddable = (bool)row["inventory_addable"], InventoryType = (bool)row["inventory_type"],
                        Nonplayable = (bool)row["nonplayable"], GrantBlockReason = (string)row["grant_block_reason"],
                        Maximum = checked((int)(long)row["maximum"]), QuestStatus = (string)row["quest_status"]
                    };
                    if (!IsStableKey(entry.Key, entry.Light)) throw new InvalidDataException("Invalid installed catalogue key: " + entry.Key);
                    // Placed references are world objects, never base forms that can be granted.
                    if (entry.Signature == "REFR" || entry.Signature == "ACHR") throw new InvalidDataException("Placed reference in installed catalogue: " + entry.Key);
                    // Disabled overrides may share a key; two active rows would make the granted
                    // definition ambiguous.
                    if (entry.Active && !active.Add(entry.Key)) throw new InvalidDataException("Duplicate active installed catalogue key: " + entry.Key);
                    index.Entries.Add(entry);
                }
            }
            catch (KeyNotFoundException) { throw new InvalidDataException("Installed catalogue record is incomplete."); }
            catch (InvalidCastException) { throw new InvalidDataException("Installed catalogue record has invalid field types."); }
            catch (NullReferenceException) { throw new InvalidDataException("Installed catalogue record has null fields."); }
            catch (OverflowException) { throw new InvalidDataException("Installed catalogue maximum is out of range."); }
            return index;
        }

        internal static string Hash(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) {
                var text = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(bytes)) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }

        /// <summary>
        /// A key is a plugin file name, '|', and eight lowercase hex digits of a nonzero local ID
        /// whose high (load-order) byte is 00. Light plugins only have local IDs up to fff.
        /// </summary>
        internal static bool IsStableKey(string key, bool light) {
            if (key == null) return false;
            int split = key.IndexOf('|');
            if (split < 1 || key.Length - split - 1 != 8) return false;
            string plugin = key.Substring(0, split), local = key.Substring(split + 1);
            if (plugin.IndexOfAny(new[] { '/', '\\', ':', '|' }) >= 0 || plugin == "." || plugin == "..") return false;
            foreach (char c in local) if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            uint id = uint.Parse(local, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            return id != 0 && (id >> 24) == 0 && (!light || id <= 0xfff);
        }

        internal InstalledCatalogEntry Find(string key) {
            foreach (InstalledCatalogEntry entry in Entries) if (entry.Active && entry.Key == key) return entry;
            return null;
        }

        /// <summary>
        /// Free terms match the display name, editor ID or key ignoring case; type:, plugin: (origin
        /// or winning source) and state:active|disabled filter. Double quotes group a value. A page
        /// past the end gives no rows and still the true total.
        /// </summary>
        internal List<InstalledCatalogEntry> Search(string filter, int page, out int total) {
            List<string> terms = Terms(filter ?? "");
            var matches = new List<InstalledCatalogEntry>();
            foreach (InstalledCatalogEntry entry in Entries) {
                bool all = true;
                foreach (string term in terms) {
                    if (!Matches(entry, term)) { all = false; break; }
                }
                if (all) matches.Add(entry);
            }
            total = matches.Count;
            long first = (long)Math.Max(0, page) * PageSize;
            if (first >= matches.Count) return new List<InstalledCatalogEntry>();
            return matches.GetRange((int)first, (int)Math.Min(PageSize, matches.Count - first));
        }

        static bool Matches(InstalledCatalogEntry entry, string term) {
            if (term.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
                return string.Equals(entry.Signature, term.Substring(5), StringComparison.OrdinalIgnoreCase);
            if (term.StartsWith("plugin:", StringComparison.OrdinalIgnoreCase))
                return string.Equals(entry.OriginPlugin, term.Substring(7), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.SourcePlugin, term.Substring(7), StringComparison.OrdinalIgnoreCase);
            if (term.StartsWith("state:", StringComparison.OrdinalIgnoreCase)) {
                string state = term.Substring(6).ToLowerInvariant();
                if (state != "active" && state != "disabled") throw new ArgumentException("State filter must be active or disabled.");
                return entry.Active == (state == "active");
            }
            return Contains(entry.DisplayName, term) || Contains(entry.EditorId, term) || Contains(entry.Key, term);
        }

        static bool Contains(string value, string term) {
            return value != null && value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Splits on white space outside double quotes; the quotes themselves are dropped, so
        /// plugin:"My Mod.esp" is one term.
        /// </summary>
        static List<string> Terms(string filter) {
            var terms = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in filter) {
                if (char.IsControl(c)) throw new ArgumentException("Search text contains a control character.");
                if (c == '"') quoted = !quoted;
                else if (c == ' ' && !quoted) {
                    if (current.Length > 0) terms.Add(current.ToString());
                    current.Length = 0;
                } else current.Append(c);
            }
            if (quoted) throw new ArgumentException("Search text has an unterminated quote.");
            if (current.Length > 0) terms.Add(current.ToString());
            return terms;
        }
    }

    /// <summary>
    /// The catalogue shipped beside the program, loaded once on first use. When it cannot be
    /// loaded Current stays null and LoadError says why.
    /// </summary>
    internal static class InstalledCatalog {
        private static readonly object gate = new object();
        private static InstalledCatalogIndex current;
        private static bool loaded;
        internal static string LoadError { get; private set; }

        internal static InstalledCatalogIndex Current {
            get {
                lock (gate) {
                    if (!loaded) {
                        loaded = true;
                        try { current = InstalledCatalogIndex.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed-catalogue.json")); }
                        catch (Exception error) { LoadError = "The installed-item catalogue could not be loaded: " + error.Message; }
                    }
                    return current;
                }
            }
            set { lock (gate) { loaded = true; current = value; } }
        }
    }
}
