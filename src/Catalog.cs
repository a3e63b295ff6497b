namespace GarvoVio {
  /// <summary>
  /// One catalog entry, displayed by Name. Slot defaults to empty and NeedsUpdatedBridge defaults
  /// to false.
  /// </summary>
  sealed class CatalogItem {
    internal readonly string Name, Key; internal readonly int Maximum;
    internal readonly string Slot;
    internal readonly bool NeedsUpdatedBridge;
    internal CatalogItem(string n, string k, int m, string s = "", bool needsUpdatedBridge = false) { Name = n; Key = k; Maximum = m; Slot = s; NeedsUpdatedBridge = needsUpdatedBridge; }
    public override string ToString() { return Name; }
  }
  /// <summary>
  /// A named group of catalog items, displayed by its name.
  /// </summary>
  sealed class CatalogSet {
    internal readonly string Name; internal readonly CatalogItem[] Pieces;
    internal CatalogSet(string n, CatalogItem[] p) { Name = n; Pieces = p; }
    public override string ToString() { return Name; }
  }
}
namespace GarvoVio {
  /// <summary>
  /// The trainer's fixed items, power armor pieces and lock perks. Each maximum must equal the
  /// installed catalogue's, which is what grants are bounded by.
  /// </summary>
  static class Catalog {
    internal static readonly CatalogItem[] Items = {
      new CatalogItem("Bottle Cap", "Fallout4.esm|0000000f", 5000),
      new CatalogItem("Stimpak", "Fallout4.esm|00023736", 100),
      new CatalogItem("Fusion Core", "Fallout4.esm|00075fe4", 10, "", true)
    };
    // FormIDs as best known; the installed catalogue, checked by --catalogue-audit, confirms them.
    internal static readonly CatalogSet[] ArmorSets = {
      new CatalogSet("T-60", new[] {
        new CatalogItem("T-60 Helmet", "Fallout4.esm|00154abb", 1, "Helmet"),
        new CatalogItem("T-60 Torso", "Fallout4.esm|00154abc", 1, "Torso"),
        new CatalogItem("T-60 Left Arm", "Fallout4.esm|00154abd", 1, "Left Arm"),
        new CatalogItem("T-60 Right Arm", "Fallout4.esm|00154abe", 1, "Right Arm"),
        new CatalogItem("T-60 Left Leg", "Fallout4.esm|00154abf", 1, "Left Leg"),
        new CatalogItem("T-60 Right Leg", "Fallout4.esm|00154ac0", 1, "Right Leg")
      })
    };
    /// <summary>
    /// Locksmith ranks 1-4, in the bit order 1, 2, 4, 8 that master_locks reports.
    /// </summary>
    internal static readonly string[] LockPerks = {
      "Fallout4.esm|000523ff", "Fallout4.esm|00052400", "Fallout4.esm|00052401", "Fallout4.esm|001d246a"
    };
    /// <summary>
    /// The bound comes from the installed catalogue's active, addable row; 0 without one.
    /// </summary>
    internal static int MaximumFor(string key) {
      InstalledCatalogIndex index = InstalledCatalog.Current;
      InstalledCatalogEntry entry = index == null ? null : index.Find(key);
      return entry != null && entry.InventoryAddable ? entry.Maximum : 0;
    }
    internal static bool IsPerk(string key) { return System.Array.IndexOf(LockPerks, key) >= 0; }
  }
}
