/*
 * Admits creatures from optional plugins into Rift encounters, spreading the work over successive
 * calls. Tick advances a state machine held in _entry, _pack and _finished. First it handles one
 * catalogue entry per call: it checks the provider's exact version and an SHA-256 of its assembly
 * computed on a background task, then validates, registers and fingerprints the donor. Next it
 * prepares one pack per call. Finally it turns the admitted indices into a bit mask and a roster.
 * Per-world state resets whenever ZNetScene changes, while template digests persist for the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World;

internal static class OptionalRiftCreatures
{
  private sealed class Provider
  {
    /// <summary>
    /// Prefix maps catalogue creature ids to their provider. Hash is the expected dash-free
    /// uppercase hex digest of the provider's assembly file.
    /// </summary>
    internal readonly string Prefix, Guid, Version, Hash;
    internal Provider(string prefix, string guid, string version, string hash)
    { Prefix = prefix; Guid = guid; Version = version; Hash = hash; }
  }

  private static readonly Provider[] Providers = {
    new("optional_monstrum_", "Therzie.Monstrum", "1.6.1", "D3AE4A24CB6F89966CD6DCECC7FBAFA7A7856E9D932EE25D92A137FDC2332F3C"),
    new("optional_bestiary_", "radamanto.Bestiary", "1.2.5", "5974C957FB1407962E02A720455342B14ACA8952E89A2FDE47B41E3556DB35CB"),
    new("optional_legends_", "soloredis.rtdlegends", "1.4.3", "53CD1D57B5893089699789D189FA626C11E748144ADF69BC72C60E86FB8BEA93"),
    new("optional_mythics_", "soloredis.rtdmythics", "1.4.2", "7AB57A6767DCA0E27F952CF516103AE92192FE0B6FF84108CA89F3021CC30371"),
    new("optional_ocean_", "soloredis.rtdocean", "2.3.2", "ABDA3DFF1EF8E17AC7E7B1591C82494CD37F59773F47884B8D5129268AB48EE8")
  };

  /// <summary>
  /// Keyed by plugin GUID. A task still running makes Supported report 0, so the same entry is
  /// retried on the next tick.
  /// </summary>
  private static readonly Dictionary<string, Task<bool>> ProviderSupport = new(StringComparer.Ordinal);
  /// <summary>
  /// Remembers GUIDs already reported as failed, so the warning is logged once per GUID.
  /// </summary>
  private static readonly HashSet<string> UnverifiedProviders = new(StringComparer.Ordinal);
  /// <summary>
  /// Not cleared by ClearWorld. A donor whose combat digest differs from one recorded earlier in
  /// the process is therefore rejected after a world reload.
  /// </summary>
  private static readonly Dictionary<string, string> TemplateSources = new(StringComparer.Ordinal);
  /// <summary>
  /// Sorted by catalogue index, so the roster is built from proofs in a stable order whatever the
  /// admission timing.
  /// </summary>
  private static readonly SortedDictionary<int, string> Proofs = new();
  private static readonly HashSet<int> Admitted = new();
  /// <summary>
  /// Offense value per creature id. Offense throws for any id that was never admitted.
  /// </summary>
  private static readonly Dictionary<string, float> Offenses = new(StringComparer.Ordinal);
  private static ZNetScene _scene;
  private static int _entry, _pack;
  private static bool _finished;

  internal static RiftOptionalRoster Roster { get; private set; }
  /// <summary>
  /// True only for the scene that produced the result. A new ZNetScene makes it false until Tick
  /// runs to completion again.
  /// </summary>
  internal static bool Finished => _scene == ZNetScene.instance && _finished;
  internal static bool Supports(RiftOptionalRoster roster) => RiftOptionalSupportRules.Matches(roster, Roster);
  internal static bool IsOptional(RiftEncounterCreature definition) =>
    definition.Id.StartsWith("optional_", StringComparison.Ordinal);

  internal static void ClearWorld()
  {
    _scene = null; _entry = 0; _pack = 0; _finished = false;
    Roster = null; ProviderSupport.Clear(); UnverifiedProviders.Clear(); Proofs.Clear(); Admitted.Clear();
    Offenses.Clear();
  }

  internal static float Offense(RiftEncounterCreature creature)
  {
    if (!Offenses.TryGetValue(creature.Id, out float offense))
      throw new InvalidOperationException("Optional Rift combat support is absent: " + creature.Id);
    return offense;
  }

  internal static void Tick()
  {
    if (ZNetScene.instance == null) { ClearWorld(); return; }
    // Any scene change discards all admission progress and restarts from the first catalogue
    // entry.
    if (_scene != ZNetScene.instance) { ClearWorld(); _scene = ZNetScene.instance; }
    if (_finished || !RiftCreatures.Ready) return;
    if (_entry < RiftOptionalEnemyCatalogue.Entries.Count)
    {
      // Saved so that the catch can tell whether _entry has already advanced.
      int current = _entry;
      var entry = RiftOptionalEnemyCatalogue.Entries[_entry];
      // Any exception skips this entry. The catch advances _entry only if it has not already
      // moved, so a failing entry never stalls the queue.
      try
      {
        // Throws when no provider prefix matches, and the catch then skips the entry.
        Provider provider = Providers.First(p => entry.Creature.Id.StartsWith(p.Prefix, StringComparison.Ordinal));
        int support = Supported(provider);
        // The hash is still being computed, so _entry stays unchanged and this entry is retried
        // next tick.
        if (support == 0) return;
        _entry++;
        // Unsupported provider: the entry is consumed without registering anything.
        if (support < 0) return;
        GameObject source = Source(entry.Creature.SourcePrefab) ?? throw new InvalidOperationException("registered donor is absent");
        ValidateSource(source, entry.Creature);
        string sourceDigest = Digest(w => WriteCombat(w, source));
        // Compared with the digest recorded the first time this id was prepared in this process.
        if (TemplateSources.TryGetValue(entry.Creature.Id, out string priorDigest) && priorDigest != sourceDigest)
          throw new InvalidOperationException("donor settings changed after preparation; restart after configuration changes");
        RiftCreatures.RegisterOptional(entry.Creature);
        GameObject clone = EnemyPrefabRegistry.Require(RiftCreatures.PrefabFor(entry.Creature));
        // The clone's health must still equal the donor's; a mismatch means the donor was
        // reconfigured after its template was built.
        if (clone.GetComponent<Character>().m_health != source.GetComponent<Character>().m_health)
          throw new InvalidOperationException("donor health changed after template preparation; restart after configuration changes");
        string fingerprint = Fingerprint(entry, provider, source, clone);
        TemplateSources[entry.Creature.Id] = sourceDigest;
        // Example: a best weapon with 60 summed damage and a 1.5 attack multiplier yields 90,
        // which RiftOptionalCombatRules.Offense converts into the stored value.
        float offense = MaximumAttack(clone);
        Offenses.Add(entry.Creature.Id, RiftOptionalCombatRules.Offense(offense));
        // Recorded only after every check above has passed, so a throw earlier leaves this index
        // out of the roster.
        Proofs.Add(entry.Index, fingerprint); Admitted.Add(entry.Index);
        Log("Optional Rift combat source " + entry.Creature.SourcePrefab + ": native HP=" + source.GetComponent<Character>().m_health.ToString("R", CultureInfo.InvariantCulture) + ", maximum sanitized contact=" + offense.ToString("R", CultureInfo.InvariantCulture) + ", offense=" + Offenses[entry.Creature.Id].ToString("R", CultureInfo.InvariantCulture) + "; existing native stars/PoV/tier/difficulty apply afterwards.");
      }
      catch (Exception e) { if (_entry == current) _entry++; Log("Optional Rift source skipped: " + entry.Creature.SourcePrefab + "; " + e.GetBaseException().Message); }
      return;
    }
    if (_pack < RiftOptionalEnemyCatalogue.Packs.Count)
    {
      // One pack per call. The pack is consumed even when it is skipped.
      var pack = RiftOptionalEnemyCatalogue.Packs[_pack++];
      var entry = RiftOptionalEnemyCatalogue.Entries.First(e => pack.Members.Contains(e.Creature.Id));
      // A pack is gated on the first catalogue entry it contains. If preparation fails, that entry
      // is withdrawn from Admitted and Proofs and so leaves the roster too.
      if (!Admitted.Contains(entry.Index)) return;
      try { RiftEncounterPackPrefabs.PrepareOptional(pack); }
      catch (Exception e) { Admitted.Remove(entry.Index); Proofs.Remove(entry.Index); Log("Optional Rift formation skipped: " + pack.Id + "; " + e.GetBaseException().Message); }
      return;
    }
    long mask = 0;
    // Each admitted index sets its own bit; indices 0 and 3 give mask 9.
    foreach (int index in Admitted) mask |= 1L << index;
    // With nothing admitted, Roster stays null, yet the pass still counts as finished.
    if (mask != 0) Roster = RiftOptionalRoster.FromProofs(mask, Proofs);
    _finished = true;
    if (mask != 0)
      Log("Optional Rift sources ready: " + Admitted.Count.ToString(CultureInfo.InvariantCulture) + " verified creatures; roster=" + Roster.Fingerprint + ". Matching peer support is required before selection.");
  }

  /// <summary>
  /// Tries Jotunn's prefab registry first, then the scene's prefab table by stable name hash.
  /// </summary>
  private static GameObject Source(string name)
  {
    GameObject source = PrefabManager.Instance.GetPrefab(name);
    if (source == null && ZNetScene.instance is ZNetScene scene)
      source = scene.GetPrefab(name.GetStableHashCode());
    return source;
  }

  /// <summary>
  /// Returns 0 while the check is pending, 1 when the assembly hash matched, and -1 when the
  /// provider is absent, unreviewed or mismatched. The first call for a GUID starts the check and
  /// reports 0 (or -1 when no file can be hashed).
  /// </summary>
  private static int Supported(Provider provider)
  {
    if (ProviderSupport.TryGetValue(provider.Guid, out Task<bool> supported))
    {
      if (!supported.IsCompleted) return 0;
      if (supported.GetAwaiter().GetResult()) return 1;
      // Logged only when the plugin is loaded and this GUID has not been reported before.
      if (Chainloader.PluginInfos.ContainsKey(provider.Guid) && UnverifiedProviders.Add(provider.Guid))
        Log("Optional Rift provider could not be verified: " + provider.Guid + ". Ordinary Rifts remain available; use the reviewed package and restart after changes.");
      return -1;
    }
    string captured = null;
    if (Chainloader.PluginInfos.TryGetValue(provider.Guid, out PluginInfo info))
    {
      // The version string must match exactly; any other version disables the provider without
      // hashing.
      if (info.Metadata.Version.ToString() == provider.Version && provider.Hash.Length == 64)
        captured = info.Instance.GetType().Assembly.Location;
      else Log("Optional Rift integration disabled for unreviewed provider: " + provider.Guid + " " + info.Metadata.Version + ". Ordinary Rifts remain available.");
    }
    // Absent or unreviewed providers get an already-completed false task, so later calls go
    // straight to -1.
    if (string.IsNullOrEmpty(captured))
    {
      ProviderSupport.Add(provider.Guid, Task.FromResult(false));
      return -1;
    }
    ProviderSupport.Add(provider.Guid, Task.Run(() =>
    {
      try
      {
        using var stream = File.OpenRead(captured);
        // Files over 512 MiB are rejected before hashing.
        if (stream.Length > 512 * 1024 * 1024) return false;
        using SHA256 sha = SHA256.Create();
        // BitConverter produces dash-separated uppercase hex, so removing the dashes gives the
        // same form as Hash. Any I/O error counts as a mismatch.
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == provider.Hash;
      }
      catch { return false; }
    }));
    return 0;
  }

  /// <summary>
  /// Throws unless the donor fits its definition: its name, required components, health within (0,
  /// 20000], flying flag, body size (0.01 tolerance over the authored reserve) and every script's
  /// assembly. Tick turns each throw into a skipped entry.
  /// </summary>
  private static void ValidateSource(GameObject source, RiftEncounterCreature definition)
  {
    if (source.name != definition.SourcePrefab || source.GetComponent<Humanoid>() == null
      || source.GetComponent<MonsterAI>() == null || source.GetComponent<ZNetView>() == null)
      throw new InvalidOperationException("donor lacks its reviewed native combat/death/network components");
    var self = source.GetComponent<Character>();
    if (!float.IsFinite(self.m_health) || self.m_health <= 0f || self.m_health > 20000f
      || self.m_flying != definition.Flying)
      throw new InvalidOperationException("donor health or movement exceeds its reviewed contract");
    RiftBodyBounds body = RiftCreatures.MeasureBody(source);
    if (body.Radius > definition.BodyRadius + 0.01f || body.Height > definition.BodyHeight + 0.01f)
      throw new InvalidOperationException("donor collision exceeds the authored room reserve");
    // Only game and Unity components are accepted; missing or third-party scripts reject the donor.
    var components = source.GetComponentsInChildren<MonoBehaviour>(true);
    // More than 256 behaviours in the hierarchy rejects the donor before the assembly scan runs.
    if (components.Length > 256) throw new InvalidOperationException("donor component budget exceeded");
    foreach (var component in components)
      if (component == null || (component.GetType().Assembly != typeof(Character).Assembly
        && !component.GetType().Assembly.GetName().Name.StartsWith(
          "UnityEngine", StringComparison.Ordinal)))
        throw new InvalidOperationException("unreviewed donor component: "
          + (component == null ? "missing script" : component.GetType().FullName));
  }

  /// <summary>
  /// Binds the catalogue index, creature id and provider identity to both the donor's and the
  /// clone's combat data, so a change in either one changes the proof.
  /// </summary>
  private static string Fingerprint(RiftOptionalEnemy entry, Provider provider, GameObject source, GameObject clone)
  {
    return Digest(w =>
    {
      w.Write(entry.Index); w.Write(entry.Creature.Id); w.Write(provider.Guid);
      w.Write(provider.Version); w.Write(provider.Hash);
      WriteCombat(w, source); WriteCombat(w, clone);
    });
  }

  /// <summary>
  /// Serializes combat data in a fixed order: body bounds, public scalar fields of Character, its
  /// damage modifiers and MonsterAI, then every item reachable from the Humanoid loadouts. Names
  /// are written for all items (empty for null), but stats only for weapons. It throws on more than
  /// 128 items, more than 32 resistances on one weapon, summed damage outside 0 to 5000, or a
  /// loadout with no weapon.
  /// </summary>
  private static void WriteCombat(BinaryWriter writer, GameObject prefab)
  {
    var body = RiftCreatures.MeasureBody(prefab);
    writer.Write(body.Radius); writer.Write(body.Height);
    var character = prefab.GetComponent<Character>();
    Scalars(writer, character); Scalars(writer, character.m_damageModifiers);
    Scalars(writer, prefab.GetComponent<MonsterAI>());
    var humanoid = prefab.GetComponent<Humanoid>();
    var items = new List<GameObject>();
    items.AddRange(humanoid.m_defaultItems ?? Array.Empty<GameObject>());
    items.AddRange(humanoid.m_randomWeapon ?? Array.Empty<GameObject>());
    foreach (var set in humanoid.m_randomSets ?? Array.Empty<Humanoid.ItemSet>()) items.AddRange(set.m_items ?? Array.Empty<GameObject>());
    foreach (var random in humanoid.m_randomItems ?? Array.Empty<Humanoid.RandomItem>()) items.Add(random.m_prefab);
    if (humanoid.m_unarmedWeapon != null) items.Add(humanoid.m_unarmedWeapon.gameObject);
    if (items.Count > 128) throw new InvalidOperationException("optional weapon budget exceeded");
    writer.Write(items.Count);
    int weaponCount = 0;
    foreach (var item in items)
    {
      writer.Write(item == null ? "" : item.name);
      var drop = item == null ? null : item.GetComponent<ItemDrop>();
      if (drop == null || !drop.m_itemData.IsWeapon()) continue;
      weaponCount++;
      var data = drop.m_itemData.m_shared;
      Scalars(writer, data); Scalars(writer, data.m_damages); Scalars(writer, data.m_damagesPerLevel);
      Scalars(writer, data.m_attack); Scalars(writer, data.m_secondaryAttack);
      int modifiers = data.m_damageModifiers?.Count ?? 0;
      if (modifiers > 32) throw new InvalidOperationException("optional weapon resistance budget exceeded");
      writer.Write(modifiers);
      if (data.m_damageModifiers != null) foreach (var modifier in data.m_damageModifiers) Scalars(writer, modifier);
      writer.Write(data.m_attackStatusEffect != null);
      if (data.m_attackStatusEffect != null) Scalars(writer, data.m_attackStatusEffect);
      float native = PlayerDamage(data.m_damages);
      if (!float.IsFinite(native) || native < 0f || native > 5000f)
        throw new InvalidOperationException("optional attack damage exceeds its reviewed ordinary-monster contract");
    }
    if (weaponCount == 0) throw new InvalidOperationException("optional donor has no native attack loadout");
  }

  /// <summary>
  /// Gathers the same loadout as WriteCombat and returns the highest summed damage times the larger
  /// of the primary and secondary multipliers. For example, slash 40 plus fire 10 with multipliers
  /// 1 and 1.2 gives 60. Fingerprint has already rejected a clone with no weapon before this runs.
  /// </summary>
  private static float MaximumAttack(GameObject prefab)
  {
    var humanoid = prefab.GetComponent<Humanoid>();
    var items = new List<GameObject>();
    items.AddRange(humanoid.m_defaultItems ?? Array.Empty<GameObject>());
    items.AddRange(humanoid.m_randomWeapon ?? Array.Empty<GameObject>());
    foreach (var set in humanoid.m_randomSets ?? Array.Empty<Humanoid.ItemSet>()) items.AddRange(set.m_items ?? Array.Empty<GameObject>());
    foreach (var random in humanoid.m_randomItems ?? Array.Empty<Humanoid.RandomItem>()) items.Add(random.m_prefab);
    if (humanoid.m_unarmedWeapon != null) items.Add(humanoid.m_unarmedWeapon.gameObject);
    float best = 0f;
    foreach (var item in items)
    {
      var drop = item == null ? null : item.GetComponent<ItemDrop>();
      if (drop == null || !drop.m_itemData.IsWeapon()) continue;
      var data = drop.m_itemData.m_shared;
      float native = PlayerDamage(data.m_damages);
      float multiplier = Math.Max(data.m_attack.m_damageMultiplier, data.m_secondaryAttack.m_damageMultiplier);
      best = Math.Max(best, native * multiplier);
    }
    return best;
  }

  /// <summary>
  /// Sums the nine listed damage kinds with equal weight; damage fields not listed here do not
  /// count.
  /// </summary>
  private static float PlayerDamage(HitData.DamageTypes damage) =>
    damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;

  /// <summary>
  /// Writes each public instance field as its name followed by its value, ordered by ordinal name
  /// so the bytes do not depend on reflection order. Only float, int, bool, enum (as int), string,
  /// Vector3 and Unity object references (by name, empty when null or destroyed) are written; other
  /// field types are skipped. Non-finite floats and strings over 512 characters throw.
  /// </summary>
  private static void Scalars(BinaryWriter writer, object value)
  {
    foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.Name, StringComparer.Ordinal))
    {
      var type = field.FieldType;
      object item = field.GetValue(value);
      if (type == typeof(float)) { float f = (float)item; if (!float.IsFinite(f)) throw new InvalidOperationException("nonfinite optional combat field"); writer.Write(field.Name); writer.Write(f); }
      else if (type == typeof(int)) { writer.Write(field.Name); writer.Write((int)item); }
      else if (type == typeof(bool)) { writer.Write(field.Name); writer.Write((bool)item); }
      else if (type.IsEnum) { writer.Write(field.Name); writer.Write(Convert.ToInt32(item, CultureInfo.InvariantCulture)); }
      else if (type == typeof(string)) { string s = item as string ?? ""; if (s.Length > 512) throw new InvalidOperationException("oversized optional combat field"); writer.Write(field.Name); writer.Write(s); }
      else if (type == typeof(Vector3))
      {
        Vector3 v = (Vector3)item;
        writer.Write(field.Name); writer.Write(v.x); writer.Write(v.y); writer.Write(v.z);
      }
      else if (typeof(Object).IsAssignableFrom(type)) { writer.Write(field.Name); writer.Write(item is Object o && o != null ? o.name : ""); }
    }
  }

  private static void Log(string message) => BeyondPlugin.Instance?.LoggerForWorld(message);

  /// <summary>
  /// Returns the lowercase hex SHA-256 of whatever write produced. The writer is disposed before
  /// hashing so its buffered bytes reach the stream, and leaveOpen keeps the stream usable for
  /// ToArray.
  /// </summary>
  private static string Digest(Action<BinaryWriter> write)
  {
    using var stream = new MemoryStream();
    using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true)) write(writer);
    using SHA256 sha = SHA256.Create();
    return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant();
  }
}
