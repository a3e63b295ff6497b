/*
 * Tracks, for one game session, whether each catalogue item flagged as needing an updated bridge
 * can be used, based on a read-only "count" request sent through a caller-supplied exchange
 * function. ItemBridgeStatus turns one bridge reply, or an exception, into a supported flag plus a
 * user-facing reason. ItemBridgeSupport keeps those statuses by item key for one process id and
 * start-tick pair. Probe fills the table up front, Lazy starts an empty table that is reused while
 * the session is unchanged, and Remember records single replies later; BlockReason and Summary
 * read the table and treat any other session as unverified.
 */
using System;
using System.Collections.Generic;

namespace GarvoVio
{
    /// <summary>
    /// Immutable result of one support check; Supported is true only when FromReply sees a verified
    /// count reply, and Reason is null in that case.
    /// </summary>
    internal sealed class ItemBridgeStatus
    {
        /// <summary>
        /// Used only when the reply carries no Before or After value and matches one of the two
        /// exact status and detail texts checked in FromReply, so the bridge refused the key rather
        /// than failing in some other way.
        /// </summary>
        internal const string UpdateReason = "Ammo requires the staged DLL + dispatcher update, then a new F4SE game launch after saving/exiting.";
        internal readonly bool Supported;
        internal readonly string Reason;
        private ItemBridgeStatus(bool supported, string reason)
        {
            Supported = supported;
            Reason = reason;
        }

        internal static ItemBridgeStatus Unverified(string reason)
        {
            return new ItemBridgeStatus(false, "Ammo support unverified: " + reason);
        }

        internal static ItemBridgeStatus FromReply(BridgeReply reply)
        {
            // Order matters: a verified count wins first, then the two exact rejection replies,
            // and everything else, null included, becomes Unverified with status and detail
            // joined, e.g. "ERROR; timeout" gives "Ammo support unverified: ERROR; timeout".
            if (reply != null && VerifiedResults.Count(reply)) return new ItemBridgeStatus(true, null);
            if (reply != null && !reply.Before.HasValue && !reply.After.HasValue
                    && ((reply.Status == "UNSUPPORTED" && reply.Detail == "verb, key or amount is outside the explicit bridge whitelist")
                        || (reply.Status == "ERROR" && reply.Detail == "Form is outside the verified trainer catalogue")))
                return new ItemBridgeStatus(false, UpdateReason);
            return Unverified(reply == null ? "no complete count response." : reply.Status + "; " + reply.Detail);
        }

        internal static ItemBridgeStatus VerifyFresh(CatalogItem choice, Func<BridgeRequest, BridgeReply> exchange)
        {
            // Sends a count with amount "0" for the one item; any exception from the exchange
            // becomes an Unverified status instead of propagating.
            try { return FromReply(exchange(new BridgeRequest("count", choice.Key, "0", false))); }
            catch (Exception exception) { return Unverified(exception.Message); }
        }
    }

    internal sealed class ItemBridgeSupport
    {
        /// <summary>
        /// pid and ticks name the game session these entries belong to; entries is locked in
        /// Remember and BlockReason because they can run from different callers.
        /// </summary>
        private readonly int pid;
        private readonly long ticks;
        private readonly Dictionary<string, ItemBridgeStatus> entries;
        private ItemBridgeSupport(GameIdentity game, Dictionary<string, ItemBridgeStatus> values)
        {
            pid = game.Pid; ticks = game.StartTicks; entries = values;
        }

        internal static ItemBridgeSupport Lazy(GameIdentity game, ItemBridgeSupport previous)
        {
            // The previous table is reused only when both pid and start ticks match, so a
            // restarted game that gets the same pid still starts with an empty table.
            if (previous != null && previous.pid == game.Pid && previous.ticks == game.StartTicks) return previous;
            return new ItemBridgeSupport(game, new Dictionary<string, ItemBridgeStatus>(StringComparer.OrdinalIgnoreCase));
        }

        internal void Remember(CatalogItem choice, BridgeReply reply)
        {
            // Overwrites any earlier status for the key, so the latest reply wins.
            lock (entries) { entries[choice.Key] = ItemBridgeStatus.FromReply(reply); }
        }

        internal static ItemBridgeSupport Probe(GameIdentity game, bool countAvailable, Func<BridgeRequest, BridgeReply> exchange, Func<bool> cancelled)
        {
            Dictionary<string, ItemBridgeStatus> values = new Dictionary<string, ItemBridgeStatus>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (CatalogItem item in Catalog.Items)
                {
                    if (!item.NeedsUpdatedBridge) continue;
                    // Cancellation is checked before each probe and raised as an exception so the
                    // catch below discards partial results.
                    if (cancelled()) throw new OperationCanceledException("Panel closed before further support probes.");
                    // Without count support no request is sent and each flagged item is marked
                    // unverified; Add throws on a key repeated in any letter case, which also
                    // lands in the catch.
                    values.Add(item.Key, countAvailable
                        ? ItemBridgeStatus.FromReply(exchange(new BridgeRequest("count", item.Key, "0", false)))
                        : ItemBridgeStatus.Unverified("the connected bridge lacks count support."));
                }
            }
            catch (Exception exception)
            {
                // On any failure, cancellation and duplicate keys included, results gathered so
                // far are dropped and every flagged item gets the same reason, so the table never
                // mixes probed and failed entries.
                values.Clear();
                foreach (CatalogItem item in Catalog.Items) if (item.NeedsUpdatedBridge) values.Add(item.Key, ItemBridgeStatus.Unverified(exception.Message));
            }
            // Unlike Lazy, always returns a new table bound to the given game.
            return new ItemBridgeSupport(game, values);
        }

        internal string BlockReason(CatalogItem choice, GameIdentity current)
        {
            // Items without the flag are never blocked.
            if (!choice.NeedsUpdatedBridge) return null;
            // A missing, non-positive or different session identity blocks, so statuses from an
            // earlier game run are never applied to the current one.
            if (current == null || current.Pid <= 0 || current.StartTicks <= 0 || current.Pid != pid || current.StartTicks != ticks) return "Check connection to verify ammo support for this game session.";
            ItemBridgeStatus status;
            // No entry means no count has been read yet; a supported entry yields null, meaning
            // not blocked.
            lock (entries) return entries.TryGetValue(choice.Key, out status) ? status.Reason : "Read the selected ammo count to verify support; browsing sends no game queries.";
        }

        internal string Summary(GameIdentity current)
        {
            List<string> lines = new List<string>();
            foreach (CatalogItem item in Catalog.Items)
            {
                if (!item.NeedsUpdatedBridge) continue;
                string reason = BlockReason(item, current);
                lines.Add(item.Name + ": " + (reason == null ? "read-only count verified." : reason));
            }
            // One line per flagged item, in catalogue order; a null reason is shown as verified.
            return string.Join(Environment.NewLine, lines.ToArray());
        }
    }
}
