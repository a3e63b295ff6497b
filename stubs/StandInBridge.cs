// STAND-IN: the bridge plug-in that runs inside the game (a Windows-only host that no machine here
// has). It reads a request line as the bridge would, applies it to a small in-memory game state
// and answers with a reply line; every figure comes from that state. Tests only.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarvoVio {
    internal sealed class StandInBridge {
        internal readonly Dictionary<string, long> Inventory = new Dictionary<string, long>(StringComparer.Ordinal);
        internal readonly HashSet<string> Capabilities = new HashSet<string>(StringComparer.Ordinal) {
            "count", "add", "hasperk", "master_locks", "godmode", "fuel", "spawn_frame",
            "progression_status", "special_to10", "reach_chart_level", "result" };
        internal readonly int[] Special = { 4, 6, 5, 3, 7, 5, 6 };
        internal bool GodMode;
        internal long Fuel, Frames;
        internal int LockPerks, Level = 12, Missing = 243;
        internal double Xp = 6824.742676;
        internal ulong LoadEpoch = 1;
        internal int Requests;
        // Set by a test: the game reloads before the next mutation, or its reply is lost after it ran.
        internal bool ReloadBeforeNextMutation, LoseNextReply;
        readonly Dictionary<Guid, string> results = new Dictionary<Guid, string>();
        const double ChartXp = 98000;

        internal BridgeReply Exchange(BridgeRequest request) {
            Requests++;
            string[] f = request.Line.TrimEnd('\n').Split('\t');
            Guid id = Guid.Parse(f[1]);
            string verb = f[2], key = f[3];
            int amount = int.Parse(f[4], CultureInfo.InvariantCulture);
            string answer;
            if (!IsMutation(verb, amount)) answer = Read(verb, key, amount);
            else if (!results.TryGetValue(id, out answer)) {
                if (ReloadBeforeNextMutation) { ReloadBeforeNextMutation = false; LoadEpoch++; }
                // A v2 line names the load it was framed for; after another load nothing runs.
                answer = f[0] == "v2" && ulong.Parse(f[5], CultureInfo.InvariantCulture) != LoadEpoch
                    ? "ERROR\t-\t-\t" + VerifiedResults.EpochRejection : Apply(verb, key, amount);
                results.Add(id, answer);
            }
            if (LoseNextReply && IsMutation(verb, amount)) {
                LoseNextReply = false;
                throw BridgeTransport.ClassifyFailure(request, true, new TimeoutException("Timed out waiting for game-thread completion."));
            }
            return BridgeReply.Parse("v1\t" + f[1] + "\t" + answer, request.Id);
        }

        static bool IsMutation(string verb, int amount) {
            return verb == "add" || verb == "master_locks" || verb == "godmode" || verb == "spawn_frame"
                || verb == "special_to10" || verb == "reach_chart_level" || (verb == "fuel" && amount != 2);
        }

        string Read(string verb, string key, int amount) {
            if (verb == "ping") return "OK\t-\t-\truntime=1.11.240;protocol=v1;dispatcher=ready;load_epoch=" + LoadEpoch +
                ";mutation_protocol=v2;capabilities=" + string.Join(",", Capabilities);
            if (!Capabilities.Contains(verb)) return "UNSUPPORTED\t-\t-\tverb, key or amount is outside the explicit bridge whitelist";
            if (verb == "count") { long n = Count(key); return "OK\t" + n + "\t" + n + "\t"; }
            if (verb == "hasperk") { int owned = (LockPerks >> Array.IndexOf(Catalog.LockPerks, key)) & 1; return "OK\t" + owned + "\t" + owned + "\t"; }
            if (verb == "fuel") return "OK\t" + Fuel + "\t" + Fuel + "\t";
            if (verb == "progression_status") return "OK\t" + Missing + "\t" + Missing + "\t" + Status();
            string answer;
            // result: the original request's reply, answered under this lookup's own id.
            return results.TryGetValue(Guid.Parse(key), out answer) ? answer : "ERROR\t-\t-\tno result recorded for the original request";
        }

        string Apply(string verb, string key, int amount) {
            if (!Capabilities.Contains(verb)) return "UNSUPPORTED\t-\t-\tverb, key or amount is outside the explicit bridge whitelist";
            if (verb == "add") { long before = Count(key); Inventory[key] = before + amount; return "OK\t" + before + "\t" + Inventory[key] + "\t"; }
            if (verb == "godmode") { GodMode = amount == 1; return "OK\t-\t-\t"; }
            if (verb == "spawn_frame") { Frames++; return "OK\t-\t1\t"; }
            if (verb == "fuel") { long before = Fuel; Fuel = amount; return "OK\t" + before + "\t" + Fuel + "\t"; }
            if (verb == "master_locks") {
                int before = LockPerks;
                // Add-only: ranks 1-3 are granted, and present higher ranks leave everything as is.
                if ((before & 12) == 0) LockPerks |= 7;
                return "OK\t" + before + "\t" + LockPerks + "\t";
            }
            if (verb == "special_to10") {
                int lowest = Math.Min(10, Special[0]);
                for (int i = 0; i < 7; i++) { lowest = Math.Min(lowest, Special[i]); Special[i] = Math.Max(10, Special[i]); }
                return "OK\t" + lowest + "\t10\t" + Status();
            }
            // reach_chart_level: the engine awards the XP still missing to the chart's level.
            int level = Level;
            double xpBefore = Xp;
            long awarded = (long)Math.Ceiling(ChartXp - Xp);
            Xp += awarded;
            Level = 50;
            return "OK\t" + level + "\t" + Level + "\tChart prerequisite reached via direct engine XP reward; targetXP=" + Number(ChartXp) +
                ";awarded=" + awarded + ";xp_before=" + Number(xpBefore) + ";xp_after=" + Number(Xp) + ";no_SetLevel_or_XP_setter";
        }

        long Count(string key) { long n; return Inventory.TryGetValue(key, out n) ? n : 0; }

        static string Number(double value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }

        string Status() {
            var pairs = new List<string>();
            foreach (int value in Special) pairs.Add(value + "/" + value);
            return "schema=progression1;special_base/effective=" + string.Join(",", pairs) + ";level=" + Level + ";xp=" + Number(Xp) +
                ";missing=" + Missing + ";chart_total=" + Missing + ";chart_min_level=50;unspent=unknown;missing_method=highest_owned_chain";
        }
    }
}
