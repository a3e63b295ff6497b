/*
 * Turns startup switches into flags and selections in one pass, rejecting unknown switches and
 * repeated value switches as they appear. Combination rules are checked only after the loop, so
 * switch order does not matter. Item key and quantity must come together, with the quantity capped
 * by Catalog.MaximumFor. Armor family and piece must also come together and name a piece found in
 * Catalog.ArmorSets. Every rejection throws ArgumentException.
 */
using System;
using System.Globalization;

namespace GarvoVio {
    sealed class StartupOptions {
        internal bool Background;
        internal bool CheckConnection;
        internal bool PowerArmor;
        internal bool Crafting;
        internal bool RecoverLastResult;
        internal bool HealthAmmoCarry;
        /// <summary>
        /// Stays "F8" unless an --overlay-hotkey switch replaces it.
        /// </summary>
        internal string OverlayHotkey = "F8";
        internal bool StartHidden;
        internal bool InGameMenu;
        internal bool BrowseCatalogue;
        internal string SelectedItemKey;
        /// <summary>
        /// Null means no quantity was given; Parse stores only values of 1 or more.
        /// </summary>
        internal int? SelectedQuantity;
        internal string SelectedArmorFamily;
        internal string SelectedArmorPiece;
        internal static StartupOptions Parse(string[] args) {
            var options = new StartupOptions();
            // Needed because OverlayHotkey starts with a default, so a null check cannot detect a
            // repeat.
            bool overlayDeclared = false;
            foreach (string arg in args) {
                if (arg == "--background") options.Background = true;
                else if (arg == "--start-hidden") options.StartHidden = true;
                else if (arg == "--in-game-menu") {
                    options.InGameMenu = true;
                    options.StartHidden = true;
                } else if (arg == "--browse-catalogue") options.BrowseCatalogue = true;
                else if (arg == "--check-connection") options.CheckConnection = true;
                else if (arg == "--power-armor") options.PowerArmor = true;
                else if (arg == "--crafting") options.Crafting = true;
                else if (arg == "--recover-last-result") options.RecoverLastResult = true;
                else if (arg == "--health-ammo-carry") options.HealthAmmoCarry = true;
                else if (arg.StartsWith("--select-item=", StringComparison.Ordinal)) {
                    // A second switch throws even if it repeats the same key.
                    if (options.SelectedItemKey != null) throw new ArgumentException("Repeated item selection.");
                    options.SelectedItemKey = arg.Substring("--select-item=".Length);
                } else if (arg.StartsWith("--quantity=", StringComparison.Ordinal)) {
                    int value;
                    // NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" and
                    // "1,000" fail; "0" parses but fails the value check, and overflow fails
                    // TryParse.
                    if (options.SelectedQuantity.HasValue || !int.TryParse(arg.Substring("--quantity=".Length),
                        NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 1) {
                        throw new ArgumentException("Invalid item quantity.");
                    }
                    options.SelectedQuantity = value;
                } else if (arg.StartsWith("--armor-family=", StringComparison.Ordinal)) {
                    if (options.SelectedArmorFamily != null) throw new ArgumentException("Repeated armor family.");
                    options.SelectedArmorFamily = arg.Substring("--armor-family=".Length);
                } else if (arg.StartsWith("--armor-piece=", StringComparison.Ordinal)) {
                    if (options.SelectedArmorPiece != null) throw new ArgumentException("Repeated armor piece.");
                    options.SelectedArmorPiece = arg.Substring("--armor-piece=".Length);
                } else if (arg.StartsWith("--overlay-hotkey=", StringComparison.Ordinal)) {
                    if (overlayDeclared) throw new ArgumentException("Repeated overlay hotkey.");
                    overlayDeclared = true;
                    // Stores the Label of the parsed setting, not the raw text after the equals
                    // sign.
                    options.OverlayHotkey = OverlayHotkeySetting.Parse(
                        arg.Substring("--overlay-hotkey=".Length)).Label;
                } else throw new ArgumentException(
                    "Unsupported startup option; automatic gameplay actions are not supported: " + arg);
            }
            // The first test is true when exactly one of key and quantity is given: key "x" with
            // no quantity gives false == false. Neither gives true == false, which passes. With
            // both, a maximum of 10 and a quantity of 12 throws.
            if ((options.SelectedItemKey == null) == options.SelectedQuantity.HasValue
                || options.SelectedItemKey != null && Catalog.MaximumFor(options.SelectedItemKey)
                    < options.SelectedQuantity.Value) {
                throw new ArgumentException("Item selection requires a verified catalogue key and matching valid quantity.");
            }
            if (options.StartHidden && options.CheckConnection) {
                throw new ArgumentException("Hidden startup cannot automatically check the game; use an explicit control after showing the trainer.");
            }
            // Counts every argument, so even a repeated --browse-catalogue is rejected.
            if (options.BrowseCatalogue && args.Length != 1) {
                throw new ArgumentException("Offline catalogue mode accepts no game or trainer options.");
            }
            if ((options.SelectedArmorFamily == null) != (options.SelectedArmorPiece == null)) {
                throw new ArgumentException("Armor restoration requires both family and piece.");
            }
            if (options.SelectedArmorFamily != null) {
                bool valid = false;
                foreach (CatalogSet set in Catalog.ArmorSets) {
                    // Family names must match exactly with case, while piece keys match ignoring
                    // case.
                    if (set.Name != options.SelectedArmorFamily) continue;
                    foreach (CatalogItem piece in set.Pieces) {
                        if (string.Equals(piece.Key, options.SelectedArmorPiece,
                            StringComparison.OrdinalIgnoreCase)) {
                            valid = true;
                        }
                    }
                }
                // Valid stays false when no set has this family name or none of its pieces match.
                if (!valid) throw new ArgumentException(
                    "Armor restoration requires a verified piece in the selected family.");
            }
            return options;
        }
    }
}
