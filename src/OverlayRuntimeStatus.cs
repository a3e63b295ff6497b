/*
 * Reports the overlay state as a JSON object with schema 1, the game pid and start ticks, the
 * hotkey label, the registration result and error code, and the hidden-start and visibility flags.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarvoVio
{
    internal static class OverlayRuntimeStatus
    {
        internal static string Serialize(int pid, long startTicks, string hotkey, bool registered, int error, bool hiddenStart, bool visible)
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "schema", 1 }, { "pid", pid }, { "process_start_utc_ticks", startTicks }, { "hotkey", hotkey },
                { "registered", registered }, { "error", error }, { "hidden_start", hiddenStart }, { "visible", visible } });
        }
    }
}
