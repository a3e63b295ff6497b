/*
 * Calls LiveTrainerForm's static action methods against a StandInBridge through its Exchange
 * delegate. Each check covers both the returned message and the bridge state or result files in
 * TestMain.Folder. The ClientRequestPolicy reads time from the local now through a closure, so
 * moving that variable moves the policy's clock. ClearJournal empties the result files before each
 * section, so Journal's file counts see only that section's records. Successful actions come
 * first, then failure paths, then one button of a shown form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace GarvoVio {
    /// <summary>The form's own game actions against the stand-in bridge.</summary>
    internal static class GameActionTests {
        internal static readonly GameIdentity Game = CurrentSession();

        /// <summary>This test process plays the game's session, so its records are of a live session.</summary>
        static GameIdentity CurrentSession() {
            // Start time is taken in UTC ticks so the identity does not depend on the local time
            // zone. With the pid, it tells one session from a later one with the same pid.
            using (Process self = Process.GetCurrentProcess())
                return new GameIdentity { Pid = self.Id, StartTicks = self.StartTime.ToUniversalTime().Ticks };
        }

        /// <summary>
        /// Deletes only names matching *-result*.json. Journal counts any pattern in the same
        /// folder.
        /// </summary>
        internal static void ClearJournal() {
            foreach (string file in Directory.GetFiles(TestMain.Folder, "*-result*.json")) File.Delete(file);
        }

        internal static int Journal(string pattern) { return Directory.GetFiles(TestMain.Folder, pattern).Length; }

        internal static void Run(Action<bool, string> check) {
            ClearJournal();
            var bridge = new StandInBridge();
            // now starts at 1000. Because the policy reads it through the lambda, the change made
            // at the deadline test is seen by the policy.
            long now = 1000;
            var policy = new ClientRequestPolicy(() => now);
            Func<ClientOperationLease> lease = () => policy.Begin(new ActionScope("test", "test"));
            CatalogItem caps = Catalog.Items[0], stimpak = Catalog.Items[1], core = Catalog.Items[2];

            ItemBridgeSupport support;
            // The support value obtained here is passed into every later AddItem call.
            string text = LiveTrainerForm.CheckConnection(Game, bridge.Exchange, () => false, out support);
            check(text.Contains("runtime 1.11.240, protocol v1, load epoch 1") && text.Contains("Fusion Core: read-only count verified."), "check connection shows the handshake and the verified ammo support: " + text);

            check(LiveTrainerForm.ReadCount(Game, bridge.Exchange, stimpak, ref support) == "Stimpak: 0 in inventory.", "count reads the inventory");
            text = LiveTrainerForm.AddItem(Game, bridge.Exchange, policy, lease(), stimpak, 5, support);
            // A completed add leaves exactly one resolved archive and no active record.
            check(text.EndsWith("done (before 0, after 5).") && bridge.Inventory[stimpak.Key] == 5 && Journal("pending-result.*.resolved.*.json") == 1 && Journal("*.active.json") == 0,
                "add shows before and after and archives its record as resolved: " + text);
            CatalogItem helmet = Catalog.ArmorSets[0].Pieces[0];
            check(LiveTrainerForm.AddItem(Game, bridge.Exchange, policy, lease(), helmet, 1, support).EndsWith("done (before 0, after 1).") && bridge.Inventory[helmet.Key] == 1, "a power armor piece is restored");
            check(LiveTrainerForm.SpawnFrame(Game, bridge.Exchange, policy, lease()).EndsWith("done (before -, after 1).") && bridge.Frames == 1, "a frame is spawned");
            // The first call's message is not checked. The second call must report the state the
            // first one set.
            LiveTrainerForm.Fuel(Game, bridge.Exchange, policy, lease(), 1);
            check(bridge.Fuel == 1 && LiveTrainerForm.Fuel(Game, bridge.Exchange, policy, lease(), 2) == "Power armor fuel is enabled.", "fuel is enabled and read back");
            LiveTrainerForm.GodMode(Game, bridge.Exchange, policy, lease(), true);
            bool on = bridge.GodMode;
            check(on && LiveTrainerForm.GodMode(Game, bridge.Exchange, policy, lease(), false).Contains("done") && !bridge.GodMode, "god mode goes on and off");
            // Seeding the bridge with 1 makes the message's before value traceable: before 1,
            // after 7.
            bridge.LockPerks = 1;
            check(LiveTrainerForm.MasterLocks(Game, bridge.Exchange, policy, lease()).EndsWith("done (before 1, after 7).") && bridge.LockPerks == 7, "master locks are verified against the observed lock perks");
            ProgressionSnapshot read;
            text = LiveTrainerForm.ReadProgression(bridge.Exchange, out read);
            check(read.Level == 12 && read.Base[3] == 3 && text.Contains("C 3/3"), "progression is read: " + text);
            check(LiveTrainerForm.SpecialTo10(Game, bridge.Exchange, policy, lease()).Contains("done") && Array.TrueForAll(bridge.Special, value => value == 10), "SPECIAL is raised to 10");
            check(LiveTrainerForm.ReachChartLevel(Game, bridge.Exchange, policy, lease()).EndsWith("done (before 12, after 50).") && bridge.Level == 50, "the chart level is reached");

            // Error paths the actions rest on.
            ClearJournal();
            // The bridge changes its load epoch before the add. It refuses the request as stale,
            // which proves nothing ran, so the record is archived as resolved and no caps are
            // added.
            bridge.ReloadBeforeNextMutation = true;
            text = LiveTrainerForm.AddItem(Game, bridge.Exchange, policy, lease(), caps, 10, support);
            check(text.Contains("proven not executed (REJECTED_LOAD_EPOCH") && !bridge.Inventory.ContainsKey(caps.Key) && Journal("pending-result.*.resolved.*.json") == 1,
                "a stale load epoch proves nothing ran and archives the record as resolved");
            // The bridge applies the add, so 10 caps arrive, but the reply is lost. The outcome is
            // unknown to the form, so its record stays active.
            bridge.LoseNextReply = true;
            text = LiveTrainerForm.AddItem(Game, bridge.Exchange, policy, lease(), caps, 10, support);
            check(text.Contains("Result UNKNOWN") && bridge.Inventory[caps.Key] == 10 && Journal("*.active.json") == 1, "a lost reply keeps the record: " + text);
            // Removes that active record, which would otherwise refuse every later change.
            ClearJournal();
            // Without count support, exactly one request reaches the bridge and the ammo add is
            // refused, so the inventory has no entry for it.
            bridge.Capabilities.Remove("count");
            int requests = bridge.Requests;
            text = LiveTrainerForm.AddItem(Game, bridge.Exchange, policy, lease(), core, 1, support);
            check(text.Contains("Not added: " + ItemBridgeStatus.UpdateReason) && bridge.Requests == requests + 1 && !bridge.Inventory.ContainsKey(core.Key),
                "ammo without verified count support is refused before any add");
            // A lease finished before use makes GodMode write a local_pre_transport proof instead
            // of sending the mutation. Only the handshake request reaches the bridge.
            ClientOperationLease closed = lease();
            policy.Finish(closed);
            requests = bridge.Requests;
            text = LiveTrainerForm.GodMode(Game, bridge.Exchange, policy, closed, true);
            string[] proofs = Directory.GetFiles(TestMain.Folder, "*.not-submitted.*.proof.json");
            check(proofs.Length == 1 && File.ReadAllText(proofs[0]).Contains("\"stage\":\"local_pre_transport\"") && bridge.Requests == requests + 1 && Journal("*.active.json") == 0,
                "a lease closed before sending archives local_pre_transport and sends only the handshake");
            ClearJournal();

            // The deadline passes while the game answers: the record stays and the timer path owns the lease.
            ClientOperationLease slow = lease();
            // The wrapper advances the clock by 10000 only on mutation requests, so the deadline
            // passes during the exchange itself. The record is kept, and the policy still holds
            // the same lease, which ExpireCurrent returns.
            text = LiveTrainerForm.GodMode(Game, request => { if (request.IsMutation) now += 10000; return bridge.Exchange(request); }, policy, slow, false);
            check(text.Contains("kept") && Journal("*.active.json") == 1 && object.ReferenceEquals(policy.ExpireCurrent(), slow), "a result after the deadline keeps the record and expires the lease");
            ClearJournal();

            // The window: every control ends in a message from the program's own code.
            using (TestMain.DialogCloser())
            using (var form = new LiveTrainerForm(StartupOptions.Parse(new[] { "--health-ammo-carry" }))) {
                form.Show();
                TextBox status = TestMain.Find<TextBox>(form, box => box.ReadOnly);
                TestMain.Find<Button>(form, button => button.Text == "God mode on").PerformClick();
                check(TestMain.Pump(() => status.Text.Contains("Game bridge not connected. Start Fallout 4 with F4SE after bridge installation.")), "a button without a game reports the missing bridge");
            }
        }
    }
}
