using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarvoVio {
    /// <summary>
    /// Runs every test group through the program's own check runner.
    /// </summary>
    internal static class TestMain {
        [STAThread]
        static int Main() {
            return LogicTests.RunGroups(StartupTests.Run, GameActionTests.Run, RecoveryTests.Run, OverlayTests.Run);
        }

        internal static string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// Starts the real program beside the tests under mono and returns its exit code, or -1
        /// when it was still running after the wait (it is then ended).
        /// </summary>
        internal static int Program(string arguments, out string output, int waitMilliseconds = 60000, Func<bool> done = null) {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "Program.exe") + "\" " + arguments) {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Folder };
            using (Process process = Process.Start(start)) {
                var text = process.StandardOutput.ReadToEndAsync();
                var watch = Stopwatch.StartNew();
                while (!process.HasExited && watch.ElapsedMilliseconds < waitMilliseconds && (done == null || !done())) Thread.Sleep(100);
                int code = -1;
                if (process.HasExited) code = process.ExitCode; else process.Kill();
                process.WaitForExit();
                output = text.Result;
                return code;
            }
        }

        /// <summary>
        /// Runs the UI thread's messages until the condition holds or the time is up.
        /// </summary>
        internal static bool Pump(Func<bool> until, int milliseconds = 10000) {
            var watch = Stopwatch.StartNew();
            while (!until()) {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Closes every modal dialog, such as a result message box, on the UI thread's next ticks.
        /// </summary>
        internal static System.Windows.Forms.Timer DialogCloser() {
            var closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += delegate {
                foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>())) if (open.Modal) open.Close();
            };
            closer.Start();
            return closer;
        }

        internal static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
            foreach (Control child in parent.Controls) {
                T found = child as T;
                if (found != null && match(found)) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }
    }
}
