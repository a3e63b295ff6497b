/*
 * Shows how preserved result records gate later changes. A lost reply leaves an active record that
 * refuses every change until LookUpOriginal resolves it. A record from another session is retired
 * by the gate and then blocks only a change to the same item until Acknowledge archives it. An
 * unreadable record file blocks everything and stays where it is.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace GarvoVio {
    /// <summary>Preserved records are read back, gate changes, and are resolved or acknowledged.</summary>
    internal static class RecoveryTests {
        internal static void Run(Action<bool, string> check) {
            GameActionTests.ClearJournal();
            var bridge = new StandInBridge();
            var policy = new ClientRequestPolicy(ClientRequestPolicy.MonotonicMilliseconds);
            GameIdentity game = GameActionTests.Game;
            CatalogItem caps = Catalog.Items[0];

            bridge.LoseNextReply = true;
            // The lease scope names the verb and item key, which is what RecoveryGate later
            // compares. No support value is passed.
            LiveTrainerForm.AddItem(game, bridge.Exchange, policy, policy.Begin(new ActionScope("add", caps.Key)), caps, 7, null);
            LiveTrainerForm.RecoveryRecords records = LiveTrainerForm.ReadRecords();
            check(records.Active.Count == 1 && records.Active[0].Amount == 7, "a lost reply's record is read back at the next start");
            string refused = LiveTrainerForm.GodMode(game, bridge.Exchange, policy, policy.Begin(new ActionScope("godmode", "godmode")), true);
            check(refused.Contains("refused. An earlier change is unconfirmed: Add 7 × Bottle Cap") && !bridge.GodMode, "an active record refuses every change");
            // The lost add had run on the bridge, so the lookup reports before 0, after 7 and
            // moves the record from active to resolved.
            string text = LiveTrainerForm.LookUpOriginal(game, bridge.Exchange, records.Active[0]);
            check(text.Contains("was applied (before 0, after 7)") && GameActionTests.Journal("*.active.json") == 0 && GameActionTests.Journal("*.resolved.*.json") == 1,
                "looking up the original result resolves and archives the record: " + text);

            // A record of an ended session (same pid, another start) is retired by the next change.
            GameActionTests.ClearJournal();
            // Same pid but a start one tick earlier makes this a record of another session.
            // SaveScoped writes it as the current record.
            var ended = new PendingResult { RequestId = Guid.NewGuid(), GamePid = game.Pid, GameStartTicks = game.StartTicks - 1, Verb = "add", Key = caps.Key, Amount = 3, Summary = "Add 3 × Bottle Cap", LoadEpoch = 1 };
            ended.SaveScoped();
            // The unrelated godmode change passes, and that gate call moves the record to
            // PreviousFilePath. After that, an add of the same key is refused.
            check(LiveTrainerForm.RecoveryGate(game, "godmode", "godmode") == null && File.Exists(PendingResult.PreviousFilePath)
                && LiveTrainerForm.RecoveryGate(game, "add", caps.Key) != null, "after retirement only a conflicting change is refused");
            records = LiveTrainerForm.ReadRecords();
            text = LiveTrainerForm.Acknowledge(records.Prior[0], true);
            check(text.EndsWith("acknowledged after inspection and archived.") && !File.Exists(PendingResult.PreviousFilePath) && GameActionTests.Journal("prior-session-result.*.acknowledged.*.json") == 1,
                "a record from an ended session is acknowledged and archived");

            GameActionTests.ClearJournal();
            // A truncated record cannot be read. The gate refuses with a message naming the file
            // and leaves the file in place.
            File.WriteAllText(PendingResult.FilePath, "{\"schema\":1,");
            text = LiveTrainerForm.RecoveryGate(game, "godmode", "godmode");
            check(text != null && text.Contains(PendingResult.FilePath) && File.Exists(PendingResult.FilePath), "a malformed record blocks every change and is left in place");
            GameActionTests.ClearJournal();

            // With nothing preserved, the list's only row is a note; looking it up asks for a record.
            using (var form = new LiveTrainerForm(StartupOptions.Parse(new[] { "--recover-last-result" }))) {
                form.Show();
                TestMain.Find<ListBox>(form, list => true).SelectedIndex = 0;
                TestMain.Find<Button>(form, button => button.Text == "Look up original result").PerformClick();
                check(TestMain.Find<TextBox>(form, box => box.ReadOnly).Text.Contains("Choose a preserved record first."), "looking up the note row asks for a preserved record");
            }
        }
    }
}
