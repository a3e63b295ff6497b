/*
 * Builds, checks and reads the line protocol used to talk to the in-game bridge. BridgeRequest
 * accepts only fields and verb/key/amount combinations that pass IsAllowed, and turns them into
 * one tab-separated line. BridgeReply parses the six-field answer tied to that request's Id and
 * unpacks the handshake metadata and capability list. VerifiedResults decides, per verb, whether a
 * reply proves success or proves the request never ran, and LoadEpochPolicy extracts the epoch
 * that v2 mutation lines carry. HistoricalMutation reuses the same allowlist for journaled
 * mutations, but checks add by key stability instead of the current catalogue maximum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GarvoVio {
  /// <summary>
  /// Every constructor chains to the first one, so each instance has passed ValidateField on all
  /// three fields and the IsAllowed allowlist. Once built, its values never change.
  /// </summary>
  sealed class BridgeRequest {
    /// <summary>
    /// Starts as a fresh random Id. The identity-taking constructors replace it after the chained
    /// checks succeed, and a reply is accepted only if it echoes this value.
    /// </summary>
    internal readonly Guid Id = Guid.NewGuid();
    internal readonly string Verb, Key, Amount;
    internal readonly bool IsMutation;
    /// <summary>
    /// Set only by the six-argument constructor. When present, Line switches from v1 to v2 and
    /// appends the epoch as an extra field.
    /// </summary>
    internal readonly ulong? ExpectedLoadEpoch;
    internal BridgeRequest(string verb, string key, string amount, bool mutation) {
      ValidateField(verb); ValidateField(key); ValidateField(amount);
      if (!IsAllowed(verb, key, amount, mutation)) throw new ArgumentException("Request is outside the verified action/form/amount allowlist.");
      Verb = verb; Key = key; Amount = amount; IsMutation = mutation;
    }
    internal BridgeRequest(Guid identity, string verb, string key, string amount, bool mutation) : this(verb, key, amount, mutation) {
      // Runs after the chained field and allowlist checks, so an invalid verb or amount is
      // reported before a missing identity.
      if (identity == Guid.Empty) throw new ArgumentException("A nonempty request identity is required.");
      Id = identity;
    }
    internal BridgeRequest(Guid identity, string verb, string key, string amount, bool mutation, ulong expectedEpoch) : this(identity, verb, key, amount, mutation) {
      // Only mutations may carry an epoch, so read-only requests always go out as v1.
      if (!mutation) throw new ArgumentException("Load epoch is a mutation-only precondition.");
      ExpectedLoadEpoch = expectedEpoch;
    }
    /// <summary>
    /// The amount must be a canonical non-negative decimal that fits an int: "7" passes, while
    /// "007", "+7", " 7" and "3000000000" all fail. The feature families are asked first. After
    /// that, each built-in verb fixes its key, its amount range and whether it must be a mutation.
    /// Any unrecognised verb reaches the final check, which accepts only result with a parseable
    /// Guid key, amount 0 and no mutation.
    /// </summary>
    internal static bool IsAllowed(string verb, string key, string amount, bool mutation) {
      int requestedAmount;
      if (!int.TryParse(amount, NumberStyles.None, CultureInfo.InvariantCulture, out requestedAmount) ||
          requestedAmount.ToString(CultureInfo.InvariantCulture) != amount) return false;
      if (ProfessionalActions.IsFeatureVerb(verb))
        return ProfessionalActions.IsAllowed(verb, key, requestedAmount, mutation);
      if (SettlementActions.IsFeatureVerb(verb))
        return SettlementActions.IsAllowed(verb, key, requestedAmount, mutation);
      if (verb == "ping") return key == "capabilities" && requestedAmount == 0 && !mutation;
      // Both count and add need an installed, addable catalogue row. Without one, MaximumFor
      // returns 0, so count fails and add's range of 1..0 is empty. With a maximum of 100, add
      // accepts amounts 1 to 100.
      if (verb == "count") return Catalog.MaximumFor(key) > 0 && requestedAmount == 0 && !mutation;
      if (verb == "add") return mutation && requestedAmount >= 1 && requestedAmount <= Catalog.MaximumFor(key);
      if (verb == "hasperk") return Catalog.IsPerk(key) && requestedAmount == 0 && !mutation;
      if (verb == "master_locks") return key == "master_locks" && requestedAmount == 1 && mutation;
      if (verb == "godmode") return key == "godmode" && requestedAmount <= 1 && mutation;
      // Amounts 0 and 1 are mutations that set the state, and 2 is the read-only query, because
      // mutation must equal amount != 2.
      if (verb == "fuel") return key == "fuel" && requestedAmount <= 2 && mutation == (requestedAmount != 2);
      if (verb == "spawn_frame") {
        // The key is the verified game-file FormID.
        return key == "Fallout4.esm|0002079e" && requestedAmount == 1 && mutation;
      }
      // These three verbs must repeat the verb as their key, with a fixed amount each.
      if (verb == "progression_status") return key == verb && requestedAmount == 0 && !mutation;
      if (verb == "special_to10") return key == verb && requestedAmount == 1 && mutation;
      if (verb == "reach_chart_level") return key == verb && requestedAmount == 50 && mutation;
      Guid outcome;
      return verb == "result" && Guid.TryParse(key, out outcome) && requestedAmount == 0 && !mutation;
    }
    /// <summary>
    /// A tab or line break would split or end a protocol line, and NUL is refused outright. Fields
    /// must also be nonempty and at most 160 characters long.
    /// </summary>
    static void ValidateField(string field) {
      if (string.IsNullOrEmpty(field) || field.IndexOfAny(new[] { '\t', '\r', '\n', '\0' }) >= 0 || field.Length > 160)
        throw new ArgumentException("Invalid bridge protocol field.");
    }
    /// <summary>
    /// For example, a mutation with epoch 42 becomes v2, the Id in D format, verb, key, amount and
    /// 42, separated by tabs and ending in one newline. Without an epoch, the last field is left
    /// out and the tag is v1.
    /// </summary>
    internal string Line { get {
      return (ExpectedLoadEpoch.HasValue ? "v2" : "v1") + "\t" + Id.ToString("D") + "\t" + Verb + "\t" + Key + "\t" + Amount +
          (ExpectedLoadEpoch.HasValue ? "\t" + ExpectedLoadEpoch.Value.ToString(CultureInfo.InvariantCulture) : "") + "\n";
    } }
  }

  /// <summary>
  /// Filled only by Parse. Before and After are null wherever the bridge sent '-'.
  /// </summary>
  sealed class BridgeReply {
    internal Guid Id;
    internal string Status, Detail;
    internal long? Before, After;
    internal bool IsOk { get { return Status == "OK"; } }
    /// <summary>
    /// Detail is never null for a parsed reply, because Parse always takes it from the sixth field.
    /// </summary>
    internal bool IsUnknown {
      get { return Status == "ERROR" && Detail.StartsWith("UNKNOWN", StringComparison.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// The line arrives without its newline. One trailing CR is tolerated, but any other CR, a NUL
    /// or a length over 8192 is rejected. Exactly six tab-separated fields are required, so Detail
    /// can never contain a tab. Replies are tagged v1 even for v2 requests, and the Id must equal
    /// the request's, so a stale or foreign reply is never taken for this one.
    /// </summary>
    internal static BridgeReply Parse(string line, Guid expected) {
      if (string.IsNullOrEmpty(line) || line.Length > 8192 || line.IndexOfAny(new[] { '\n', '\0' }) >= 0) throw new InvalidDataException("Invalid game bridge response content.");
      string body = line.TrimEnd('\r');
      if (body.IndexOf('\r') >= 0) throw new InvalidDataException("Invalid embedded response control character.");
      string[] f = body.Split('\t');
      Guid id;
      if (f.Length != 6 || f[0] != "v1" || !Guid.TryParse(f[1], out id) || id != expected) throw new InvalidDataException("Invalid or mismatched game bridge response.");
      if (f[2] != "OK" && f[2] != "ERROR" && f[2] != "UNSUPPORTED") throw new InvalidDataException("Unknown game bridge result status.");
      return new BridgeReply { Id = id, Status = f[2], Before = ParseNumber(f[3]), After = ParseNumber(f[4]), Detail = f[5] };
    }
    /// <summary>
    /// A '-' marks an absent value. Anything else must be a signed decimal long, or the whole reply
    /// is rejected.
    /// </summary>
    static long? ParseNumber(string value) {
      if (value == "-") return null;
      long result;
      if (!long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result)) throw new InvalidDataException("Invalid game bridge numeric result.");
      return result;
    }
    /// <summary>
    /// Accepts only an OK reply whose metadata says exactly runtime 1.11.240, protocol v1 and
    /// dispatcher ready, and includes a capabilities entry. For example, capabilities=count,add
    /// gives {count, add}, while count,,add or count,count throws, because empty or repeated
    /// entries are refused.
    /// </summary>
    internal HashSet<string> Capabilities() {
      if (!IsOk) throw new InvalidDataException("Bridge is not ready: " + Detail);
      var metadata = ParseHandshakeMetadata();
      string runtime, protocol, dispatcher, caps;
      if (!metadata.TryGetValue("runtime", out runtime) || runtime != "1.11.240" ||
          !metadata.TryGetValue("protocol", out protocol) || protocol != "v1" ||
          !metadata.TryGetValue("dispatcher", out dispatcher) || dispatcher != "ready" ||
          !metadata.TryGetValue("capabilities", out caps))
        throw new InvalidDataException("Bridge handshake did not verify the runtime, protocol and live game dispatcher.");
      var result = new HashSet<string>(StringComparer.Ordinal);
      foreach (string value in caps.Split(',')) {
        if (string.IsNullOrEmpty(value) || !result.Add(value)) throw new InvalidDataException("Invalid bridge capability list.");
      }
      return result;
    }
    Dictionary<string, string> ParseHandshakeMetadata() {
      // The optional diagnostic reason may itself contain ';'. Parse only its
      // authoritative prefix, then admit the reason as the final named field.
      if (Detail.StartsWith("catalogue_reason=", StringComparison.Ordinal))
        throw new InvalidDataException("Diagnostic reason cannot precede bridge admission metadata.");
      // Only the first ;catalogue_reason= splits the text. A leading reason is rejected above, so
      // no prefix part can carry that name and the final Add cannot collide. For example,
      // runtime=1.11.240;catalogue_reason=a;b gives runtime plus a reason of a;b.
      int reasonStart = Detail.IndexOf(";catalogue_reason=", StringComparison.Ordinal);
      string prefix = reasonStart < 0 ? Detail : Detail.Substring(0, reasonStart);
      var result = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (string part in prefix.Split(';')) {
        int split = part.IndexOf('=');
        // Each part needs a nonempty name before its first '=', and names may not repeat. An empty
        // Detail fails here, because splitting it yields one empty part.
        if (split < 1 || result.ContainsKey(part.Substring(0, split))) throw new InvalidDataException("Invalid bridge handshake metadata.");
        result.Add(part.Substring(0, split), part.Substring(split + 1));
      }
      if (reasonStart >= 0) result.Add("catalogue_reason", Detail.Substring(reasonStart + ";catalogue_reason=".Length));
      return result;
    }
    /// <summary>
    /// Runs the full Capabilities check first only for its exceptions, so metadata is never
    /// returned from an unready or unverified handshake.
    /// </summary>
    internal Dictionary<string, string> Metadata() {
      Capabilities();
      return ParseHandshakeMetadata();
    }
  }

  /// <summary>
  /// Each predicate treats a reply as proof of one of two things: that a specific action had the
  /// expected effect, or that nothing was queued.
  /// </summary>
  static class VerifiedResults {
    internal const string EpochRejection = "REJECTED_LOAD_EPOCH: no mutation queued or executed";
    // The native side emits this immediately, before any queue admission,
    // dynamic command, or mutation, when the active handshake has no worker.
    internal const string DispatcherNotQueued = "dispatcher_not_ready; request was not queued or executed";
    /// <summary>
    /// Requires the exact rejection text with both numbers absent.
    /// </summary>
    internal static bool EpochNotExecuted(BridgeReply reply) {
      return reply.Status == "ERROR" && !reply.Before.HasValue && !reply.After.HasValue && reply.Detail == EpochRejection;
    }
    /// <summary>
    /// After the prefix, the rest must be a nonempty Guid in lowercase D format with nothing
    /// following. An uppercase or braced identity therefore does not count.
    /// </summary>
    static bool OriginalProof(string detail, string prefix) {
      if (detail == null || !detail.StartsWith(prefix, StringComparison.Ordinal)) return false;
      Guid proof;
      string text = detail.Substring(prefix.Length);
      return Guid.TryParseExact(text, "D", out proof) && proof != Guid.Empty && text == proof.ToString("D");
    }
    /// <summary>
    /// Only exact, known detail strings with no before/after values count as proof that the request
    /// never ran. Any other reply, including null, leaves the outcome open.
    /// </summary>
    internal static bool ProvenNotQueued(BridgeReply reply) {
      if (reply == null || reply.Before.HasValue || reply.After.HasValue) return false;
      if (reply.Status == "UNSUPPORTED") return reply.Detail == DispatcherNotQueued ||
        reply.Detail == "catalogue-v1 content validation failed; request was not queued or executed" ||
        // A missing declared companion is not authority to execute, nor even to claim FIFO order.
        reply.Detail == "settlement-budget companion admission failed; request was not queued or executed" ||
        reply.Detail == "active dispatcher did not declare this capability" ||
        reply.Detail == "settlement-budget companion unavailable before claim; nothing executed" ||
        reply.Detail == "catalogue content became unavailable before claim; nothing executed";
      if (reply.Status != "ERROR") return false;
      return reply.Detail == EpochRejection ||
        reply.Detail == "deduplication storage full; no request accepted; restart the game to begin a new session" ||
        reply.Detail == "request queue full; no request accepted" ||
        reply.Detail == "EXPIRED before Papyrus claimed request; nothing was executed" ||
        reply.Detail == "game load interrupted queued request before claim; nothing executed" ||
        // Declared-kind conflict proof: equal identity but a different
        // canonical request. It still cannot replay another request's result.
        OriginalProof(reply.Detail, "REJECTED_UNCERTAIN_CONFLICT: no mutation queued or executed; original=") ||
        OriginalProof(reply.Detail, "REJECTED_UNCERTAIN_CONFLICT before claim; nothing executed; original=");
    }
    /// <summary>
    /// A read-only count is verified when before and after agree and are not negative.
    /// </summary>
    internal static bool Count(BridgeReply reply) {
      return reply.IsOk && reply.Before.HasValue && reply.After.HasValue && reply.Before.Value >= 0 && reply.Before.Value == reply.After.Value;
    }
    internal static bool Frame(BridgeReply reply) {
      // Two live spawns may produce identical before/after totals, so only
      // the `spawn_frame` verb uses the one-success sentinel form.
      return reply.IsOk && !reply.Before.HasValue && reply.After == 1;
    }
    internal static bool GodModeAcknowledged(BridgeReply reply) {
      return reply.IsOk && !reply.Before.HasValue && !reply.After.HasValue;
    }
    /// <summary>
    /// For example, before 10 and after 15 verify only amount 5. Any other difference, or an amount
    /// below 1, fails.
    /// </summary>
    internal static bool Add(BridgeReply reply, int amount) {
      return amount >= 1 && reply.IsOk && reply.Before.HasValue && reply.After.HasValue && reply.Before.Value >= 0 && reply.After.Value >= reply.Before.Value &&
        reply.After.Value - reply.Before.Value == amount;
    }
    /// <summary>
    /// Bits 1, 2, 4 and 8 follow the order of Catalog.LockPerks, and before must equal the value
    /// the caller observed earlier. If bit 4 or 8 is already set, the state must stay unchanged.
    /// Otherwise bits 1, 2 and 4 must end up set with bit 8 untouched. For example, before 1
    /// accepts after 7, and before 4 accepts only 4.
    /// </summary>
    internal static bool MasterLocks(BridgeReply reply, int observedBefore) {
      if (!reply.IsOk || !reply.Before.HasValue || !reply.After.HasValue || reply.Before.Value != observedBefore ||
          observedBefore < 0 || observedBefore > 15 || reply.After.Value < 0 || reply.After.Value > 15) return false;
      long before = reply.Before.Value, after = reply.After.Value;
      // The native add-only action rejects present locks without mutation.
      if ((before & 12L) != 0) return after == before;
      return (after & 7L) == 7L && (before & 8L) == (after & 8L);
    }
    /// <summary>
    /// Both values must be 0 or 1. Modes 0 and 1 require that final state, mode 2 (the read-only
    /// query) requires no change, and any other mode fails.
    /// </summary>
    internal static bool Fuel(BridgeReply reply, int mode) {
      if (!reply.IsOk || !reply.Before.HasValue || !reply.After.HasValue ||
          reply.Before.Value < 0 || reply.Before.Value > 1 ||
          reply.After.Value < 0 || reply.After.Value > 1) return false;
      if (mode == 1) return reply.After.Value == 1;
      if (mode == 0) return reply.After.Value == 0;
      return mode == 2 && reply.Before.Value == reply.After.Value;
    }
  }

  /// <summary>
  /// Carries the request Id, so a caller can match the failure to a mutation whose bytes never
  /// reached the pipe.
  /// </summary>
  sealed class BridgeNotSubmittedException : Exception {
    internal readonly Guid RequestId;
    internal BridgeNotSubmittedException(Guid id, string detail) : base(detail) { RequestId = id; }
  }

  static class LoadEpochPolicy {
    /// <summary>
    /// The handshake's load_epoch in canonical unsigned decimal. Without an exact epoch no
    /// mutation may be framed, so anything else is a bridge that cannot be used.
    /// </summary>
    internal static ulong Parse(Dictionary<string, string> metadata) {
      // For example, 17 is accepted, while 017, +17, an empty value or a missing key raise
      // BridgeUnavailableException.
      string text; ulong epoch;
      if (metadata == null || !metadata.TryGetValue("load_epoch", out text) ||
          !ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out epoch) ||
          epoch.ToString(CultureInfo.InvariantCulture) != text)
        throw new BridgeUnavailableException("The game bridge did not report an exact load epoch; no change can be sent.");
      return epoch;
    }
  }

  /// <summary>
  /// The shape of a journaled mutation, judged without today's catalogue limits so that a record
  /// keeps its exact original evidence after the catalogue changes.
  /// </summary>
  static class HistoricalMutation {
    /// <summary>
    /// add is judged only by a positive amount and a stable key, not by MaximumFor, so a past grant
    /// above today's maximum still passes. Every other verb goes through IsAllowed as a mutation,
    /// which rejects read-only forms such as count, ping or fuel amount 2.
    /// </summary>
    internal static bool IsShapeAllowed(string verb, string key, string amountJson) {
      int amount;
      if (verb == null || key == null || amountJson == null ||
          !int.TryParse(amountJson, NumberStyles.None, CultureInfo.InvariantCulture, out amount) ||
          amount.ToString(CultureInfo.InvariantCulture) != amountJson) return false;
      if (verb == "add") return amount >= 1 && InstalledCatalogIndex.IsStableKey(key, false);
      return BridgeRequest.IsAllowed(verb, key, amountJson, true);
    }
  }

  // Nothing sends a professional verb and the code names none, so this family recognizes none.
  static class ProfessionalActions {
    internal static bool IsFeatureVerb(string verb) { return false; }
    internal static bool IsAllowed(string verb, string key, int amount, bool mutation) { return false; }
    internal static bool IsMutation(string verb) { return false; }
    internal static bool Verified(BridgeReply reply, string verb, int amount) { return false; }
    internal static string ConflictDomain(string verb) { return null; }
  }

  // Nothing sends a settlement verb and the code names none, so this family recognizes none.
  static class SettlementActions {
    internal static bool IsFeatureVerb(string verb) { return false; }
    internal static bool IsAllowed(string verb, string key, int amount, bool mutation) { return false; }
    internal static bool IsMutation(string verb) { return false; }
    internal static bool Verified(BridgeReply reply, string verb, int amount) { return false; }
    internal static string ConflictDomain(string verb) { return null; }
  }
}
