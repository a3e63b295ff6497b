/*
 * Runs offline self-checks of the guardian-to-bridge contract, audits an installed catalogue file,
 * and keeps the in-memory ledger that makes guardian mutations idempotent per transport GUID. Run
 * feeds hand-built replies, catalogue JSON, intent envelopes and stub-backed ledgers into the
 * parsers and policies, and hands each outcome with a message to the caller's check callback.
 * While it does so it temporarily swaps the shared InstalledCatalog.Current and restores it
 * afterwards. Audit loads a catalogue from disk, tallies its inventory entries, confirms each
 * legacy item and armor piece has a matching grantable row, and prints a JSON summary.
 * GuardianLedger memoizes each mutation's first handler task by GUID so that repeats reuse it, and
 * it answers result lookups from that memo before asking the handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GarvoVio {
/// <summary>Side-effect-free integration checks for the guardian/native bridge contract.</summary>
internal static class GuardianTests {
    /// <summary>
    /// Returns true only when the action throws ArgumentException or InvalidDataException,
    /// including their subclasses. A normal return gives false, and any other exception type
    /// escapes to the caller of Run.
    /// </summary>
    static bool Rejected(Action action) {
        try { action(); return false; }
        catch (ArgumentException) { return true; }
        catch (InvalidDataException) { return true; }
    }

    /// <summary>
    /// Builds one catalogue row as a JSON-ready dictionary. origin_plugin is the text before the
    /// first '|', so Small.esl|00000fff gives Small.esl. The inventory flag sets inventory_addable
    /// and inventory_type together and leaves grant_block_reason empty; false sets it to
    /// noninventory.
    /// </summary>
    static Dictionary<string, object> Row(string key, string name, string type, bool light, bool active,
                                          int maximum, bool inventory) {
        return new Dictionary<string, object> {
            {"key", key}, {"name", name}, {"editor_id", "QuestPrototype"}, {"signature", type},
            {"origin_plugin", key.Split('|')[0]}, {"source_plugin", "Override.esp"},
            {"light", light}, {"active", active}, {"deleted", false},
            {"inventory_addable", inventory}, {"inventory_type", inventory}, {"nonplayable", false},
            {"has_script_attachment", false}, {"ascii_protocol_compatible", true},
            {"grant_block_reason", inventory ? "" : "noninventory"}, {"maximum", maximum},
            {"quest_status", "runtime_or_alias_dependent"}, {"name_source", "fixture"}
        };
    }

    /// <summary>
    /// Wraps the rows in a schema 1 document with a fixed 64-character content digest. With no rows
    /// it yields an empty catalogue, which Run uses to simulate removed entries.
    /// </summary>
    static string Json(params Dictionary<string, object>[] rows) {
        return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            {"schema", 1}, {"content_sha256", new string('A', 64)}, {"entries", rows}
        });
    }

    /// <summary>
    /// Each assertion goes to check with its message; what a false result does is up to the
    /// callback. Exceptions that a check does not catch end the run early.
    /// </summary>
    internal static void Run(Action<bool, string> check) {
        // The first reply must prove nothing was queued. The next three each change one thing
        // (ERROR status, Before/After counts present, or an UNKNOWN: prefix), and each of them
        // must fail.
        check(VerifiedResults.ProvenNotQueued(new BridgeReply { Status = "UNSUPPORTED",
                  Detail = "dispatcher_not_ready; request was not queued or executed" }) &&
              !VerifiedResults.ProvenNotQueued(new BridgeReply { Status = "ERROR",
                  Detail = "dispatcher_not_ready; request was not queued or executed" }) &&
              !VerifiedResults.ProvenNotQueued(new BridgeReply { Status = "UNSUPPORTED", Before = 0, After = 0,
                  Detail = "dispatcher_not_ready; request was not queued or executed" }) &&
              !VerifiedResults.ProvenNotQueued(new BridgeReply { Status = "UNSUPPORTED",
                  Detail = "UNKNOWN: dispatcher_not_ready; request was not queued or executed" }),
              "only exact native unsupported dash-readback refusal proves no mutation was queued");
        // Handshake metadata is semicolon-separated key=value pairs. This one carries load_epoch=1
        // and a comma-separated capability list that later checks read back.
        string handshake = "runtime=1.11.240;protocol=v1;dispatcher=ready;load_epoch=1;" +
            "mutation_protocol=v2;capabilities=progression_status,special_to10,reach_chart_level,result";
        // The reason itself contains a semicolon, so the check below passes only if everything
        // after catalogue_reason= is kept as one value.
        string reason = "source hashes verified; loaded-list and optional framework checks are separate";
        BridgeReply diagnostic = new BridgeReply { Status = "OK", Detail = handshake +
            ";catalogue_reason=" + reason };
        check(diagnostic.Capabilities().Contains("special_to10") &&
              diagnostic.Metadata()["catalogue_reason"] == reason &&
              LoadEpochPolicy.Parse(diagnostic.Metadata()) == 1,
              "actual native diagnostic semicolon does not invalidate ready dispatcher or exact epoch");
        // A repeated runtime key before the diagnostic tail, and in the next check a segment with
        // no '=' sign, must make Capabilities throw rather than be skipped.
        check(Rejected(delegate { new BridgeReply { Status = "OK",
             Detail = handshake + ";runtime=1.11.240;catalogue_reason=diagnostic" }.Capabilities(); }),
              "duplicate security fields before diagnostic tail remain rejected");
        check(Rejected(delegate { new BridgeReply { Status = "OK",
             Detail = handshake + ";unkeyed prefix;catalogue_reason=diagnostic" }.Capabilities(); }),
              "malformed non-diagnostic metadata remains rejected");
        // Text after catalogue_reason= that looks like further pairs stays part of the reason. The
        // epoch therefore remains 1 from the head, and no catalogue_sha256 key appears.
        BridgeReply forgedTail = new BridgeReply { Status = "OK", Detail = handshake +
            ";catalogue_reason=x=y;load_epoch=99;catalogue_sha256=forged" };
        check(LoadEpochPolicy.Parse(forgedTail.Metadata()) == 1 &&
              !forgedTail.Metadata().ContainsKey("catalogue_sha256"),
              "diagnostic tail cannot override epoch or supply catalogue admission digest");
        // Here load_epoch is removed from the head and appears only in the tail, so
        // LoadEpochPolicy.Parse must throw BridgeUnavailableException. Any other exception type
        // would escape Run.
        bool forgedRejected = false;
        try { LoadEpochPolicy.Parse(new BridgeReply { Status = "OK", Detail =
            handshake.Replace(";load_epoch=1", "") + ";catalogue_reason=note;load_epoch=99" }.Metadata()); }
        catch (BridgeUnavailableException) { forgedRejected = true; }
        check(forgedRejected, "epoch appearing only inside diagnostic prose cannot authorize a mutation");
        // A handshake with no diagnostic tail still yields capabilities. An empty tail gives an
        // empty reason string rather than a missing key.
        check(new BridgeReply { Status = "OK", Detail = handshake }.Capabilities().Contains("progression_status") &&
              new BridgeReply { Status = "OK", Detail = handshake + ";catalogue_reason=" }
                  .Metadata()["catalogue_reason"] == "",
              "legacy and empty terminal diagnostic remain valid");
        // Two-row fixture: a named, light MISC item with maximum 1 that can be granted, and an
        // unnamed, non-inventory OMOD in Fallout4.esm.
        const string key = "Small.esl|00000fff";
            string json = Json(Row(key, "Quest token", "MISC", true, true, 1, true),
                               Row("Fallout4.esm|00000800", "", "OMOD", false, true, 0, false));
            InstalledCatalogIndex index = InstalledCatalogIndex.Parse(json);
            int total;
            check(index.Search("token", 0, out total).Count == 1 && total == 1,
                    "offline catalogue searches localized display names");
            // The OMOD row has an empty name, so it can match only through its editor ID, with the
            // type: filter narrowing the result to that row.
            check(index.Search("QuestPrototype type:OMOD", 0, out total).Count == 1 && total == 1,
                    "unnamed noninventory records remain searchable by editor ID/type");
            check(index.Search(key, 0, out total).Count == 1,
                    "stable plugin-local keys are searchable without runtime prefixes");
            // The plugin: filter must match source_plugin (Override.esp), which differs from the
            // plugin named in the key.
            check(index.Search("plugin:Override.esp type:MISC", 0, out total).Count == 1,
                    "plugin filter includes the winning override source");
            // Page 10000 lies past the single match, so the page is empty while total still
            // reports 1.
            check(index.Search("token", 10000, out total).Count == 0 && total == 1,
                    "large valid pages do not wrap selection or total count");
            check(Rejected(delegate { index.Search("\"unterminated", 0, out total); }) &&
                  Rejected(delegate { index.Search("a\nb", 0, out total); }),
                    "malformed quotes and search controls fail without game queries");
            // With the light flag set, local ID fff is accepted and 1000 is rejected. Without the
            // flag, 1000 under an .esl name is accepted.
            check(InstalledCatalogIndex.IsStableKey(key, true) &&
                  !InstalledCatalogIndex.IsStableKey("Small.esl|00001000", true),
                    "light plugin local IDs are bounded atFFF from explicit header metadata");
            check(InstalledCatalogIndex.IsStableKey("Named.esl|00001000", false),
                    "ESL filename alone does not impose a light namespace");
            // Each key must fail: an all-zero form ID, an fe-prefixed form ID, a relative path in
            // the plugin name, seven digits instead of eight, and uppercase hex.
            string[] invalidKeys = new string[] {
                "Fallout4.esm|00000000", "Fallout4.esm|fe000800",
                "../Fallout4.esm|00000800", "Fallout4.esm|1000000",
                "Fallout4.esm|00000ABC"};
            foreach (string invalidKey in invalidKeys)
                check(!InstalledCatalogIndex.IsStableKey(invalidKey, false),
                        "invalid or baked runtime form key rejected: " + invalidKey);
            // Two active rows with the same key must make Parse throw instead of one row replacing
            // the other.
            check(Rejected(delegate { InstalledCatalogIndex.Parse(Json(
                    Row(key, "a", "MISC", true, true, 1, true),
                    Row(key, "b", "MISC", true, true, 1, true))); }),
                    "duplicate winning keys cannot silently relabel a selected item");
            // The disabled row shares the active row's key and has inventory_type forced to true
            // while staying non-addable. Parse must keep both entries, and Find must return the
            // active one.
            Dictionary<string, object> disabled = Row(key, "disabled override", "MISC", true, false, 0, false);
            disabled["inventory_type"] = true;
            InstalledCatalogIndex activeOverride = InstalledCatalogIndex.Parse(Json(
                    Row(key, "active item", "MISC", true, true, 1, true), disabled));
            check(activeOverride.Entries.Count == 2 && activeOverride.Find(key).Name == "active item" &&
                  activeOverride.Search("state:disabled", 0, out total).Count == 1,
                    "disabled overrides remain searchable without replacing the active winning grant definition");
            // A REFR signature row must be rejected at parse time even though its other fields
            // mark it grantable.
            check(Rejected(delegate { InstalledCatalogIndex.Parse(Json(
                    Row("Fallout4.esm|00000800", "a", "REFR", false, true, 1, true))); }),
                    "placed references cannot enter the base-form grant path");
            // Three malformed documents: a repeated key, a NaN literal, and a lone high-surrogate
            // escape. Each must throw from StrictJson.Parse.
            check(Rejected(delegate { StrictJson.Parse("{\"schema\":1,\"schema\":2}", 100); }) &&
                  Rejected(delegate { StrictJson.Parse("{\"x\":NaN}", 100); }) &&
                  Rejected(delegate { StrictJson.Parse("{\"x\":\"\\uD800\"}", 100); }),
                    "duplicate JSON fields nonfinite numbers and unpaired surrogates are rejected");
            // IsAllowed and PendingResult.Parse consult the shared InstalledCatalog.Current, so it
            // is replaced here and restored in finally even if a check throws.
            InstalledCatalogIndex oldCatalogue = InstalledCatalog.Current;
            try {
                InstalledCatalog.Current = index;
                // With maximum 1, only the exact text 1 passes. The values 2, 0 and -1 and the
                // zero-padded 01 are all refused.
                check(BridgeRequest.IsAllowed("add", key, "1", true) &&
                      !BridgeRequest.IsAllowed("add", key, "2", true) &&
                      !BridgeRequest.IsAllowed("add", key, "0", true) &&
                      !BridgeRequest.IsAllowed("add", key, "-1", true) &&
                      !BridgeRequest.IsAllowed("add", key, "01", true),
                          "generated per-item bound rejects zero negative max+1 and noncanonical quantities");
                // A stored result whose amount, 700, exceeds the current maximum of 1. Parsing
                // must keep the amount and key exactly as recorded.
                string detailed = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                    {"schema", 1}, {"request_id", "30efd0dc-00fb-41cf-be06-ee277317fa31"},
                    {"game_pid", 27176}, {"game_start_utc_ticks", 639281781879020128L},
                    {"verb", "add"}, {"key", key}, {"amount", 700},
                    {"summary", "Original unknown before catalogue refresh."}
                });
                PendingResult historical = PendingResult.Parse(detailed);
                check(historical.Amount == 700 && historical.Key == key,
                        "historical amount above today's limit retains exact original evidence");
                // Json() with no rows simulates the entry being removed. The stored record still
                // parses with the same request ID and key, but a new grant for that key is
                // refused.
                InstalledCatalog.Current = InstalledCatalogIndex.Parse(Json());
                PendingResult removed = PendingResult.Parse(detailed);
                check(removed.RequestId == historical.RequestId && removed.Key == historical.Key &&
                      !BridgeRequest.IsAllowed("add", key, "1", true),
                      "removed catalogue rows preserve original lookup identity without authorizing a new grant");
                // Now the key exists but its row is inactive. The recorded amount of 700 still
                // parses, and a new add of 1 stays blocked.
                InstalledCatalog.Current = InstalledCatalogIndex.Parse(Json(
                    Row(key, "inactive", "MISC", true, false, 1, true)));
                check(PendingResult.Parse(detailed).Amount == 700 &&
                      !BridgeRequest.IsAllowed("add", key, "1", true),
                      "disabled plugin retains recovery evidence while new mutations stay blocked");
                // The first call passes no prior record and the second passes the historical
                // record for the same add key. Both must refuse the mutation.
                check(!PendingResult.AllowsMutation(true, false, null, new GameIdentity { Pid = 1, StartTicks = 1 }, true, "add", key) &&
                      !PendingResult.AllowsMutation(false, false, historical, new GameIdentity { Pid = 1, StartTicks = 1 }, true, "add", key),
                        "current UNKNOWN blocks all mutations and prior UNKNOWN blocks the same canonical add key");
            }
            finally { InstalledCatalog.Current = oldCatalogue; }
            const string uuid = "30efd0dc-00fb-41cf-be06-ee277317fa31";
            string base64Token = new string('a', 32);
            string signature = new string('A', 64);
            // Fields are tab-separated: tag, transport GUID, base64Token, two numeric fields, then
            // operation, key, amount and signature.
            string envelope = "g1\t" + uuid + "\t" + base64Token + "\t123\t456\t";
            // Search queries travel in the key field, and an empty field stands for an empty
            // query.
            check(GuardianIntent.Parse(envelope + "search\t\t0\t" + signature).Operation == "search",
                    "empty offline search uses canonical empty base64 field");
            // Id must equal the envelope's GUID so that the bridge deduplicates on the same
            // identity.
            check(GuardianIntent.Parse(envelope + "add\tSmall.esl|00000fff\t1\t" + signature).Id == Guid.Parse(uuid),
                    "guardian preserves the original transport GUID for bridge deduplication");
            // Each envelope must throw: amounts 0, -1 and 1000001, an unknown operation, a query
            // that is not base64, and a base64 query with a trailing space.
            string[] invalidIntents = new string[] {
                envelope + "add\tSmall.esl|00000fff\t0\t" + signature,
                envelope + "add\tSmall.esl|00000fff\t-1\t" + signature,
                envelope + "add\tSmall.esl|00000fff\t1000001\t" + signature,
                envelope + "console\tcommand\t1\t" + signature,
                envelope + "search\t!!!!\t0\t" + signature,
                envelope + "search\tYQ== \t0\t" + signature
            };
            foreach (string invalid in invalidIntents)
                check(Rejected(delegate { GuardianIntent.Parse(invalid); }),
                        "malformed guardian operation amount or query rejected");
            // Seven base/effective pairs: the first pair, 10/12, gives Base[0]=10 and
            // Effective[0]=12, and the third, 11/13, gives Base[2]=11. Unspent points are reported
            // as unknown rather than as a number.
            string detail = "schema=progression1;special_base/effective=10/12,10/10,11/13,10/10,10/10,10/10,10/10;" +
                "level=50;xp=98000;missing=243;chart_total=243;chart_min_level=50;unspent=unknown;" +
                "missing_method=highest_owned_chain";
            BridgeReply progressionReply = new BridgeReply { Status = "OK", Before = 243, After = 243,
                Detail = detail };
            ProgressionSnapshot progression = ProgressionSnapshot.Parse(progressionReply);
            check(progression.Level == 50 && progression.Missing == 243 &&
                  progression.Base[2] == 11 && progression.Effective[0] == 12,
                    "progression status distinguishes higher bases and effective modifiers without assuming unspent points");
            // Replacing one base value with NaN must make the whole snapshot fail to parse.
            check(Rejected(delegate { ProgressionSnapshot.Parse(new BridgeReply {
                Status = "OK", Before = 243, After = 243, Detail = detail.Replace("10/12", "NaN/12") }); }),
                    "nonfinite SPECIAL readback cannot enable progression mutations");
            // points_for_missing is refused even as a one-point request.
            check(!BridgeRequest.IsAllowed("points_for_missing", "points_for_missing", "1", true),
                    "unverified perk point counter capability has no staged client mutation path");
            // --in-game-menu must imply a hidden start and no automatic connection check.
            // --browse-catalogue must refuse to be combined with --check-connection.
            StartupOptions inGame = StartupOptions.Parse(new[] { "--in-game-menu" });
            check(inGame.InGameMenu && inGame.StartHidden && !inGame.CheckConnection,
                    "in-game guardian mode starts hidden without automatic bridge checks");
            check(StartupOptions.Parse(new[] { "--browse-catalogue" }).BrowseCatalogue &&
                  Rejected(delegate { StartupOptions.Parse(new[] { "--browse-catalogue", "--check-connection" }); }),
                    "independent offline browser accepts no game/trainer options and bypasses the current trainer owner");

            // Ledger with capacity 2 and a 1 ms wait ceiling. The stub answers mutations with
            // unknown and other intents with ok, counting each kind of call; its tasks are already
            // complete, so the wait never expires.
            int mutationCalls = 0, resultCalls = 0;
            GuardianLedger ledger = new GuardianLedger(delegate(GuardianIntent intent) {
                if (intent.IsMutation) { ++mutationCalls; return Task.FromResult(new Dictionary<string, object> {
                    {"state", "unknown"}, {"detail", "Lost completion"}}); }
                ++resultCalls; return Task.FromResult(new Dictionary<string, object> {
                    {"state", "ok"}, {"detail", "Original GUID read back"}});
            }, 2, 1);
            GuardianIntent mutation = GuardianIntent.Parse(envelope + "add\tSmall.esl|00000fff\t1\t" + signature);
            // The second identical Execute finds the memo with the same signature and reuses the
            // first task, so mutationCalls stays 1.
            ledger.Execute(mutation, 10000); ledger.Execute(mutation, 10000);
            check(mutationCalls == 1, "duplicate original intent never executes a second mutation after UNKNOWN");
            // A result intent carries its own fresh GUID and names the original mutation's GUID in
            // the key field.
            GuardianIntent result = GuardianIntent.Parse("g1\t" + Guid.NewGuid().ToString("D") + "\t" + base64Token +
                "\t123\t456\tresult\t" + uuid + "\t0\t" + signature);
            // The first lookup sees the memoized unknown, calls the handler once, gets ok and
            // caches it. The second lookup returns the cached ok without another call, so
            // resultCalls is 1.
            Dictionary<string, object> retrieved = ledger.Execute(result, 10000);
            ledger.Execute(result, 10000);
            check((string)retrieved["state"] == "ok" && resultCalls == 1 && mutationCalls == 1,
                  "manual result retrieval forwards memoized UNKNOWN to original read-only lookup and caches only verified completion");
            // Here the first lookup answers blocked, which is returned but not cached. The next
            // lookup therefore queries the handler again and gets ok, making two lookups in total.
            int transientLookups = 0;
            GuardianLedger resilient = new GuardianLedger(delegate(GuardianIntent intent) {
                if (intent.IsMutation) return Task.FromResult(new Dictionary<string, object> {
                    {"state", "unknown"}, {"detail", "Original lost reply"}});
                ++transientLookups;
                return Task.FromResult(new Dictionary<string, object> {
                    {"state", transientLookups == 1 ? "blocked" : "ok"}, {"detail", "Original lookup only"}});
            }, 2, 1);
            resilient.Execute(mutation, 10000);
            resilient.Execute(result, 10000);
            check((string)resilient.Execute(result, 10000)["state"] == "ok" && transientLookups == 2,
                  "transient blocked result lookup cannot replace unresolved original evidence or disable future lookup");
            // Same GUID as the memoized mutation but amount 2. The ledger must block it as a
            // signature mismatch without calling the handler.
            GuardianIntent conflict = GuardianIntent.Parse(envelope + "add\tSmall.esl|00000fff\t2\t" + signature);
            check((string)ledger.Execute(conflict, 10000)["state"] == "blocked" && mutationCalls == 1,
                    "reusing a transport GUID for changed quantity is blocked");
            // The handler returns a task that never completes, and capacity is 1 with a 1 ms
            // ceiling. The first Execute therefore times out as unknown while the memo holds the
            // pending task.
            TaskCompletionSource<Dictionary<string, object>> incomplete = new TaskCompletionSource<Dictionary<string, object>>();
            int inFlightCalls = 0;
            GuardianLedger inFlight = new GuardianLedger(delegate(GuardianIntent intent) {
                ++inFlightCalls;
                return incomplete.Task;
            }, 1, 1);
            inFlight.Execute(mutation, 10000);
            // The lookup finds the pending memo and answers busy without calling the handler.
            check((string)inFlight.Execute(result, 10000)["state"] == "busy" && inFlightCalls == 1,
                  "an in-flight original returns busy without sending a result query or replay");
            // A new GUID with the same content counts as a new admission. The single slot is still
            // held by the unresolved mutation, so this one is blocked.
            GuardianIntent rotated = GuardianIntent.Parse("g1\t" + Guid.NewGuid().ToString("D") + "\t" + base64Token +
                "\t123\t456\tadd\tSmall.esl|00000fff\t1\t" + signature);
            check((string)inFlight.Execute(rotated, 10000)["state"] == "blocked" && inFlightCalls == 1,
                    "full mutation ledger refuses admission without evicting unresolved GUIDs");
            // Expected frame: v2, GUID, verb, key, amount, then load epoch 7, all tab-separated
            // and newline-terminated.
            BridgeRequest framed = new BridgeRequest(Guid.Parse(uuid), "add", "Fallout4.esm|0000000f", "1", true, 7);
            check(framed.Line == "v2\t" + uuid + "\tadd\tFallout4.esm|0000000f\t1\t7\n" &&
                  framed.Id == Guid.Parse(uuid),
                  "mutation v2 binds the fresh load epoch without changing original GUID or item semantics");
            // A read-only count request given an epoch of 7 must throw from the constructor.
            check(Rejected(delegate { new BridgeRequest(Guid.NewGuid(), "count",
                                                       "Fallout4.esm|0000000f", "0", false, 7); }),
                  "read-only requests cannot invent a mutation precondition frame");
            // The largest unsigned 64-bit value must round-trip exactly.
            check(LoadEpochPolicy.Parse(new Dictionary<string, string> { {"load_epoch", "18446744073709551615"} }) ==
                  ulong.MaxValue, "load epoch is parsed exactly without floating point or signed truncation");
            // Each value must throw BridgeUnavailableException: a sign, a leading zero, a decimal
            // point, and 2^64, which is one past the maximum.
            foreach (string badEpoch in new[] {"-1","01","1.0","18446744073709551616"}) {
                bool rejected = false;
                try { LoadEpochPolicy.Parse(new Dictionary<string, string> { {"load_epoch", badEpoch} }); }
                catch (BridgeUnavailableException) { rejected = true; }
                check(rejected, "malformed load epoch cannot authorize admission: " + badEpoch);
            }
            // Only the exact REJECTED_LOAD_EPOCH text with ERROR status counts as proof of no
            // execution. The same text behind an UNKNOWN: prefix does not.
            check(VerifiedResults.EpochNotExecuted(new BridgeReply { Status = "ERROR",
                    Detail = "REJECTED_LOAD_EPOCH: no mutation queued or executed" }) &&
                  !VerifiedResults.EpochNotExecuted(new BridgeReply { Status = "ERROR",
                    Detail = "UNKNOWN: REJECTED_LOAD_EPOCH: no mutation queued or executed" }),
                  "only exact unqueued epoch rejection is accepted as proven no execution");
    }

    /// <summary>
    /// Returns 0 after printing the summary. Any exception, including a legacy limit mismatch, is
    /// printed instead and returns 1, so a pass is printed only when every step succeeds.
    /// </summary>
    internal static int Audit(string path) {
        try {
            InstalledCatalogIndex catalogue = InstalledCatalogIndex.Load(path);
            int inventory = 0, grantable = 0, unnamed = 0, nonplayable = 0;
            Dictionary<string, int> types = new Dictionary<string, int>();
            // Type, name and playability tallies count only inventory-type entries. grantable
            // counts every addable entry, whether or not it is inventory-type.
            foreach (InstalledCatalogEntry entry in catalogue.Entries) {
                if (entry.InventoryType) {
                    ++inventory;
                    if (!types.ContainsKey(entry.Signature)) types.Add(entry.Signature, 0);
                    ++types[entry.Signature];
                    if (string.IsNullOrEmpty(entry.Name)) ++unnamed;
                    if (entry.Nonplayable) ++nonplayable;
                }
                if (entry.InventoryAddable) ++grantable;
            }
            // Each legacy item and armor-set piece must have a catalogue entry that is addable and
            // has the same Maximum. The first mismatch throws and ends the audit with exit code 1.
            int legacyChecked = 0;
            foreach (CatalogItem item in Catalog.Items) {
                InstalledCatalogEntry offline = catalogue.Find(item.Key);
                if (offline == null || !offline.InventoryAddable || offline.Maximum != item.Maximum)
                    throw new InvalidDataException("Legacy item limit mismatch: " + item.Key);
                ++legacyChecked;
            }
            foreach (CatalogSet set in Catalog.ArmorSets) foreach (CatalogItem piece in set.Pieces) {
                InstalledCatalogEntry offline = catalogue.Find(piece.Key);
                if (offline == null || !offline.InventoryAddable || offline.Maximum != piece.Maximum)
                    throw new InvalidDataException("Legacy armor limit mismatch: " + piece.Key);
                ++legacyChecked;
            }
            // game_queries is reported as a constant 0. Both digests come from the loaded
            // catalogue.
            Console.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                {"pass", true}, {"offline_only", true}, {"entries", catalogue.Entries.Count},
                {"inventory_candidates", inventory}, {"grant_eligible", grantable},
                {"unnamed_inventory", unnamed}, {"nonplayable_inventory", nonplayable},
                {"inventory_by_type", types}, {"legacy_entries_checked", legacyChecked},
                {"catalogue_sha256", catalogue.Sha256}, {"content_sha256", catalogue.ContentSha256},
                {"game_queries", 0}
            }));
            return 0;
        } catch (Exception exception) {
            Console.WriteLine(exception.ToString());
            return 1;
        }
    }
}

/// <summary>In-memory first-execution transcript for idempotency without implying completion.</summary>
internal sealed class GuardianLedger {
    /// <summary>
    /// Per-GUID record holding the content signature seen first and the task from the first handler
    /// call. A later verified ok lookup may replace that task.
    /// </summary>
    sealed class Memo {
        internal string Signature;
        internal Task<Dictionary<string, object>> Result;
    }
    /// <summary>
    /// Receives every intent the ledger forwards. It may return an incomplete task, which the
    /// ledger waits on only up to the deadline.
    /// </summary>
    readonly Func<GuardianIntent, Task<Dictionary<string, object>>> handler;
    /// <summary>
    /// Memos are added for mutations only and are never removed here. Once the count reaches
    /// maximum, every new mutation GUID is blocked.
    /// </summary>
    readonly Dictionary<Guid, Memo> mutations = new Dictionary<Guid, Memo>();
    /// <summary>
    /// maximum caps the memo count. timeout is the ceiling for each wait in milliseconds, further
    /// limited by the caller's remaining time.
    /// </summary>
    readonly int maximum, timeout;

    internal GuardianLedger(Func<GuardianIntent, Task<Dictionary<string, object>>> execute,
                            int capacity = 4096, int deadline = 10000) {
        handler = execute; maximum = capacity; timeout = deadline;
    }
    /// <summary>
    /// Returns a state/detail dictionary. Result intents resolve through the memo for the GUID in
    /// their key, mutations are deduplicated by GUID and signature, and other intents go straight
    /// to the handler without a memo.
    /// </summary>
    internal Dictionary<string, object> Execute(GuardianIntent intent, int remainingMilliseconds = 10000) {
        // Zero or negative remaining time refuses before any lookup or handler call.
        if (remainingMilliseconds <= 0) return Reply("blocked",
            "The ten-second intent deadline expired before execution; no handler or mutation was started.");
        Memo cached;
        if (intent.Operation == "result") {
            // Guid.Parse throws if the key is not a GUID.
            Guid original = Guid.Parse(intent.Key);
            // With no memo for that GUID, the handler's own lookup answers. A timeout here reports
            // busy, not unknown.
            if (!mutations.TryGetValue(original, out cached))
                return Await(handler(intent), false, remainingMilliseconds);
            // While the original task is still pending, no lookup is sent and the memo is left
            // untouched.
            if (!cached.Result.IsCompleted)
                return Reply("busy", "Original request is still processing; no retry was sent.");
            // Result returns a copy of the cached reply, so adding original_id below never alters
            // the memo.
            Dictionary<string, object> completed = Result(cached.Result), fresh;
            object state;
            // Only unknown or error memos trigger a fresh lookup. An ok memo, or any other state,
            // is returned as stored.
            if (completed.TryGetValue("state", out state) &&
                (Convert.ToString(state, CultureInfo.InvariantCulture) == "unknown" ||
                 Convert.ToString(state, CultureInfo.InvariantCulture) == "error")) {
                fresh = Await(handler(intent), false, remainingMilliseconds);
                object freshState;
                // Only an ok lookup replaces the memo, stored as its own copy. Blocked, busy or
                // error lookups are returned this time but leave the unresolved memo for the next
                // lookup.
                if (fresh.TryGetValue("state", out freshState) &&
                    Convert.ToString(freshState, CultureInfo.InvariantCulture) == "ok")
                    cached.Result = Task.FromResult(new Dictionary<string, object>(fresh));
                completed = fresh;
            }
            // Only the memo path adds original_id; the busy and no-memo replies above return
            // without it.
            completed["original_id"] = intent.Key;
            return completed;
        }
        Task<Dictionary<string, object>> work;
        // A repeated mutation GUID reuses the first task even if it failed or timed out, so the
        // handler runs at most once per GUID. Different content under that GUID is refused.
        if (intent.IsMutation && mutations.TryGetValue(intent.Id, out cached)) {
            if (cached.Signature != intent.Signature)
                return Reply("blocked", "GUID_CONFLICT: different content reused the original intent identity.");
            work = cached.Result;
        } else {
            // Capacity is checked only for new mutation GUIDs. Repeats of a stored GUID and
            // non-mutations still pass when storage is full.
            if (intent.IsMutation && mutations.Count >= maximum)
                return Reply("blocked", "Guardian deduplication storage is full; no new mutation accepted.");
            work = handler(intent);
            // The memo is stored before waiting, so a repeat arriving while the first call is
            // pending shares the same task.
            if (intent.IsMutation)
                mutations.Add(intent.Id, new Memo { Signature = intent.Signature, Result = work });
        }
        return Await(work, intent.IsMutation, remainingMilliseconds);
    }

    /// <summary>
    /// Turns the task outcome into a reply. For example, with timeout 10000 and 300 ms remaining it
    /// waits 300 ms; a negative remaining value waits 0 ms, which succeeds only if the task is
    /// already done.
    /// </summary>
    Dictionary<string, object> Await(Task<Dictionary<string, object>> work, bool mutation,
                                          int remainingMilliseconds) {
        // The caller's single envelope deadline is authoritative. Do not reset a
        // fresh ten-second allowance here; a local state rebuild never outlives
        // the external request or replays a timed-out mutation.
        try {
            // A timed-out mutation reports unknown, and any other intent reports busy; the task
            // itself keeps running inside its memo. A faulted or canceled task makes Wait throw
            // AggregateException, which is swallowed so that Result reports it as an error.
            if (!work.Wait(Math.Max(0, Math.Min(timeout, remainingMilliseconds))))
                return Reply(mutation ? "unknown" : "busy", "Failed to confirm within 10 seconds; result unconfirmed. Retrieve the original result; do not repeat the mutation.");
        } catch (AggregateException) { /* reported by Result below */ }
        return Result(work);
    }
    static Dictionary<string, object> Reply(string state, string detail) {
        return new Dictionary<string, object> { {"state", state}, {"detail", detail} };
    }
    /// <summary>
    /// Canceled or faulted tasks become an error reply.
    /// </summary>
    static Dictionary<string, object> Result(Task<Dictionary<string, object>> task) {
        if (task.IsCanceled || task.IsFaulted)
            return Reply("error", "Guardian processing failed; inspect the preserved result before any new action.");
        // The handler's dictionary is copied, so callers can modify the returned reply without
        // touching the memo.
        return new Dictionary<string, object>(task.Result);
    }
}
}
