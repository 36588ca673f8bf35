/*
 * Builds two pieces of showcase content. MirrorSnapshot reads the local player's combat build:
 * weapon, shield, ammunition, appearance, and damage pre-multiplied by damage and crit stats. It
 * then checks the result against fixed ranges. NativeLocationAssembly loads a registered location
 * prefab asynchronously, surveys it in bounded batches and copies only its static renderers and
 * colliders under an inactive root. It then places that root and hashes the copied data into a
 * signature. The assembly must be driven in order: Load, poll BeginWhenLoaded until true, call
 * Step until it returns false, then Finish, and Dispose to destroy the copy and release the
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using Beyond.Core;
using Beyond.Plugin.Integration;
using SoftReferenceableAssets;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.World;

/// <summary>
/// Flat serializable record of one character's build. Its defaults (character 0, empty damage) fail
/// Valid, so an unfilled snapshot can never pass as a real build.
/// </summary>
[Serializable]
internal sealed class MirrorSnapshot
{
    public long character;
    public string name = "";
    public string weapon = "";
    public int quality = 1;
    public int variant;
    public string shield = "", ammo = "";
    public int shieldVariant;
    public int model;
    public Vector3 skin = Vector3.one;
    public Vector3 hairColour = Vector3.one;
    public int chest;
    public int legs;
    public int helmet;
    public int cape;
    public int capeVariant;
    public int hair;
    public int beard;
    /// <summary>
    /// Nine damage values in the order Pack writes them: generic, blunt, slash, pierce, fire,
    /// frost, lightning, poison, spirit. Valid requires exactly nine.
    /// </summary>
    public float[] damage = Array.Empty<float>();
    public float health;
    public float armour;
    public float energyShield;
    public float speed;
    /// <summary>
    /// Static fallback shared by all instances. Remember writes it, Forget clears it, and Capture
    /// reads it when nothing usable is currently held.
    /// </summary>
    private static Player? _rememberedPlayer;
    private static ItemDrop.ItemData? _rememberedWeapon;

    /// <summary>
    /// A null item, an item without a drop prefab, a torch, a tool, or an item with no attack or an
    /// attack type of None all yield false.
    /// </summary>
    internal static bool CombatWeapon(ItemDrop.ItemData? item) =>
        item?.m_dropPrefab != null && item.IsWeapon() &&
        item.m_shared.m_itemType is not ItemDrop.ItemData.ItemType.Torch and not ItemDrop.ItemData.ItemType.Tool &&
        item.m_shared.m_attack is not null &&
        item.m_shared.m_attack.m_attackType != Attack.AttackType.None;

    internal static void Remember(Player player, ItemDrop.ItemData? item)
    {
        // Only the local player's genuine combat weapons overwrite the fallback, so equipping a
        // tool or torch keeps the last good weapon remembered.
        if (player != Player.m_localPlayer || !CombatWeapon(item)) return;
        _rememberedPlayer = player;
        _rememberedWeapon = item;
    }

    internal static void Forget()
    {
        _rememberedPlayer = null;
        _rememberedWeapon = null;
    }

    /// <summary>
    /// Picks the weapon in three tiers: the held combat weapon if still in the inventory, then the
    /// remembered weapon for this same Player object, then an inventory scan. Failure throws
    /// InvalidOperationException rather than returning a partial build.
    /// </summary>
    internal static MirrorSnapshot Capture(Player player)
    {
        if (player != Player.m_localPlayer || !player.IsOwner() || player.IsDead())
            throw new InvalidOperationException("A mirror build must be read on its living character's owning client.");
        Pov6Compatibility.Require("Player reflections", "stats", "equipment", "creatures.leave-alone");
        var inventory = player.GetInventory();
        var weapon = player.GetCurrentWeapon();
        if (!CombatWeapon(weapon) || !inventory.ContainsItem(weapon))
            weapon = null;
        // The player comparison is by reference, so a remembered weapon from another Player object
        // is never reused.
        if (weapon is null && _rememberedPlayer == player && CombatWeapon(_rememberedWeapon) && inventory.ContainsItem(_rememberedWeapon!))
            weapon = _rememberedWeapon;
        if (weapon is null)
        {
            int bestOrder = int.MaxValue;
            foreach (var candidate in inventory.GetAllItems())
            {
                if (!CombatWeapon(candidate)) continue;
                // Hotbar row 0 ranks ahead of every other row, then row-major order within a row.
                // With width 8, hotbar slot x=3 scores 3, while row 2, x=0 scores 1000 + 16 + 0 =
                // 1016.
                int order = (candidate.m_gridPos.y == 0 ? 0 : 1000) + candidate.m_gridPos.y * inventory.GetWidth() + candidate.m_gridPos.x;
                // Using >= keeps the first candidate on a tie, so the scan result is stable.
                if (order >= bestOrder) continue;
                bestOrder = order;
                weapon = candidate;
            }
        }
        if (weapon is null)
            throw new InvalidOperationException("Carry a combat weapon before starting the mirror encounter.");
        MirrorCreatures.ValidateWeapon(weapon);
        // Skin colour and equipment slots come from the player's networked data object. Skin falls
        // back to white when the value is absent.
        var z = player.GetComponent<ZNetView>().GetZDO();
        var build = new MirrorSnapshot
        {
            character = player.GetPlayerID(),
            name = player.GetPlayerName(),
            weapon = weapon.m_dropPrefab.name,
            quality = weapon.m_quality,
            variant = weapon.m_variant,
            model = player.GetPlayerModel(),
            health = player.GetMaxHealth(),
            armour = player.GetBodyArmor(),
            energyShield = Pov.Has("shield") && Shield.Enabled ? Shield.Max : 0f,
            speed = Stats.Get("AttackSpeedPct"),
            skin = z.GetVec3(ZDOVars.s_skinColor, Vector3.one),
            hairColour = player.GetHairColor(),
            chest = z.GetInt(ZDOVars.s_chestItem),
            legs = z.GetInt(ZDOVars.s_legItem),
            helmet = z.GetInt(ZDOVars.s_helmetItem),
            cape = z.GetInt(ZDOVars.s_shoulderItem),
            capeVariant = z.GetInt(ZDOVars.s_shoulderItemVariant),
            hair = player.GetHair().GetStableHashCode(),
            beard = player.GetBeard().GetStableHashCode()
        };
        // A shield is recorded only alongside a one-handed weapon and a left-hand item of type
        // Shield. Otherwise shield stays empty and shieldVariant stays 0.
        if (!weapon.IsTwoHanded() && player.LeftItem is { m_shared.m_itemType: ItemDrop.ItemData.ItemType.Shield } shield)
        {
            build.shield = shield.m_dropPrefab.name;
            build.shieldVariant = shield.m_variant;
        }
        var damage = weapon.GetDamage();
        // Weapons with an ammo type need matching ammunition, and that ammunition's damage is
        // added to the weapon's damage before scaling.
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            var ammo = player.GetAmmoItem();
            // The equipped ammo is kept only if it is still in the inventory and its type matches.
            // Otherwise the inventory is asked for ammo of the weapon's type.
            if (ammo is null || !inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
                ammo = inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null);
            if (ammo is null)
                throw new InvalidOperationException($"Carry compatible ammunition for {weapon.m_shared.m_name}.");
            build.ammo = ammo.m_dropPrefab.name;
            damage.Add(ammo.GetDamage());
        }
        float physical = Stats.Get("DamagePct");
        float crit = Stats.Get("CritChance");
        float critDamage = Stats.Get("CritDamagePct");
        // Stats are checked before use so that NaN or infinity never reaches the multiplier.
        if (!MirrorCombatRules.Finite(physical) || !MirrorCombatRules.Finite(crit) || !MirrorCombatRules.Finite(critDamage))
            throw new InvalidOperationException("The character's mirror bonuses must be finite; no stat ceiling was applied.");
        float rolledCrit = Mathf.Clamp01(crit);
        // Crit is folded in as an average: a clamped chance times a bonus of 0.5 + critDamage,
        // floored at 0. For example, physical 0.2, crit 0.25 and critDamage 0.3 give 1.2 × (1 +
        // 0.25 × 0.8) = 1.44. Physical below −1 floors the factor at 0.
        double factor = Math.Max(0d, 1d + physical) * (1d + rolledCrit * Math.Max(0d, 0.5d + critDamage));
        // The factor is computed in double and bounded here, so the cast to float below cannot
        // become infinite.
        if (double.IsNaN(factor) || double.IsInfinity(factor) || factor > float.MaxValue)
            throw new InvalidOperationException("The character's mirror damage cannot be represented safely; no ceiling was applied.");
        damage.Modify((float)factor);
        build.damage = Pack(damage);
        // A zero factor or all-zero weapon damage leaves a zero total, which Valid rejects here.
        if (!build.Valid())
            throw new InvalidOperationException("The character's mirror build has invalid or unrepresentable combat values; no stat ceiling was applied.");
        return build;
    }

    /// <summary>
    /// Rejects out-of-range strings, indices, stats or colours first. It then sums damage in
    /// double, so a float overflow is caught as total &gt; float.MaxValue. Finally it runs the
    /// combat rule calls. Only ArgumentOutOfRangeException is turned into false; any other
    /// exception propagates.
    /// </summary>
    internal bool Valid()
    {
        double total = 0;
        // Model must be 0 or 1, variants 0 to 100, and quality 1 to 100. Health must be strictly
        // positive, while armour and shield may be 0.
        if (character == 0 || name is null || name.Length > 64 || weapon is null || weapon.Length is < 1 or > 128 ||
            shield is null || shield.Length > 128 || ammo is null || ammo.Length > 128 || quality is < 1 or > 100 ||
            variant is < 0 or > 100 || shieldVariant is < 0 or > 100 || model is < 0 or > 1 || capeVariant is < 0 or > 100 ||
            !Range(health, float.Epsilon, float.MaxValue) || !Range(armour, 0, float.MaxValue) ||
            !Range(energyShield, 0, float.MaxValue) || !MirrorCombatRules.Finite(speed) || speed <= -1 ||
            !Colour(skin) || !Colour(hairColour) || damage is null || damage.Length != 9)
            return false;
        foreach (float value in damage)
        {
            if (!Range(value, 0, float.MaxValue)) return false;
            total += value;
        }
        // All-zero damage gives a total of 0 and fails here, even though each value alone is in
        // range.
        if (total <= 0 || total > float.MaxValue) return false;
        try
        {
            MirrorCombatRules.Health(health);
            MirrorCombatRules.Shield(energyShield);
            MirrorCombatRules.HitDamage((float)total);
            // The attack interval is checked for both flag values, so a speed valid in only one
            // mode is still rejected.
            MirrorCombatRules.AttackInterval(speed, false);
            MirrorCombatRules.AttackInterval(speed, true);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool Range(float n, float min, float max) => MirrorCombatRules.Finite(n) && n >= min && n <= max;
    private static bool Colour(Vector3 p) => Range(p.x, 0, 1) && Range(p.y, 0, 1) && Range(p.z, 0, 1);
    /// <summary>
    /// Sums in float with no checks of its own, so it is meaningful only on a snapshot that passed
    /// Valid.
    /// </summary>
    internal float Total { get { float total = 0; foreach (float d in damage) total += d; return total; } }
    /// <summary>
    /// The array order here must match the indices ScaledDamage reads and the length of 9 that
    /// Valid demands.
    /// </summary>
    internal static float[] Pack(HitData.DamageTypes d) =>
        new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
    /// <summary>
    /// Every component is multiplied by 0.30; a slash of 50 becomes 15. Fewer than nine entries
    /// throws IndexOutOfRangeException.
    /// </summary>
    internal HitData.DamageTypes ScaledDamage()
    {
        const float scale = 0.30f;
        return new HitData.DamageTypes
        {
            m_damage = damage[0] * scale, m_blunt = damage[1] * scale, m_slash = damage[2] * scale,
            m_pierce = damage[3] * scale, m_fire = damage[4] * scale, m_frost = damage[5] * scale,
            m_lightning = damage[6] * scale, m_poison = damage[7] * scale, m_spirit = damage[8] * scale
        };
    }
}

/// <summary>
/// Builds a static copy of a location prefab across frames. A survey pass marks the nodes with
/// static content plus their ancestors. A copy pass then clones those nodes one per Step, and
/// Finish rebuilds LOD groups, places the root and computes the signature.
/// </summary>
internal sealed class NativeLocationAssembly : IDisposable
{
    /// <summary>
    /// The location whose prefab was loaded. _leased records that the prefab must be released in
    /// Dispose.
    /// </summary>
    private ZoneSystem.ZoneLocation? _source;
    private bool _leased;
    private GameObject? _root;
    private Transform? _sourceRoot;
    /// <summary>
    /// Maps each source transform to its copy. Step uses it to find a copied parent, and Finish
    /// uses it to find where a LOD group goes.
    /// </summary>
    private readonly Dictionary<Transform, Transform> _transforms = new();
    /// <summary>
    /// Maps source renderers to copied renderers so Finish can point LOD levels at the copies.
    /// </summary>
    private readonly Dictionary<Renderer, Renderer> _renderers = new();
    private readonly List<LODGroup> _lods = new();
    private readonly Stack<Transform> _pending = new();
    /// <summary>
    /// Depth-first survey stack carrying each node's depth, used for the depth limit.
    /// </summary>
    private readonly Stack<(Transform node, int depth)> _survey = new();
    /// <summary>
    /// Nodes that carry static content, together with all their ancestors up to the source root.
    /// The copy pass only descends into these.
    /// </summary>
    private readonly HashSet<Transform> _retained = new();
    /// <summary>
    /// Text accumulated during the survey start and the copy pass. Finish hashes it into Signature
    /// and then clears it.
    /// </summary>
    private readonly StringBuilder _evidence = new();
    private int _nodes;
    private int _inspected, _surveyRenderers, _surveyColliders;
    private bool _surveyComplete;
    private bool _haveBounds;
    /// <summary>
    /// Set from the asset load callback and polled by BeginWhenLoaded, so it is volatile.
    /// </summary>
    private volatile bool _loadCompleted;
    private LoadResult _loadResult;
    private Transform? _parent;

    public int Renderers { get; private set; }
    public int Colliders { get; private set; }
    public Bounds Bounds { get; private set; }
    public string LocationId { get; private set; } = "";
    public string Signature { get; private set; } = "";

    /// <summary>
    /// Tries the ids in order and takes the first registered location whose prefab name or name
    /// matches. A default list is used when no ids are given. It starts the async load and returns
    /// at once, throwing if no id matches.
    /// </summary>
    public void Load(Transform parent, params string[] ids)
    {
        if (ids.Length == 0) ids = new[] { "MWL_Ruins1", "Ruin1", "Ruin2", "Ruin3" };
        foreach (string id in ids)
        {
            foreach (var candidate in ZoneSystem.instance.m_locations)
            {
                if (candidate.m_prefabName != id && candidate.m_name != id) continue;
                _source = candidate;
                _leased = true;
                _parent = parent;
                LocationId = id;
                // The callback only records the outcome; all work happens later when
                // BeginWhenLoaded polls.
                candidate.m_prefab.LoadAsync((_, result) =>
                {
                    _loadResult = result;
                    _loadCompleted = true;
                });
                return;
            }
        }
        throw new InvalidOperationException($"No required showcase location is registered: {string.Join(" / ", ids)}");
    }

    /// <summary>
    /// Returns false while loading and true once the root exists, so repeated calls after success
    /// do nothing more. A failed load or missing asset throws. The root starts inactive, so
    /// partially copied geometry is neither visible nor solid until Finish.
    /// </summary>
    public bool BeginWhenLoaded()
    {
        if (!_loadCompleted) return false;
        if (_root is not null) return true;
        if (_loadResult != LoadResult.Succeeded || _source is null || _source.m_prefab.Asset == null)
            throw new InvalidOperationException($"Location asset failed to load: {LocationId}");
        _sourceRoot = _source.m_prefab.Asset.transform;
        _root = new GameObject($"Beyond static location {LocationId}");
        _root.SetActive(false);
        _root.transform.SetParent(_parent, false);
        _survey.Push((_sourceRoot, 0));
        // The evidence begins with a format tag, the location id and the application version, so
        // the signature differs whenever any of these differ.
        _evidence.Append("landscape-static-survey2|").Append(LocationId).Append('|').Append(Application.version).Append('|');
        BeyondPlugin.Instance?.LoggerForWorld($"Inspecting showcase location {LocationId} (bounded static survey).");
        // For locations with this prefix, the GUID and version of each loaded plugin whose DLL
        // path ends with the given file name join the evidence.
        if (LocationId.StartsWith("MWL_", StringComparison.Ordinal))
        {
            foreach (var plugin in Chainloader.PluginInfos.Values)
                if (plugin.Location.EndsWith("More_World_Locations_AIO.dll", StringComparison.OrdinalIgnoreCase))
                    _evidence.Append(plugin.Metadata.GUID).Append(':').Append(plugin.Metadata.Version).Append('|');
        }
        return true;
    }

    /// <summary>
    /// In the survey phase each call inspects up to 8 nodes. When the stack empties, it validates
    /// the counts and seeds the copy phase with the source root. In the copy phase each call copies
    /// one node. It returns true while work remains and false once copying is done. It requires
    /// BeginWhenLoaded to have returned true first.
    /// </summary>
    public bool Step()
    {
        if (!_surveyComplete)
        {
            for (int i = 0; i < 8 && _survey.Count > 0; i++) SurveyNode();
            if (_survey.Count > 0) return true;
            // Validation happens before any copying, so an unsuitable location fails before copies
            // are created.
            Validate(_surveyRenderers, _surveyColliders);
            _surveyComplete = true;
            _pending.Push(_sourceRoot!);
            BeyondPlugin.Instance?.LoggerForWorld($"Showcase location {LocationId}: inspected={_inspected}, retained={_retained.Count}, renderers={_surveyRenderers}, colliders={_surveyColliders}.");
            return true;
        }
        if (_pending.Count == 0) return false;
        var source = _pending.Pop();
        if (++_nodes > 4096) throw new InvalidOperationException($"Showcase location {LocationId} exceeds 4096 copied static transforms.");
        var copy = new GameObject(source.name);
        var target = copy.transform;
        // Depth-first popping copies a parent before its children. Only retained children are
        // pushed, and every retained node's ancestors are retained too, so the parent's entry in
        // _transforms always exists.
        target.SetParent(source == _sourceRoot ? _root!.transform : _transforms[source.parent], false);
        // The root copy is reset to identity, dropping the prefab root's own transform. Finish
        // positions the assembly through _root instead.
        target.localPosition = source == _sourceRoot ? Vector3.zero : source.localPosition;
        target.localRotation = source == _sourceRoot ? Quaternion.identity : source.localRotation;
        target.localScale = source == _sourceRoot ? Vector3.one : source.localScale;
        // Every copied node, with or without geometry, goes on the static_solid layer.
        copy.layer = LayerMask.NameToLayer("static_solid");
        _transforms.Add(source, target);
        _evidence.Append(source.name).Append('|');
        Append(target.localPosition);
        Append(target.localEulerAngles);
        Append(target.localScale);
        var mesh = source.GetComponent<MeshFilter>();
        var renderer = source.GetComponent<MeshRenderer>();
        if (mesh != null && mesh.sharedMesh != null && renderer != null && renderer.enabled)
        {
            copy.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            var rendererCopy = copy.AddComponent<MeshRenderer>();
            rendererCopy.sharedMaterials = renderer.sharedMaterials;
            rendererCopy.shadowCastingMode = renderer.shadowCastingMode;
            rendererCopy.receiveShadows = renderer.receiveShadows;
            _renderers.Add(renderer, rendererCopy);
            Renderers++;
            _evidence.Append(mesh.sharedMesh.name).Append(':').Append(mesh.sharedMesh.vertexCount).Append('|');
            foreach (var material in renderer.sharedMaterials) _evidence.Append(material != null ? material.name : "null").Append('|');
            // Corners are mapped into _root's space. The root copy is identity, so this matches
            // the survey's source-root space, and the survey bounds are only extended.
            var sourceToRoot = _root!.transform.worldToLocalMatrix * target.localToWorldMatrix;
            Bounds meshBounds = mesh.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i choose the corner sign per axis. For example, i = 5
                // (binary 101) gives (+1, −1, +1), so the loop visits all eight corners.
                Vector3 corner = meshBounds.center + Vector3.Scale(meshBounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 point = sourceToRoot.MultiplyPoint3x4(corner);
                if (!_haveBounds)
                {
                    Bounds = new Bounds(point, Vector3.zero);
                    _haveBounds = true;
                }
                else
                {
                    var next = Bounds;
                    next.Encapsulate(point);
                    Bounds = next;
                }
            }
        }
        foreach (var collider in source.GetComponents<Collider>())
        {
            // Disabled colliders and triggers are never copied. Only box, sphere, capsule and mesh
            // colliders that have a mesh are reproduced; other types add nothing.
            if (!collider.enabled || collider.isTrigger) continue;
            Collider? copied = null;
            if (collider is BoxCollider box)
            {
                var value = copy.AddComponent<BoxCollider>();
                value.center = box.center; value.size = box.size; copied = value;
                Append(box.center);
                Append(box.size);
            }
            else if (collider is MeshCollider mc && mc.sharedMesh != null)
            {
                var value = copy.AddComponent<MeshCollider>();
                value.sharedMesh = mc.sharedMesh; copied = value;
                _evidence.Append(mc.sharedMesh.name).Append(':').Append(mc.sharedMesh.vertexCount).Append('|');
            }
            else if (collider is SphereCollider sphere)
            {
                var value = copy.AddComponent<SphereCollider>();
                value.center = sphere.center; value.radius = sphere.radius; copied = value;
                Append(sphere.center);
                Append(Vector3.one * sphere.radius);
            }
            else if (collider is CapsuleCollider capsule)
            {
                var value = copy.AddComponent<CapsuleCollider>();
                value.center = capsule.center; value.radius = capsule.radius;
                value.height = capsule.height; value.direction = capsule.direction; copied = value;
                Append(capsule.center);
                // Capsule radius, height and axis index are packed into one vector so they reach
                // the evidence through the same Append format.
                Append(new Vector3(capsule.radius, capsule.height, capsule.direction));
            }
            if (copied != null)
            {
                // Every copied collider gets the same small contact offset, and only copied
                // colliders count toward Colliders.
                copied.contactOffset = 0.005f;
                Colliders++;
                _evidence.Append(collider.GetType().Name).Append('|');
            }
        }
        var lod = source.GetComponent<LODGroup>();
        // Source LOD groups are collected now and rebuilt in Finish, after all their renderers
        // have copies.
        if (lod != null) _lods.Add(lod);
        // Children are pushed in reverse so they pop in hierarchy order, which keeps the evidence
        // string, and so the signature, in a fixed order.
        for (int i = source.childCount - 1; i >= 0; i--)
        {
            var child = source.GetChild(i);
            if (_retained.Contains(child)) _pending.Push(child);
        }
        return true;
    }

    /// <summary>
    /// Stops with an exception past 16384 inspected nodes, depth 64, 1024 children on one node, or
    /// 16384 queued entries. A non-root node that is inactive or excluded returns before its
    /// children are pushed, so its whole subtree is skipped.
    /// </summary>
    private void SurveyNode()
    {
        var (node, depth) = _survey.Pop();
        if (++_inspected > 16384 || depth > 64 ||
            node.childCount > 1024 || _survey.Count + node.childCount > 16384)
            throw new InvalidOperationException($"Showcase location {LocationId} exceeds bounded source inspection (nodes={_inspected}, depth={depth}, children={node.childCount}).");
        if (node != _sourceRoot && (!node.gameObject.activeSelf || Excluded(node.gameObject))) return;
        bool hasStatic = false;
        var mesh = node.GetComponent<MeshFilter>();
        var mr = node.GetComponent<MeshRenderer>();
        if (mesh?.sharedMesh != null && mr != null && mr.enabled)
        {
            hasStatic = true;
            _surveyRenderers++;
            Bounds localMesh = mesh.sharedMesh.bounds;
            // Bounds are taken relative to the source root, matching the identity root used later
            // in the copy pass.
            Matrix4x4 sourceToRoot = _sourceRoot!.worldToLocalMatrix * node.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = localMesh.center + Vector3.Scale(localMesh.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 point = sourceToRoot.MultiplyPoint3x4(corner);
                if (!_haveBounds)
                {
                    Bounds = new Bounds(point, Vector3.zero);
                    _haveBounds = true;
                }
                else
                {
                    Bounds next = Bounds;
                    next.Encapsulate(point);
                    Bounds = next;
                }
            }
        }
        foreach (var collider in node.GetComponents<Collider>())
        {
            // This condition must match the collider types Step can copy, or the survey and copy
            // counts will disagree.
            bool retainsCollider = collider.enabled && !collider.isTrigger &&
                (collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider ||
                    collider is MeshCollider { sharedMesh: not null });
            if (!retainsCollider) continue;
            hasStatic = true;
            _surveyColliders++;
        }
        if (hasStatic)
        {
            // Walks up from the node, stopping at the first ancestor already retained (its own
            // ancestors are retained already) or at the source root.
            for (Transform? up = node; up is not null; up = up.parent)
            {
                if (!_retained.Add(up)) break;
                if (_retained.Count > 4096)
                    throw new InvalidOperationException($"Showcase location {LocationId} exceeds 4096 required static transforms (inspected={_inspected}).");
                if (up == _sourceRoot) break;
            }
        }
        for (int i = node.childCount - 1; i >= 0; i--) _survey.Push((node.GetChild(i), depth + 1));
    }

    private void Validate(int renderers, int colliders)
    {
        // A complete assembly needs bounds, at least 4 renderers and at least 1 collider. Its
        // footprint is limited to 32 × 32 horizontally and 35 vertically.
        if (!_haveBounds || renderers < 4 || colliders < 1)
            throw new InvalidOperationException($"Showcase location {LocationId} is not a complete static assembly (renderers={renderers}, colliders={colliders}).");
        if (Bounds.size.x > 32 || Bounds.size.z > 32 || Bounds.size.y > 35)
            throw new InvalidOperationException($"Showcase location {LocationId} exceeds its 32m foundation (size={Bounds.size}).");
    }

    /// <summary>
    /// Throws unless both phases have finished, then revalidates using the copied counts. LOD
    /// levels keep their transition heights but list only copied renderers, and fading is turned
    /// off.
    /// </summary>
    public void Finish(Vector3 position)
    {
        if (!_surveyComplete || _pending.Count != 0) throw new InvalidOperationException($"Showcase location {LocationId} is still preparing.");
        Validate(Renderers, Colliders);
        foreach (var group in _lods)
        {
            var ranges = new List<LOD>();
            foreach (var level in group.GetLODs())
            {
                var copies = new List<Renderer>();
                foreach (var original in level.renderers)
                    if (original != null && _renderers.TryGetValue(original, out var copy)) copies.Add(copy);
                ranges.Add(new LOD(level.screenRelativeTransitionHeight, copies.ToArray()));
            }
            var copied = _transforms[group.transform].gameObject.AddComponent<LODGroup>();
            copied.SetLODs(ranges.ToArray());
            copied.fadeMode = LODFadeMode.None;
            copied.RecalculateBounds();
        }
        // Centres the bounds on position in x and z and puts their bottom 0.18 below position. For
        // example, bounds centre (2, ·, −1), min.y −0.5 and position (100, 30, 50) give
        // localPosition (98, 30.32, 51). The lowest point then sits at 29.82, the same space that
        // position is given in.
        _root!.transform.localPosition = position -
            new Vector3(Bounds.center.x, Bounds.min.y + 0.18f, Bounds.center.z);
        using var sha = SHA256.Create();
        // Signature is the SHA-256 of the UTF-8 evidence as uppercase hex with no separators. The
        // evidence is cleared once it has been hashed.
        Signature = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(_evidence.ToString()))).Replace("-", "");
        _evidence.Clear();
        _root.SetActive(true);
    }

    /// <summary>
    /// The round-trip format with invariant culture writes identical text for identical floats on
    /// any locale, keeping the signature stable.
    /// </summary>
    private void Append(Vector3 p) =>
        _evidence.Append(p.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
            .Append(p.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
            .Append(p.z.ToString("R", CultureInfo.InvariantCulture)).Append('|');

    /// <summary>
    /// A node carrying any of these gameplay components is treated as non-static and skipped with
    /// its subtree.
    /// </summary>
    private static bool Excluded(GameObject source) =>
        source.GetComponent<Character>() != null || source.GetComponent<Container>() != null ||
        source.GetComponent<ItemDrop>() != null || source.GetComponent<CreatureSpawner>() != null ||
        source.GetComponent<SpawnArea>() != null || source.GetComponent<DungeonGenerator>() != null ||
        source.GetComponent<TeleportWorld>() != null || source.GetComponent<LocationProxy>() != null ||
        source.GetComponent<TerrainModifier>() != null || source.GetComponent<Heightmap>() != null ||
        source.GetComponent<Trader>() != null || source.GetComponent<Pickable>() != null ||
        source.GetComponent<Door>() != null;

    /// <summary>
    /// Deactivates and destroys the root, then releases the prefab lease once. Later calls find
    /// both already cleared and only empty the collections again.
    /// </summary>
    public void Dispose()
    {
        if (_root != null)
        {
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }
        if (_leased && _source != null)
        {
            _source.m_prefab.Release();
            _leased = false;
        }
        _pending.Clear();
        _survey.Clear();
        _retained.Clear();
        _transforms.Clear();
        _renderers.Clear();
        _lods.Clear();
        _evidence.Clear();
    }
}
