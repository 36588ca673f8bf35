/*
 * Defines the identity binding and frozen modifier list for one empowered rift item, along with
 * its save format. TryCreate validates a binding, a prefab, two metadata digests and up to 32
 * modifiers. The private constructor then copies the modifiers and computes ContentHash over all
 * of them. Capture writes EmpoweredRiftSnapshotData, and TryRestore sends that data back through
 * TryCreate and requires the recomputed hash to equal the stored digest.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

public readonly struct EmpoweredRiftBinding(string item, long owner, long world, string run, string admission,
    string characterEpoch, long dismissedBefore)
{
    public string Item { get; } = item;
    public long Owner { get; } = owner;
    public long World { get; } = world;
    public string Run { get; } = run;
    public string Admission { get; } = admission;
    public string CharacterEpoch { get; } = characterEpoch;
    public long DismissedBefore { get; } = dismissedBefore;
    /// <summary>
    /// Owner and World must be nonzero and DismissedBefore non-negative, and the four strings must
    /// pass the shared identity check.
    /// </summary>
    public bool Valid => EmpoweredRiftSnapshot.Identity(Item) && Owner != 0 && World != 0
        && EmpoweredRiftSnapshot.Identity(Run) && EmpoweredRiftSnapshot.Identity(Admission)
        && EmpoweredRiftSnapshot.Identity(CharacterEpoch) && DismissedBefore >= 0;
    /// <summary>
    /// Both sides must be valid, so two identical invalid bindings still don't match. All seven
    /// fields are compared, strings by ordinal equality.
    /// </summary>
    public bool Matches(EmpoweredRiftBinding other) => Valid && other.Valid && Item == other.Item && Owner == other.Owner
        && World == other.World && Run == other.Run && Admission == other.Admission
        && CharacterEpoch == other.CharacterEpoch && DismissedBefore == other.DismissedBefore;
}

public sealed class EmpoweredRiftModifierData
{
    public string id = "";
    public int tier;
    public int[] values = Array.Empty<int>();
}

public sealed class EmpoweredRiftModifier
{
    internal EmpoweredRiftModifier(EmpoweredRiftModifierData data)
    {
        // Copies the values array, so later edits to the data object don't reach the modifier.
        Id = data.id; Tier = data.tier; Values = Array.AsReadOnly(data.values.ToArray());
    }
    public string Id { get; }
    public int Tier { get; }
    public ReadOnlyCollection<int> Values { get; }
    internal EmpoweredRiftModifierData Capture() => new() { id = Id, tier = Tier, values = Values.ToArray() };
}

public sealed class EmpoweredRiftSnapshotData
{
    public int schema = 1;
    public string item = "", run = "", admission = "", characterEpoch = "", prefab = "", metadataDigest = "", settingsDigest = "", digest = "";
    public long owner, world, dismissedBefore;
    public EmpoweredRiftModifierData[] modifiers = Array.Empty<EmpoweredRiftModifierData>();
}

// A copied, immutable level-10 prefix for one item. It deliberately permits
// zero modifiers.
public sealed class EmpoweredRiftSnapshot
{
    public const int BaselineTier = 10;
    public const int MaximumModifiers = 32;
    public const int MaximumValuesPerModifier = 8;
    public const int MaximumIdentifierLength = 128;

    private EmpoweredRiftSnapshot(EmpoweredRiftBinding binding, string prefab, string metadataDigest,
        string settingsDigest, EmpoweredRiftModifierData[] modifiers)
    {
        Binding = binding; Prefab = prefab; MetadataDigest = metadataDigest; SettingsDigest = settingsDigest;
        // The hash writes the modifiers in their given order, so the same set in a different order
        // yields a different ContentHash. BaselineTier is mixed in, so changing it invalidates
        // every saved digest.
        Modifiers = Array.AsReadOnly(modifiers.Select(value => new EmpoweredRiftModifier(value)).ToArray());
        ContentHash = RiftDigest.Compute(writer =>
        {
            writer.Write("beyond-empowered-rift-snapshot-1"); writer.Write(BaselineTier);
            writer.Write(binding.Item); writer.Write(binding.Owner); writer.Write(binding.World); writer.Write(binding.Run);
            writer.Write(binding.Admission); writer.Write(binding.CharacterEpoch); writer.Write(binding.DismissedBefore);
            writer.Write(prefab); writer.Write(metadataDigest); writer.Write(settingsDigest); writer.Write(Modifiers.Count);
            foreach (var modifier in Modifiers)
            {
                writer.Write(modifier.Id); writer.Write(modifier.Tier); writer.Write(modifier.Values.Count);
                foreach (int value in modifier.Values) writer.Write(value);
            }
        });
    }

    public EmpoweredRiftBinding Binding { get; }
    public string Prefab { get; }
    public string MetadataDigest { get; }
    public string SettingsDigest { get; }
    public ReadOnlyCollection<EmpoweredRiftModifier> Modifiers { get; }
    public string ContentHash { get; }

    public static bool TryCreate(EmpoweredRiftBinding binding, string prefab, string metadataDigest,
        string settingsDigest, EmpoweredRiftModifierData[] modifiers, out EmpoweredRiftSnapshot snapshot, out string reason)
    {
        snapshot = null;
        if (!binding.Valid || !Identifier(prefab, false) || !RecreationCommit.Digest(metadataDigest) || !RecreationCommit.Digest(settingsDigest))
        {
            reason = "Invalid Empowered Rift item, owner, run or frozen metadata."; return false;
        }
        if (modifiers == null || modifiers.Length > MaximumModifiers)
        {
            reason = "Unsupported Empowered Rift modifier count; original retained."; return false;
        }
        // Ids are compared ordinally, and a repeated id fails the whole snapshot. Each modifier
        // must be non-null, have tier 1 or more and hold at most 8 values.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in modifiers)
        {
            if (value == null || !Identifier(value.id, true) || value.tier <= 0 || value.values == null
                || value.values.Length > MaximumValuesPerModifier || !ids.Add(value.id))
            {
                reason = "Invalid or duplicate Empowered Rift modifier; original retained."; return false;
            }
        }
        snapshot = new(binding, prefab, metadataDigest, settingsDigest, modifiers);
        reason = ""; return true;
    }

    public EmpoweredRiftSnapshotData Capture() => new()
    {
        owner = Binding.Owner, world = Binding.World, item = Binding.Item, run = Binding.Run,
        admission = Binding.Admission, characterEpoch = Binding.CharacterEpoch,
        dismissedBefore = Binding.DismissedBefore, prefab = Prefab, metadataDigest = MetadataDigest,
        settingsDigest = SettingsDigest, modifiers = Modifiers.Select(value => value.Capture()).ToArray(),
        digest = ContentHash
    };

    public static bool TryRestore(EmpoweredRiftSnapshotData data, out EmpoweredRiftSnapshot snapshot, out string reason)
    {
        snapshot = null;
        if (data == null || data.schema != 1 || !RecreationCommit.Digest(data.digest))
        {
            reason = "Unsupported Empowered Rift snapshot; original retained."; return false;
        }
        // Restore reuses TryCreate, so saved data must meet the same limits as new data before its
        // digest is compared.
        if (!TryCreate(new(data.item, data.owner, data.world, data.run, data.admission, data.characterEpoch, data.dismissedBefore),
            data.prefab, data.metadataDigest, data.settingsDigest, data.modifiers, out var restored, out reason)) return false;
        if (restored.ContentHash != data.digest) { reason = "Empowered Rift snapshot digest does not match; original retained."; return false; }
        snapshot = restored; return true;
    }

    internal static bool Identity(string value) => ServerCharacterCheckpointState.GuidIdentity(value);

    /// <summary>
    /// Accepts 1..128 characters from a-z, 0-9, '_', '-' and '.', plus A-Z when lowerCase is false.
    /// For example, "Portal_A" passes as a prefab but fails as a modifier id.
    /// </summary>
    private static bool Identifier(string value, bool lowerCase)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaximumIdentifierLength) return false;
        foreach (char c in value)
        {
            bool allowed = c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.';
            if (!allowed && (lowerCase || c is < 'A' or > 'Z')) return false;
        }
        return true;
    }
}
