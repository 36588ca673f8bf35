/*
 * Restores one stored equipment item from base64 inventory data and accepts it only when re-saving
 * the inventory reproduces the exact same string. A load exception, more than one loaded item or
 * any difference in the saved data becomes a Failure exception. That exception carries a
 * player-facing message and a diagnostic comparing the original and re-saved bytes, tagged with
 * the stage where loading stopped.
 */
using System;
using System.Text;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class PrivateAnvilTargetLoad
    {
        internal static void Load(Inventory inventory, string raw)
        {
            byte[] original = Convert.FromBase64String(raw);
            byte[] loaded = null;
            // Records which step was running, load or save, so the diagnostic shows where an
            // exception came from.
            string stage = "load";
            try
            {
                inventory.Load(new ZPackage(original));
                // Zero or one item goes on to the round-trip check. Two or more items skip it and
                // fall through to the compare refusal with no re-saved bytes.
                if (inventory.NrOfItems() <= 1)
                {
                    stage = "save";
                    string normalized = PrivateBeyondAnvil.SaveInventory(inventory);
                    // Only an exact string match returns. Any other result reaches the refusal
                    // below with the re-saved bytes attached.
                    if (normalized == raw) return;
                    loaded = Convert.FromBase64String(normalized);
                }
            }
            catch (Exception exception)
            {
                throw Refused(inventory, original, loaded, stage, exception.GetType().Name);
            }
            throw Refused(inventory, original, loaded, "compare", "none");
        }

        internal static void RequireUnchanged(Inventory inventory, string raw)
        {
            string current = PrivateBeyondAnvil.SaveInventory(inventory);
            // Passes only with exactly one item and a serialized form identical to raw.
            if (inventory.NrOfItems() != 1 || current != raw)
                throw Refused(inventory, Convert.FromBase64String(raw), Convert.FromBase64String(current), "recovery-compare", "none");
        }

        private static Failure Refused(Inventory inventory, byte[] original, byte[] loaded, string stage, string exception)
        {
            PrivateTargetDiagnostic.Snapshot snapshot = PrivateTargetDiagnostic.Read(original);
            // The item definition is looked up only when the original holds exactly one item with
            // a nonzero prefab and the object database exists.
            GameObject prefab = snapshot == null || snapshot.Count != 1 || snapshot.Prefab == 0 || ObjectDB.instance == null
                ? null : ObjectDB.instance.GetItemPrefab(snapshot.Prefab);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            bool missingDefinition = snapshot != null && snapshot.Count == 1 && snapshot.Prefab != 0 && ObjectDB.instance != null && drop == null;
            string itemName = drop == null || Localization.instance == null ? L.Text("Stored equipment")
                : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            itemName = PlainName(itemName);
            // Uses the first cause that applies: a missing definition, then a caught exception,
            // then one loaded item (data changed), else wrong contents. For example, two loaded
            // items with no exception give the could-not-be-restored text.
            string message = missingDefinition
                ? L.Format("Anvil blocked: {0}\nThis item's definition is unavailable.\nYour saved item was kept. Check its required mod.", itemName)
                : exception != "none"
                    ? L.Format("Anvil blocked: {0}\nThe game could not restore this item safely.\nYour saved item was kept. Please send the log for help.", itemName)
                    : inventory.NrOfItems() == 1
                        ? L.Format("Anvil blocked: {0}\nThis item's data changed while loading.\nYour saved item was kept. Please send the log for help.", itemName)
                        : L.Format("Anvil blocked: {0}\nThe saved contents could not be restored safely.\nYour saved item was kept. Please send the log for help.", itemName);
            string diagnostic = "Anvil stored-target load refused; " + PrivateTargetDiagnostic.Compare(original, loaded)
                + "; loadedCount=" + inventory.NrOfItems().ToString()
                + "; definition=" + (missingDefinition ? "unavailable" : drop != null ? "available" : "unknown")
                + "; stage=" + stage + "; exception=" + exception + ". Original character data unchanged.";
            return new Failure(message, diagnostic, itemName);
        }

        private static string PlainName(string value)
        {
            StringBuilder output = new StringBuilder();
            bool markup = false;
            foreach (char character in value)
            {
                // Skips everything between angle brackets, so <b>Axe</b> becomes Axe.
                if (character == '<') { markup = true; continue; }
                if (character == '>') { markup = false; continue; }
                if (markup || char.IsControl(character)) continue;
                output.Append(character);
                // Caps the name at 48 characters. A cut there can leave a lone high surrogate at
                // the end, which the next step removes.
                if (output.Length >= 48) break;
            }
            if (output.Length > 0 && char.IsHighSurrogate(output[output.Length - 1])) --output.Length;
            string cleaned = output.ToString().Trim();
            // An empty result, or one still starting with '$', falls back to the generic label.
            return cleaned.Length == 0 || cleaned.StartsWith("$", StringComparison.Ordinal)
                ? L.Text("Stored equipment") : cleaned;
        }

        /// <summary>
        /// Exception carrying the player-facing message together with the log diagnostic and the
        /// cleaned item name for callers.
        /// </summary>
        internal sealed class Failure : Exception
        {
            internal readonly string Diagnostic;
            internal readonly string ItemName;

            internal Failure(string message, string diagnostic, string itemName)
                : base(message)
            {
                Diagnostic = diagnostic;
                ItemName = itemName;
            }
        }
    }
}
