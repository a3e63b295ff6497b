/*
 * Keeps one in-flight game change (request id, game session, verb, key, amount, summary, optional
 * load epoch) as a JSON record in the application directory, so an uncertain outcome is still on
 * disk after the program closes. Save and SaveScoped write it through a temporary file, Parse
 * reads it back with strict checks, and the retire and archive methods move it to prior-session or
 * timestamped names only after re-reading the file and confirming it still matches this instance.
 * CanRetireTo, CanAcknowledge and Resolved decide when a record may leave its slot: the original
 * game process must be gone or replaced, or a bridge reply must prove completion or non-execution.
 * AllowsMutation and AllowsUnrelated decide whether new requests may run while a record exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace GarvoVio
{
    internal sealed class PendingResult
    {
        internal Guid RequestId;
        internal int GamePid;
        internal int Amount;
        internal long GameStartTicks;
        internal string Verb;
        internal string Key;
        internal string Summary;
        internal ulong? LoadEpoch;
        /// <summary>
        /// Set by SaveScoped and by the retire methods; when it is null, RecordPath falls back to
        /// the single pending-result.json slot.
        /// </summary>
        internal string StoragePath;
        internal string RecordPath { get { return StoragePath ?? FilePath; } }
        internal static string ActiveFilePath(Guid id)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pending-result." + id.ToString("D") + ".active.json");
        }
        internal static string[] ActiveFiles()
        {
            // Each match must be exactly the canonical name for a non-empty GUID; one odd name
            // makes the whole listing throw instead of being skipped, so no record is silently
            // ignored.
            string[] files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "pending-result.*.active.json");
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string middle = name.Substring("pending-result.".Length);
                Guid parsed;
                // 48 is 36 GUID characters plus 12 for ".active.json"; comparing with
                // ActiveFilePath also rejects GUID text not in the lowercase "D" form.
                if (middle.Length != 48 || !middle.EndsWith(".active.json", StringComparison.Ordinal) || !Guid.TryParseExact(middle.Substring(0, 36), "D", out parsed) || parsed == Guid.Empty || file != ActiveFilePath(parsed)) throw new InvalidDataException("Unrecognized active recovery filename; records retained.");
            }
            // Ordinal sort gives callers the same order on every run.
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }
        internal static string FilePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pending-result.json"); } }
        internal static string PreviousFilePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prior-session-result.json"); } }
        internal static string AdditionalPriorPath(Guid id) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prior-session-result." + id.ToString("D") + ".json"); }
        internal static string[] AdditionalPriorFiles()
        {
            List<string> priors = new List<string>();
            foreach (string path in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "prior-session-result.*.json"))
            {
                string name = Path.GetFileName(path);
                // Acknowledged archives share the prefix and are skipped; every other match must
                // be a canonical name or the call throws.
                if (name.IndexOf(".acknowledged.", StringComparison.Ordinal) >= 0) continue;
                string middle = name.Substring("prior-session-result.".Length);
                Guid parsed;
                // 41 is 36 GUID characters plus ".json".
                if (middle.Length != 41 || !middle.EndsWith(".json", StringComparison.Ordinal) || !Guid.TryParseExact(middle.Substring(0, 36), "D", out parsed) || parsed == Guid.Empty || middle != parsed.ToString("D") + ".json") throw new InvalidDataException("Unrecognized prior recovery filename; evidence retained.");
                priors.Add(path);
            }
            priors.Sort(StringComparer.Ordinal);
            return priors.ToArray();
        }

        internal static PendingResult Parse(string json)
        {
            Dictionary<string, object> data = StrictJson.Object(StrictJson.Parse(json, 64 * 1024));
            try
            {
                Guid request;
                int pid, amount;
                long startTicks;
                // Numbers are reparsed from invariant text with NumberStyles.None, so signs,
                // spaces and separators fail; pid must be positive and ticks between 1 and
                // DateTime.MaxValue.Ticks. A missing key or wrong type is turned into
                // InvalidDataException by the catches below.
                if (Convert.ToInt32(data["schema"]) != 1
                    || !Guid.TryParseExact((string)data["request_id"], "D", out request) || request == Guid.Empty
                    || !int.TryParse(Convert.ToString(data["game_pid"], CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0
                    || !long.TryParse(Convert.ToString(data["game_start_utc_ticks"], CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out startTicks) || startTicks <= 0 || startTicks > DateTime.MaxValue.Ticks)
                    throw new InvalidDataException("Invalid pending request identity.");
                string verb = (string)data["verb"];
                string key = (string)data["key"];
                string amountJson = Convert.ToString(data["amount"], CultureInfo.InvariantCulture);
                string summary = (string)data["summary"];
                // Amount must pass the HistoricalMutation shape check and also parse as a
                // non-negative int; the summary must be non-blank, at most 16384 characters and
                // free of NUL.
                if (!HistoricalMutation.IsShapeAllowed(verb, key, amountJson) || !int.TryParse(amountJson, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || string.IsNullOrWhiteSpace(summary) || summary.Length > 16 * 1024 || summary.IndexOf('\0') >= 0) throw new InvalidDataException("Pending request action/summary is invalid.");
                ulong? loadEpoch = null;
                if (data.ContainsKey("load_epoch"))
                {
                    string epoch = data["load_epoch"] as string;
                    ulong parsedEpoch;
                    // The epoch is kept as a string and must round-trip exactly, so "007" or "+7"
                    // is rejected though both read as 7.
                    if (epoch == null || !ulong.TryParse(epoch, NumberStyles.None, CultureInfo.InvariantCulture, out parsedEpoch) || parsedEpoch.ToString(CultureInfo.InvariantCulture) != epoch) throw new InvalidDataException("Invalid original load epoch.");
                    loadEpoch = parsedEpoch;
                }
                // Mutating professional and settlement verbs must carry the epoch; other verbs may
                // omit it.
                if ((ProfessionalActions.IsMutation(verb) || SettlementActions.IsMutation(verb)) && !loadEpoch.HasValue) throw new InvalidDataException("New feature request is missing its original load epoch.");
                return new PendingResult { RequestId = request, GamePid = pid, GameStartTicks = startTicks, Verb = verb, Key = key, Amount = amount, Summary = summary, LoadEpoch = loadEpoch };
            }
            catch (KeyNotFoundException) { throw new InvalidDataException("Pending request record is incomplete."); }
            catch (InvalidCastException) { throw new InvalidDataException("Pending request record has invalid field types."); }
        }

        internal GameIdentity Identity() { return new GameIdentity { Pid = GamePid, StartTicks = GameStartTicks }; }

        internal bool CanRetireTo(GameIdentity verifiedCurrent, bool originalEnded)
        {
            // Needs the original session ended and a valid current identity that differs in pid or
            // start ticks; the same pid with new start ticks counts as a different session.
            return originalEnded && verifiedCurrent != null && verifiedCurrent.Pid > 0 && verifiedCurrent.StartTicks > 0
                && verifiedCurrent.StartTicks <= DateTime.MaxValue.Ticks
                && (verifiedCurrent.Pid != GamePid || verifiedCurrent.StartTicks != GameStartTicks);
        }

        internal bool AllowsUnrelated(GameIdentity game, bool originalEnded, string verb, string key)
        {
            // A conflicting action scope always refuses; otherwise the record's own session, or a
            // proven replacement session, allows the request.
            if (game == null || game.Pid <= 0 || game.StartTicks <= 0 || ConflictsWith(verb, key)) return false;
            bool sameSession = GamePid == game.Pid && GameStartTicks == game.StartTicks;
            return sameSession || CanRetireTo(game, originalEnded);
        }

        internal bool ConflictsWith(string verb, string key)
        {
            return new ActionScope(Verb, Key).ConflictsWith(new ActionScope(verb, key));
        }

        internal static bool AllowsMutation(bool activePending, bool recoveryWarning, PendingResult prior, GameIdentity verifiedCurrent, bool priorOriginalEnded, string verb, string key)
        {
            // An active pending record or a recovery warning blocks every mutation; a prior record
            // blocks only until it can be retired, and then only for conflicting actions.
            if (activePending || recoveryWarning) return false;
            return prior == null || (prior.CanRetireTo(verifiedCurrent, priorOriginalEnded) && !prior.ConflictsWith(verb, key));
        }

        internal void RetireToPreviousSession(GameIdentity verifiedCurrent)
        {
            // Uses CanAcknowledge, a live process check, rather than a flag passed in by the
            // caller.
            if (!CanRetireTo(verifiedCurrent, CanAcknowledge())) throw new InvalidOperationException("The original session has not been proven ended and replaced by a verified different session; pending record retained.");
            // StoragePath changes only after the move succeeds, so a failed move leaves the
            // instance pointing at the file still in place.
            MoveValidatedRecord(RecordPath, PreviousFilePath);
            StoragePath = PreviousFilePath;
        }

        internal void RetireToAdditionalPrior(GameIdentity verifiedCurrent, bool originalEnded)
        {
            if (!CanRetireTo(verifiedCurrent, originalEnded)) throw new InvalidOperationException("Original session is not proven ended/replaced; pending record retained.");
            MoveValidatedRecord(RecordPath, AdditionalPriorPath(RequestId));
            StoragePath = AdditionalPriorPath(RequestId);
        }

        internal void ArchiveAfterInspection()
        {
            if (!CanAcknowledge()) throw new InvalidOperationException("Original session is not proven ended; record retained.");
            // The UTC-ticks suffix keeps archive names apart; MoveValidatedRecord still refuses a
            // destination that exists.
            string destination = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pending-result." + RequestId.ToString("D") + ".acknowledged." + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".json");
            MoveValidatedRecord(RecordPath, destination);
        }

        internal void ArchivePriorAfterInspection()
        {
            if (!CanAcknowledge()) throw new InvalidOperationException("The original session is still present or its identity is unknown; prior inventory record retained.");
            string destination = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prior-session-result." + RequestId.ToString("D") + ".acknowledged." + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".json");
            MoveValidatedRecord(RecordPath, destination);
        }
        private void MoveValidatedRecord(string source, string destination)
        {
            // The destination must not exist, links are refused, and the source is reparsed and
            // compared field by field with this instance; any difference throws and leaves the
            // file where it is.
            if (File.Exists(destination)) throw new IOException("A preserved result record already exists at the destination; no record was overwritten.");
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("A pending result link cannot be moved automatically.");
            // The share mode refuses other writers while the file is checked, and allowing Delete
            // lets File.Move rename it inside this using block.
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (StreamReader reader = new StreamReader(input, Encoding.UTF8, true))
            {
                PendingResult current = Parse(reader.ReadToEnd());
                if (current.RequestId != RequestId || current.GamePid != GamePid || current.GameStartTicks != GameStartTicks || current.Verb != Verb || current.Key != Key || current.Amount != Amount || current.Summary != Summary || current.LoadEpoch != LoadEpoch) throw new InvalidDataException("Pending result file no longer matches the preserved request; it was retained.");
                File.Move(source, destination);
            }
        }

        internal static bool OldSessionEnded(int originalPid, long originalTicks, int? currentPid, long? currentTicks)
        {
            // Ended means no process was found (null pid) or one was found with known ticks that
            // differ; original 1234/500 against current 1234/900 counts as ended, while a pid
            // found without ticks does not.
            return !currentPid.HasValue || (currentTicks.HasValue && (currentPid.Value != originalPid || currentTicks.Value != originalTicks));
        }

        internal bool CanAcknowledge()
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has the id, which is
                // read as ended; any other failure, such as unreadable start time, returns false
                // so the record is kept.
                using (Process original = Process.GetProcessById(GamePid))
                    return OldSessionEnded(GamePid, GameStartTicks, original.Id, original.StartTime.ToUniversalTime().Ticks);
            }
            catch (ArgumentException) { return true; }
            catch { return false; }
        }

        internal bool Resolved(BridgeReply reply)
        {
            // Epoch-bearing feature verbs are checked first, then each built-in verb against its
            // own proof; master_locks accepts only a Before of 0 to 15, which is passed on to
            // VerifiedResults.MasterLocks.
            if (LoadEpoch.HasValue
                && (ProfessionalActions.Verified(reply, Verb, Amount) || SettlementActions.Verified(reply, Verb, Amount)))
                return true;
            if (Verb == "add" && VerifiedResults.Add(reply, Amount)) return true;
            if (Verb == "spawn_frame" && VerifiedResults.Frame(reply)) return true;
            if (Verb == "master_locks" && reply.Before.HasValue && reply.Before >= 0 && reply.Before <= 15 && VerifiedResults.MasterLocks(reply, (int)reply.Before.Value)) return true;
            if (Verb == "special_to10" && ProgressionSnapshot.SpecialVerified(reply)) return true;
            if (Verb == "reach_chart_level" && ProgressionSnapshot.LevelVerified(reply)) return true;
            if (Verb == "godmode" && VerifiedResults.GodModeAcknowledged(reply)) return true;
            // Fuel is checked only for amounts 0 and 1.
            if (Verb == "fuel" && (Amount == 0 || Amount == 1) && VerifiedResults.Fuel(reply, Amount)) return true;
            // Otherwise the record resolves only if the reply proves the request never ran:
            // epoch-bearing requests may use the epoch proof, and any request may use the
            // not-queued proof.
            return (LoadEpoch.HasValue && VerifiedResults.EpochNotExecuted(reply))
                || VerifiedResults.ProvenNotQueued(reply);
        }

        internal void ArchiveNotSubmitted(string stage, string reason, string expectedHash)
        {
            // Only these two stage names are accepted; anything else throws before a file is
            // touched.
            if (stage != "local_pre_transport" && stage != "transport_before_write") throw new InvalidOperationException("Unknown no-submission proof stage; record retained.");
            using (FileStream input = new FileStream(RecordPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                using (MemoryStream hashed = new MemoryStream())
                {
                    input.CopyTo(hashed);
                    // The file's exact bytes must hash to expectedHash, so a record rewritten
                    // since the caller hashed it is not archived.
                    if (InstalledCatalogIndex.Hash(hashed.ToArray()) != expectedHash) throw new InvalidDataException("Owned journal hash changed; no local no-submission archive is permitted.");
                }
                string destination = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pending-result." + RequestId.ToString("D") + ".not-submitted." + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".json");
                var proof = new Dictionary<string, object> { { "schema", 1 }, { "request_id", RequestId.ToString("D") }, { "proof", "local_no_submission" }, { "stage", stage }, { "reason", reason } };
                byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(proof));
                // The proof is created new and flushed before the record moves; if the move then
                // fails, the proof stays beside the unmoved record.
                using (FileStream output = new FileStream(destination + ".proof.json", FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                MoveValidatedRecord(RecordPath, destination);
            }
        }

        internal void ArchiveResolved(BridgeReply reply)
        {
            // Nothing is moved unless Resolved accepts the reply.
            if (!Resolved(reply)) throw new InvalidOperationException("Original completion is not verified; recovery record retained.");
            string destination = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pending-result." + RequestId.ToString("D") + ".resolved." + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".json");
            MoveValidatedRecord(RecordPath, destination);
        }

        /// <summary>
        /// Writes to the shared slot and leaves StoragePath as it was; SaveScoped below uses the
        /// per-request active file and records that path.
        /// </summary>
        internal void Save() { SaveTo(FilePath); }

        internal void SaveScoped()
        {
            StoragePath = ActiveFilePath(RequestId);
            SaveTo(StoragePath);
        }
        private void SaveTo(string target)
        {
            var data = new Dictionary<string, object>
            {
                { "schema", 1 }, { "request_id", RequestId.ToString("D") }, { "game_pid", GamePid }, { "game_start_utc_ticks", GameStartTicks },
                { "verb", Verb }, { "key", Key }, { "amount", Amount }, { "summary", Summary }
            };
            // The epoch is written as a string, the form Parse requires.
            if (LoadEpoch.HasValue) data.Add("load_epoch", LoadEpoch.Value.ToString(CultureInfo.InvariantCulture));
            // The record is written and flushed to a uniquely named temp file first and then moved
            // into place, so the target never holds a partly written record.
            string temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pending-result." + RequestId.ToString("D") + "." + Guid.NewGuid().ToString("N") + ".tmp");
            byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(data));
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            try
            {
                // File.Move does not overwrite, so an existing record at the target raises
                // IOException.
                File.Move(temp, target);
            }
            catch (IOException exception)
            {
                string quarantine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pending-result." + RequestId.ToString("D") + ".collision." + Guid.NewGuid().ToString("N") + ".json");
                // The new record is kept under a collision name instead of being deleted, and the
                // thrown error names that path; other exception types are not caught and leave the
                // temp file behind.
                File.Move(temp, quarantine);
                throw new IOException("The active pending slot could not be claimed; existing records were not overwritten. New uncertainty preserved at " + quarantine + ".", exception);
            }
        }
    }
}
