using System;

namespace GarvoVio {
    /// <summary>
    /// The --self-test runner: every built-in check group with one check delegate.
    /// </summary>
    internal static class LogicTests {
        internal static int Run(string[] args) {
            return RunGroups(GuardianTests.Run, ClientRequestPolicyTests.Run, NativeProgressionDetailTests.Run, OverlayPlatformPureTests.Run);
        }

        /// <summary>
        /// Prints each failed description and the closing counts; 0 only when none failed.
        /// </summary>
        internal static int RunGroups(params Action<Action<bool, string>>[] groups) {
            int passed = 0, failed = 0;
            Action<bool, string> check = delegate(bool ok, string description) {
                if (ok) { passed++; return; }
                failed++;
                Console.WriteLine("FAILED: " + description);
            };
            foreach (Action<Action<bool, string>> group in groups) {
                // A group that throws stops there; its exception counts as one failure.
                try { group(check); }
                catch (Exception error) { check(false, group.Method.DeclaringType.Name + " threw " + error); }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }
    }
}
