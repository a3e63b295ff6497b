/*
 * Routes command-line arguments to one of four outcomes: a self-test run, a catalogue audit, an
 * overlay status printout, or the desktop trainer window. Special switches are checked before
 * StartupOptions.Parse sees the arguments. A second copy of the trainer signals the running one
 * and exits rather than opening another window.
 */
using System;
using System.Windows.Forms;

namespace GarvoVio {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            // "--self-test" anywhere in the arguments wins over an audit switch because this loop
            // runs first, and the full argument array is passed on.
            foreach (string arg in args) {
                if (arg == "--self-test") return LogicTests.Run(args);
            }
            foreach (string arg in args) {
                if (arg.StartsWith("--catalogue-audit=", StringComparison.Ordinal)) return GuardianTests.Audit(arg.Substring("--catalogue-audit=".Length));
            }
            // Only honoured as the sole argument; otherwise it reaches Parse and is rejected as
            // unsupported.
            if (args.Length == 1 && args[0] == "--overlay-status") {
                Console.WriteLine(OverlayPlatform.DescribeCurrent());
                return 0;
            }
            StartupOptions options = StartupOptions.Parse(args);
            // These modes show a notice and exit with code 2 without opening the trainer.
            if (options.BrowseCatalogue || options.InGameMenu || options.Crafting) {
                MessageBox.Show("This release provides the desktop trainer controls.",
                    "Fallout 4 Live Trainer");
                return 2;
            }
            using (TrainerSingleInstance singleInstance = new TrainerSingleInstance()) {
                if (!singleInstance.IsOwner) {
                    singleInstance.SignalOwner();
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var form = new LiveTrainerForm(options);
                // Once attached, signals from later instances make this window show its normal
                // panel.
                singleInstance.Attach(form, form.ShowNormalPanelFromShortcut);
                Application.Run(form);
            }
            return 0;
        }
    }
}
