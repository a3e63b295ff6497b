/*
 * Runs the program as a separate process through TestMain.Program and checks exit codes and
 * printed output. Where a message box must be closed on this thread, it calls Program.Main by
 * reflection instead. It also covers single-instance signalling, the saved game folder and the
 * offline catalogue browser. It ends with InstalledCatalogIndex search rules and StrictJson's
 * accepted and refused inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GarvoVio {
    /// <summary>The program's start, its command-line options and its offline tools.</summary>
    internal static class StartupTests {
        internal static void Run(Action<bool, string> check) {
            string output;
            check(TestMain.Program("--self-test", out output) == 0 && output.Contains(" passed, 0 failed"), "--self-test passes and prints its counts: " + output);

            string shipped = Path.Combine(TestMain.Folder, "installed-catalogue.json");
            check(TestMain.Program("--catalogue-audit=\"" + shipped + "\"", out output) == 0 && output.Contains("\"pass\":true"), "catalogue audit passes on the shipped catalogue: " + output);
            // 1 << 20 allows 1,048,576 characters.
            Dictionary<string, object> catalogue = StrictJson.Object(StrictJson.Parse(File.ReadAllText(shipped), 1 << 20));
            var rows = (List<object>)catalogue["entries"];
            // Removes every row with that key, and JavaScriptSerializer writes the rest back as
            // JSON. The audit must then exit 1 and name the missing key.
            rows.RemoveAll(row => (string)StrictJson.Object(row)["key"] == "Fallout4.esm|00023736");
            string missing = Path.Combine(Path.GetTempPath(), "catalogue-without-stimpak.json");
            File.WriteAllText(missing, new JavaScriptSerializer().Serialize(catalogue));
            check(TestMain.Program("--catalogue-audit=\"" + missing + "\"", out output) == 1 && output.Contains("Legacy item limit mismatch: Fallout4.esm|00023736"), "catalogue audit fails on a copy missing a legacy item");
            File.Delete(missing);

            check(TestMain.Program("--overlay-status", out output) == 0, "--overlay-status exits 0");
            Dictionary<string, object> overlay = StrictJson.Object(StrictJson.Parse(output.Trim(), 4096));
            check(overlay["available"] is bool && !(bool)overlay["available"] && ((string)overlay["reason"]).Length > 0 && (bool)overlay["read_only"],
                "--overlay-status reports no game, with its reason, read-only");

            // Modes not in this release: the message box is closed by a timer on the same thread.
            MethodInfo main = typeof(LiveTrainerForm).Assembly.GetType("GarvoVio.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            using (TestMain.DialogCloser()) {
                check((int)main.Invoke(null, new object[] { new[] { "--crafting" } }) == 2, "a mode not in this release shows its message and exits 2");
            }
            bool refused = false;
            // Reflection wraps anything Main throws in TargetInvocationException, so the inner
            // exception is what must be an ArgumentException.
            try { main.Invoke(null, new object[] { new[] { "--crafting", "--quantity=0" } }); }
            catch (TargetInvocationException error) { refused = error.InnerException is ArgumentException; }
            check(refused, "a malformed option throws before any mode is chosen");

            // The window opens from the program's own start with an item preselected.
            string runtime = Path.Combine(TestMain.Folder, "overlay-runtime-status.json");
            // The old status file is deleted so that an earlier run cannot satisfy the condition.
            // The check expects -1 together with the file reporting the window visible.
            File.Delete(runtime);
            Func<bool> shown = () => File.Exists(runtime) && File.ReadAllText(runtime).Contains("\"visible\":true");
            check(TestMain.Program("--select-item=Fallout4.esm|00023736 --quantity=5 --background", out output, 30000, shown) == -1 && shown(),
                "the trainer window opens with an item selection and stays open");

            // Second start: the owner's window is shown from its hidden start.
            var form = new LiveTrainerForm(StartupOptions.Parse(new[] { "--start-hidden" }));
            // Both instances use one name, so the first owns it and the second does not. hidden is
            // captured before the signal. Pump then waits for the owner's callback to show the
            // form.
            using (var owner = new TrainerSingleInstance("GarvoVioTests"))
            using (var second = new TrainerSingleInstance("GarvoVioTests")) {
                form.Show();
                owner.Attach(form, form.ShowNormalPanelFromShortcut);
                bool hidden = !form.Visible;
                second.SignalOwner();
                check(owner.IsOwner && !second.IsOwner && hidden && TestMain.Pump(() => form.Visible), "a second start shows the hidden running trainer");
            }
            form.Close();

            string folder = Path.Combine(Path.GetTempPath(), "Fallout 4 Test");
            // The settings file is deleted afterwards so that the chosen folder does not persist
            // past this test.
            GameFolder.Save(folder);
            check(GameIdentity.ExpectedPath == Path.Combine(folder, "Fallout4.exe"), "the chosen game folder is where the game is expected");
            File.Delete(GameFolder.SettingsPath);

            using (var browser = new OfflineCatalogBrowser()) {
                browser.Show();
                ListView list = TestMain.Find<ListView>(browser, view => true);
                check(list.Items.Count == 9 && list.Items[0].SubItems[3].Text == "Fallout4.esm|0000000f", "the offline browser lists the installed catalogue");
            }
            SearchRules(check);
        }

        static void SearchRules(Action<bool, string> check) {
            var rows = new List<string>();
            // 85 rows: i ≤ 80 are active and 81–85 disabled, and even i have Patch.esp as the
            // winning source.
            for (int i = 1; i <= 85; i++)
                rows.Add("{\"key\":\"My Mod.esp|" + i.ToString("x8") + "\",\"name\":\"Part " + i + "\",\"editor_id\":\"E" + i + "\",\"signature\":\"MISC\",\"origin_plugin\":\"My Mod.esp\",\"source_plugin\":\"" + (i % 2 == 0 ? "Patch.esp" : "My Mod.esp") +
                    "\",\"light\":false,\"active\":" + (i <= 80 ? "true" : "false") + ",\"inventory_addable\":true,\"inventory_type\":true,\"nonplayable\":false,\"grant_block_reason\":\"\",\"maximum\":5,\"quest_status\":\"none\"}");
            InstalledCatalogIndex index = InstalledCatalogIndex.Parse("{\"schema\":1,\"content_sha256\":\"x\",\"entries\":[" + string.Join(",", rows) + "]}");
            int total;
            // Pages hold 40 rows from index 0. Page 2 holds rows 81–85, so it has 5, and page 1
            // starts at Part 41.
            check(index.Search("part", 2, out total).Count == 5 && total == 85 && index.Search("part", 1, out total)[0].Name == "Part 41", "search pages by 40 with the true total");
            // Both plugin terms must hold. Every row has My Mod.esp as origin, but only the 42
            // even rows have Patch.esp, so the total is 42 and the first page shows 40.
            check(index.Search("plugin:\"my mod.esp\" plugin:Patch.esp", 0, out total).Count == 40 && total == 42, "quoted plugin names match origin or winning source ignoring case");
            check(index.Search("state:disabled", 0, out total).Count == 5 && index.Search("\"part 80\" state:active", 0, out total).Count == 1, "state filters and quoted free terms");

            // The input has an integer, a negative zero, a fraction, an exponent, the literals, an
            // escaped character, an escaped surrogate pair and a 24-digit integer too large for
            // long.
            object nested = StrictJson.Parse("{\"a\":[1,-0,2.5,1e3,{\"b\":[true,false,null,\"\\u00e9\\ud83d\\ude00\"]}],\"big\":123456789012345678901234}", 200);
            var list = (List<object>)StrictJson.Object(nested)["a"];
            var inner = (List<object>)StrictJson.Object(list[4])["b"];
            check(list[0] is long && (long)list[1] == 0 && (decimal)list[2] == 2.5m && (decimal)list[3] == 1000m && inner[2] == null && (string)inner[3] == "é😀"
                && StrictJson.Object(nested)["big"] is decimal, "nested JSON keeps integers as long and other numbers exact");
            // Inputs in order: leading zero, empty fraction, trailing comma, trailing text, raw
            // tab, single quotes, and a 302-character input over the 200 limit.
            foreach (string bad in new[] { "{\"a\":01}", "{\"a\":1.}", "[1,]", "{\"a\":1} x", "\"tab\there\"", "{'a':1}", "[" + new string(' ', 300) + "]" }) {
                bool rejected = false;
                try { StrictJson.Parse(bad, 200); } catch (InvalidDataException) { rejected = true; }
                check(rejected, "strict JSON rejects " + bad.Substring(0, Math.Min(12, bad.Length)));
            }
            bool notObject = false;
            try { StrictJson.Object(StrictJson.Parse("[1]", 10)); } catch (InvalidDataException) { notObject = true; }
            check(notObject, "an array is not taken for an object");
        }
    }
}
