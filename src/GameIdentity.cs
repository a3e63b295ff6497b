/*
 * Identifies the running game and checks that it is the expected build, with the F4SE loader and
 * bridge plugin loaded from its own folder. Read requires exactly one Fallout4 process at the
 * configured path with the exact file version. It then scans that process's modules, and
 * ModuleReadiness turns the findings into a single message. The identity is the process id plus
 * its UTC start time. VerifyCurrent repeats the full Read to detect a restart, since a reused id
 * would still differ in start time.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GarvoVio {
  sealed class GameIdentity {
    internal const string ExpectedVersion = "1.11.240.0";
    internal int Pid; internal long StartTicks;
    internal static string ExpectedPath { get { return Path.Combine(GameFolder.Resolve(), "Fallout4.exe"); } }

    internal static GameIdentity Read() {
      Process[] ps = Process.GetProcessesByName("Fallout4");
      try {
      if (ps.Length == 0) throw new BridgeUnavailableException("Game bridge not connected. Start Fallout 4 with F4SE after bridge installation.");
      if (ps.Length != 1) throw new BridgeUnavailableException("More than one Fallout4.exe process is running; a unique game could not be verified.");
      Process p = ps[0];
      string path = p.MainModule.FileName;
      if (!string.Equals(Path.GetFullPath(path), ExpectedPath, StringComparison.OrdinalIgnoreCase))
        throw new BridgeUnavailableException("The running Fallout4.exe is outside the selected Steam installation. Choose its folder in Tools.");
      string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
      if (!string.Equals(version, ExpectedVersion, StringComparison.Ordinal)) throw new BridgeUnavailableException("This bridge requires Fallout 4 " + ExpectedVersion + "; running version is " + version + ".");
      string directory = Path.GetDirectoryName(path);
      string loader = Path.Combine(directory, "f4se_1_11_240.dll");
      string plugin = Path.Combine(directory, "Data", "F4SE", "Plugins", "SolraBexFallout4TrainerBridge.dll");
      bool haveLoader = false, havePlugin = false;
      // If a module name appears more than once, the last entry decides.
      foreach (ProcessModule module in p.Modules) {
        if (string.Equals(module.ModuleName, "f4se_1_11_240.dll", StringComparison.OrdinalIgnoreCase))
          haveLoader = string.Equals(Path.GetFullPath(module.FileName), loader, StringComparison.OrdinalIgnoreCase);
        else if (string.Equals(module.ModuleName, "SolraBexFallout4TrainerBridge.dll", StringComparison.OrdinalIgnoreCase))
          havePlugin = string.Equals(Path.GetFullPath(module.FileName), plugin, StringComparison.OrdinalIgnoreCase);
      }
      string moduleIssue = ModuleReadiness.Error(true, haveLoader, havePlugin, null);
      if (moduleIssue != null) throw new BridgeUnavailableException(moduleIssue);
      return new GameIdentity { Pid = p.Id, StartTicks = p.StartTime.ToUniversalTime().Ticks };
      } catch (BridgeUnavailableException) {
        throw;
      } catch (Exception ex) {
        throw new BridgeUnavailableException(ModuleReadiness.Error(false, false, false, ex.Message));
      } finally {
        // Every process object is disposed, including the one whose values were copied into the
        // identity.
        foreach (Process p in ps) p.Dispose();
      }
    }

    internal void VerifyCurrent() {
      GameIdentity now = Read();
      if (now.Pid != Pid || now.StartTicks != StartTicks) throw new BridgeUnavailableException("The game restarted during this request. No automatic retry was attempted.");
    }
  }

  static class ModuleReadiness {
    /// <summary>
    /// Checks run in order, so the first missing piece is the one reported. Null means all three
    /// are present.
    /// </summary>
    internal static string Error(bool metadataAvailable, bool f4seLoaded,
        bool bridgeLoaded, string detail) {
      // An unverifiable module snapshot must never be reported as a missing
      // connector; readiness then remains unknown rather than being treated
      // as confirmation of an incompatible state.
      if (!metadataAvailable) return "Running-game module metadata could not be "
          + "read: " + detail + ". Readiness is unknown; no game connection was "
          + "inferred.";
      if (!f4seLoaded) return "F4SE is not loaded from the verified game folder. "
          + "Save and exit Fallout 4 yourself, then launch f4se_loader.exe from "
          + "your Fallout 4 folder and load your save.";
      if (!bridgeLoaded) return "F4SE is loaded, but "
          + "SolraBexFallout4TrainerBridge.dll is not loaded from "
          + "Data\\F4SE\\Plugins. Check My Games\\Fallout4\\F4SE\\f4se.log for "
          + "connector-loading errors before retrying.";
      return null;
    }
  }

  sealed class BridgeUnavailableException : Exception {
    internal BridgeUnavailableException(string message) : base(message) { }
  }

  sealed class ResultUnknownException : Exception {
    internal readonly Guid RequestId;
    internal ResultUnknownException(Guid id, string message) : base(message) { RequestId = id; }
  }
}
