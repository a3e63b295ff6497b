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
