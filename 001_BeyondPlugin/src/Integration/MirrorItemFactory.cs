/*
 * Decides whether an inventory item may be duplicated, serializes items into a size-capped base64
 * package, and builds a checked copy. Create calls CanMirror first, packs the original, then
 * clones it. The clone gets its own custom-data dictionary, and Create rejects it unless both
 * packages match exactly. SameProperties repeats this comparison later on a probe clone.
 */
using System;
using System.IO;
using PassiveTree;

namespace Beyond.Plugin.Integration;

internal static class MirrorItemFactory
{
	internal const int MaximumItemBytes = 65536;

	internal static bool CanMirror(ItemDrop.ItemData item, out string reason)
	{
		// Preset so that every false return carries the message; it is cleared only when all
		// checks pass.
		reason = L.Text("Select equipment or a jewel in your inventory.");
		if (item?.m_dropPrefab == null || item.m_shared == null || item.m_customData == null
			|| item.m_stack != 1 || item.m_shared.m_maxStackSize != 1 || item.m_shared.m_questItem
			|| ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData)
			|| Runes.IsCurrency(item) || RecreationRune.Is(item) || MirrorRune.Is(item))
		{
			return false;
		}
		reason = "";
		return true;
	}

	internal static string Pack(ItemDrop.ItemData item)
	{
		ZPackage package = new();
		package.Write(item.m_dropPrefab.name);
		package.Write((byte)110);
		item.Save(package);
		// The cap is checked after writing, so any package over 65536 bytes throws instead of
		// returning.
		if (package.Size() > MaximumItemBytes)
			throw new InvalidDataException(L.Text("This item's saved data is too large to mirror safely."));
		return package.GetBase64();
	}

	internal static ItemDrop.ItemData Create(ItemDrop.ItemData original)
	{
		if (!CanMirror(original, out var reason)) throw new InvalidOperationException(reason);
		string before = Pack(original);
		ItemDrop.ItemData copy = original.Clone();
		// A separate ordinal dictionary keeps later custom-data edits on one item from reaching
		// the other.
		copy.m_customData = new(original.m_customData, StringComparer.Ordinal);
		if (ReferenceEquals(copy, original) || ReferenceEquals(copy.m_customData, original.m_customData)
			|| Pack(copy) != before)
		{
			throw new InvalidOperationException(L.Text(
				"The native item clone changed its properties. Nothing was consumed."));
		}
		ItemAffixes.Invalidate(copy);
		copy.m_equipped = false;
		copy.m_lastProjectile = null;
		return copy;
	}

	internal static bool SameProperties(ItemDrop.ItemData original, ItemDrop.ItemData copy)
	{
		if (ReferenceEquals(original, copy) || ReferenceEquals(original.m_customData, copy.m_customData))
			return false;
		// A probe takes the original's grid position and equipped flag, which differ between the
		// two items, before the packages are compared.
		ItemDrop.ItemData probe = copy.Clone();
		probe.m_gridPos = original.m_gridPos;
		probe.m_equipped = original.m_equipped;
		return Pack(original) == Pack(probe);
	}
}
