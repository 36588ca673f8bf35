/*
 * Builds JSON descriptions of summon-related item definitions by reflection, and marks anything
 * that may carry live runtime state as incomplete instead of serializing it. TypedSummonDefinition
 * creates a fresh KnownProjectionContext and calls KnownSummonDefinition. That method finds the
 * donor prefab in private tables on PassiveTree.StarterStaves, reads the related settings and
 * tunables, and walks the matched row through KnownSummonFields. KnownSummonManaged and
 * KnownSummonUnity are allowlist filters that choose which values get a definition-scoped
 * projection, and KnownDefinitionOnly rejects components with an attached ZDO. One context is
 * shared by the whole walk: its Objects map numbers reference objects from 1, and its Stopped flag
 * ends field and property loops early.
 */
using System;
using System.Linq;

namespace Beyond.Plugin.Integration;

internal static partial class MarketplaceItems
{
    /// <summary>
    /// Emits one row per requested name, in the order given. A property that is missing becomes a
    /// row with available false rather than an error. A write-only or indexed property is never
    /// invoked and gets an unreadable marker instead. Once context.Stopped is set, one budget
    /// marker is appended and the remaining names are dropped, so the array can be shorter than
    /// names.
    /// </summary>
    private static Newtonsoft.Json.Linq.JArray KnownOptionalProperties(object value,
        KnownProjectionContext context, int depth, params string[] names)
    {
        var rows = new Newtonsoft.Json.Linq.JArray();
        foreach (var name in names)
        {
            if (context.Stopped)
            {
                rows.Add(KnownIncomplete(context, "property_budget_exhausted"));
                break;
            }
            var property = value.GetType().GetProperty(name,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (property == null)
                rows.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["property"] = name,
                    ["available"] = false
                });
            else
                rows.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["property"] = name,
                    ["available"] = true,
                    ["value"] = property.GetMethod == null || property.GetIndexParameters().Length != 0
                        ? KnownIncomplete(context, "unreadable_engine_property")
                        : KnownVisit(property.GetValue(value, null), property.PropertyType, context, depth + 1)
                });
        }
        return rows;
    }

    // Accounts for a property rename without choosing one schema by process order.
    private static Newtonsoft.Json.Linq.JToken KnownAlternativeProperty(object value,
        KnownProjectionContext context, int depth, string modern, string legacy)
    {
        // The modern name wins whenever that public instance property exists, even if the legacy
        // one also exists. Otherwise the legacy name is passed on even if it is missing too, and
        // KnownProperties reports it.
        var name = value.GetType().GetProperty(modern,
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public) != null ? modern : legacy;
        return KnownProperties(value, context, depth, name);
    }

    /// <summary>
    /// Produces a fingerprint of a readable collision mesh rather than its geometry: name, counts
    /// and a SHA-256 of the encoded data. A null mesh yields JSON null, not an incomplete marker.
    /// Every size check uses the same cap of 128.
    /// </summary>
    private static Newtonsoft.Json.Linq.JToken KnownMesh(UnityEngine.Mesh mesh, KnownProjectionContext context)
    {
        if (mesh == null) return Newtonsoft.Json.Linq.JValue.CreateNull();
        if (!mesh.isReadable) return KnownIncomplete(context, "unreadable_collision_mesh");
        // vertexCount and subMeshCount are cheap to query, so they are checked before any
        // per-submesh or array work.
        if (mesh.vertexCount > 128 ||
            mesh.subMeshCount > 128) return KnownIncomplete(context, "collision_mesh_geometry_limit");

        // Preflight structural limits before the Mesh.triangles accessor allocates.
        ulong indexCount = 0;
        // Index counts are summed as ulong so that adding GetIndexCount values cannot wrap. For
        // example, submeshes of 60 and 72 indices reach 132 on the second pass and stop there. Any
        // non-triangle submesh is rejected before its count is added.
        for (var sub = 0; sub < mesh.subMeshCount; sub++)
        {
            if (mesh.GetTopology(sub) != UnityEngine.MeshTopology.Triangles)
                return KnownIncomplete(context, "collision_mesh_topology_requires_review");
            indexCount += mesh.GetIndexCount(sub);
            if (indexCount > 128) return KnownIncomplete(context, "collision_mesh_geometry_limit");
        }
        var vertices = mesh.vertices;
        var triangles = mesh.triangles;
        // The arrays that are actually returned are checked again, so the hash loop never runs
        // past the cap.
        if (vertices.Length > 128 ||
            triangles.Length > 128) return KnownIncomplete(context, "collision_mesh_geometry_limit");
        // Hash input layout: the vertex count as Int32, then the Bits value of x, y and z for each
        // vertex, then the index count as Int32 and each index. BinaryWriter writes little-endian,
        // so the bytes do not depend on the host.
        using var stream = new System.IO.MemoryStream();
        using var writer = new System.IO.BinaryWriter(stream, MarketplaceItemsCodec.Utf8, true);
        writer.Write(vertices.Length);
        foreach (var v in vertices)
        {
            // A non-finite coordinate aborts the whole mesh. The partly written stream is
            // discarded and no hash is produced.
            if (!float.IsFinite(v.x) || !float.IsFinite(v.y) || !float.IsFinite(v.z))
                return KnownIncomplete(context, "nonfinite_collision_mesh");
            writer.Write(MarketplaceItemsCodec.Bits(v.x));
            writer.Write(MarketplaceItemsCodec.Bits(v.y));
            writer.Write(MarketplaceItemsCodec.Bits(v.z));
        }
        writer.Write(triangles.Length);
        foreach (var index in triangles)
        {
            // Each index must address an existing vertex, so a hash is only ever produced for a
            // self-consistent mesh.
            if (index < 0 || index >= vertices.Length)
                return KnownIncomplete(context, "invalid_collision_mesh_index");
            writer.Write(index);
        }
        // Flush before ToArray so that every buffered byte is part of the hashed input.
        writer.Flush();
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The digest is rendered as 64 lowercase hex characters with no separators.
        return new Newtonsoft.Json.Linq.JObject
        {
            ["name"] = KnownText(mesh.name, context),
            ["vertices"] = vertices.Length,
            ["indices"] = triangles.Length,
            ["sha256"] = BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant()
        };
    }

    /// <summary>
    /// Returns false with a null result for any type that is not one of the nine listed nested
    /// types, leaving the value to other handlers. Equality is exact, so subclasses never match.
    /// </summary>
    private static bool KnownSummonManaged(object value, Type type, KnownProjectionContext context,
        int depth, out Newtonsoft.Json.Linq.JToken result)
    {
        if (type != typeof(SpawnAbility.LevelUpSettings) &&
            type != typeof(Humanoid.ItemSet) && type != typeof(Humanoid.RandomItem) &&
            type != typeof(HitData.DamageModifiers) && type != typeof(CharacterAnimEvent.Foot) &&
            type != typeof(FootStep.StepEffect) && type != typeof(LevelEffects.LevelSetup) &&
            type != typeof(CharacterDrop.Drop) && type != typeof(VisEquipment.PlayerModel))
        { result = Newtonsoft.Json.Linq.JValue.CreateNull(); return false; }
        // Reference objects are registered in context.Objects before their fields are walked. A
        // second sighting, including a cycle back to an ancestor, becomes a {"ref": id} row. Ids
        // are Count + 1, so the first object is 1. Value types have no identity and are always
        // written in full.
        if (!type.IsValueType)
        {
            if (context.Objects.TryGetValue(value, out var existing))
            { result = new Newtonsoft.Json.Linq.JObject { ["ref"] = existing }; return true; }
            context.Objects.Add(value, context.Objects.Count + 1);
        }
        // The module version id in "N" format ties the row to the loaded module that defines the
        // type.
        var row = new Newtonsoft.Json.Linq.JObject { ["type"] = KnownText(type.FullName, context),
            ["module"] = type.Module.ModuleVersionId.ToString("N"), ["scope"] = "native_prefab_definition" };
        if (!type.IsValueType) row["id"] = context.Objects[value];
        row["fields"] = KnownSummonFields(value, context, depth + 1);
        result = row;
        return true;
    }

    // The item template is traversable but cannot become a live donor; accept
    // only its exact class to reject unknown ItemDrop.ItemData extensions.
    private static Newtonsoft.Json.Linq.JToken KnownTemplateItemData(ItemDrop.ItemData item,
        KnownProjectionContext context, int depth)
    {
        // The exact-class check happens before identity registration, so a subclass never uses up
        // an id. Ids are drawn from the same counter as KnownSummonManaged, so template items and
        // nested definitions share one numbering.
        if (item.GetType() != typeof(ItemDrop.ItemData)) return KnownIncomplete(context, "unreviewed_template_item_subclass");
        if (context.Objects.TryGetValue(item, out var existing))
            return new Newtonsoft.Json.Linq.JObject { ["ref"] = existing };
        context.Objects.Add(item, context.Objects.Count + 1);
        return new Newtonsoft.Json.Linq.JObject { ["id"] = context.Objects[item],
            ["type"] = "ItemDrop.ItemData", ["scope"] = "native_template_item_definition",
            ["fields"] = KnownSummonFields(item, context, depth + 1) };
    }

    // Object probes defer all native reads until the concrete type is known.
    private static bool KnownSummonUnity(UnityEngine.Object value, Newtonsoft.Json.Linq.JObject row,
        KnownProjectionContext context, int depth)
    {
        // Returns false for types outside the allowlists, so the caller handles them. Otherwise
        // returns true with row filled in, possibly as incomplete. Sown is matched by its full
        // name inside the StarterStaves assembly rather than by a typeof reference.
        var type = value.GetType();
        var isDefinitionType = type == typeof(SpawnAbility) || type == typeof(Character) ||
            type == typeof(Humanoid) || type == typeof(BaseAI) || type == typeof(MonsterAI) ||
            type == typeof(Tameable) || type == typeof(WeakSpot) || type == typeof(ItemDrop) ||
            type == typeof(ZSyncTransform) || type == typeof(ZSyncAnimation) ||
            type == typeof(CharacterAnimEvent) || type == typeof(FootStep) ||
            type == typeof(LevelEffects) || type == typeof(CharacterDrop) ||
            type == typeof(Ragdoll) || type == typeof(VisEquipment);
        var isCorePayload = type == typeof(PassiveTree.Minions.Mark) ||
            type == typeof(PassiveTree.Minions.Bound) || type == typeof(PassiveTree.MinionLife);
        var isStaffVisual = type.Assembly == typeof(PassiveTree.StarterStaves).Assembly &&
            type.FullName == "PassiveTree.StarterStaves+Sown";
        if (type != typeof(UnityEngine.Transform) && !isDefinitionType &&
            !isCorePayload && !isStaffVisual) return false;
        // Every accepted type, Transform included, passes KnownDefinitionOnly before any member is
        // read. A non-Component UnityEngine.Object also takes this incomplete branch.
        if (!(value is UnityEngine.Component definition) || !KnownDefinitionOnly(definition, context))
        {
            // A mutable network view cannot become portable.
            row["incomplete"] = KnownIncomplete(context, "live_or_unreviewed_network_definition");
            return true;
        }
        // For a transform, only the local position, rotation and scale and the owning GameObject
        // are captured, each through KnownVisit one level deeper.
        if (type == typeof(UnityEngine.Transform))
        {
            var socket = (UnityEngine.Transform)value;
            row["scope"] = "local_attachment_transform";
            row["localPosition"] = KnownVisit(socket.localPosition, typeof(UnityEngine.Vector3), context, depth + 1);
            row["localRotation"] = KnownVisit(socket.localRotation, typeof(UnityEngine.Quaternion), context, depth + 1);
            row["localScale"] = KnownVisit(socket.localScale, typeof(UnityEngine.Vector3), context, depth + 1);
            row["node"] = KnownVisit(socket.gameObject, typeof(UnityEngine.GameObject), context, depth + 1);
            return true;
        }
        row["scope"] = "native_prefab_definition";
        if (value is UnityEngine.Behaviour behaviour) row["enabled"] = behaviour.enabled;
        // Marker types contribute no field values. If such a type ever gains serializable fields,
        // the row is flagged incomplete, but the role is still written.
        if (isCorePayload)
        {
            if (KnownSummonFieldList(type).Length != 0)
                row["incomplete"] = KnownIncomplete(context, "changed_minion_marker_definition");
            row["role"] = type == typeof(PassiveTree.MinionLife) ? "pov_minion_lifetime_runtime" :
                type == typeof(PassiveTree.Minions.Bound) ? "pov_bound_minion_marker" : "pov_minion_marker";
            row["runtimeStateExcluded"] = true;
        }
        else row["fields"] = KnownSummonFields(value, context, depth + 1);
        return true;
    }

    // A graph object is portable only when neither it nor its transform root
    // carries a network view with live state.
    private static bool KnownDefinitionOnly(UnityEngine.Component component, KnownProjectionContext context)
    {
        // Resolves ZNetView's private m_zdo exactly as declared. If that field is missing or no
        // longer typed ZDO, an incomplete marker is raised, its token is discarded, and every
        // component is rejected. Otherwise a component passes only when the ZNetView on its own
        // GameObject and the one on its transform root both have a null m_zdo, or are absent.
        var zdoField = typeof(ZNetView).GetField("m_zdo",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
        if (zdoField == null || zdoField.FieldType != typeof(ZDO))
        {
            KnownIncomplete(context, "changed_znetview_definition_guard"); return false;
        }
        var local = component.GetComponent<ZNetView>();
        var root = component.transform.root.GetComponent<ZNetView>();
        return (local == null || zdoField.GetValue(local) == null) &&
            (root == null || zdoField.GetValue(root) == null);
    }

    /// <summary>
    /// Walks from the exact type up through its base types and stops before UnityEngine.Object or
    /// object. DeclaredOnly at each level means every field appears once, under its declaring type.
    /// Private fields of base classes are therefore reachable, which plain inherited lookup would
    /// miss.
    /// </summary>
    private static System.Reflection.FieldInfo[] KnownSummonFieldList(Type exactType)
    {
        // Include Unity's serializable private/protected fields, not just
        // public ones, while still stopping at the native Unity hierarchy.
        var fields = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
        for (var current = exactType; current != null && current != typeof(UnityEngine.Object) && current != typeof(object); current = current.BaseType)
            fields.AddRange(current.GetFields(System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                .Where(f => f.IsPublic || f.IsDefined(typeof(UnityEngine.SerializeField), false) ||
                    f.GetCustomAttributesData().Any(a => a.AttributeType.Assembly == typeof(UnityEngine.SerializeField).Assembly &&
                    a.AttributeType.FullName == "UnityEngine.SerializeReference")));
        // Sorting ordinally by declaring type and then by name makes the output order independent
        // of reflection enumeration order, so equal definitions serialize identically.
        return fields.OrderBy(f => f.DeclaringType.FullName, StringComparer.Ordinal)
            .ThenBy(f => f.Name, StringComparer.Ordinal).ToArray();
    }

    // Listed per declaring type. A name on an unrelated mod's own class proves
    // nothing about the native fields of the same name.
    private static bool KnownSummonRuntimeField(System.Reflection.FieldInfo field)
    {
        // Matching is on DeclaringType, so a Humanoid still excludes the event fields it inherits
        // from Character.
        var owner = field.DeclaringType;
        if (owner == typeof(Character)) return field.Name == "m_onDamaged" ||
            field.Name == "m_onDeath" || field.Name == "m_onDeathAnim" ||
            field.Name == "m_onLevelSet" || field.Name == "m_onLand";
        if (owner == typeof(BaseAI)) return field.Name == "m_onBecameAggravated";
        if (owner == typeof(MonsterAI)) return field.Name == "m_onConsumedItem";
        if (owner == typeof(ItemDrop)) return field.Name == "m_onDrop";
        if (owner == typeof(Ragdoll)) return field.Name == "m_onDestroyed";
        if (owner == typeof(WeakSpot)) return field.Name == "m_collider"; // mutable physics bridge
        if (owner == typeof(CharacterAnimEvent.Foot)) return field.Name == "m_ikWeight" ||
            field.Name == "m_plantPosition" || field.Name == "m_plantNormal" || field.Name == "m_isPlanted";
        return owner == typeof(ItemDrop.ItemData) && (field.Name == "m_gridPos" ||
            field.Name == "m_equipped" || field.Name == "m_lastAttackTime" || field.Name == "m_lastProjectile");
    }

    /// <summary>
    /// The fields of any object with more than 512 collected fields are replaced by a single
    /// incomplete marker. Keys are "DeclaringType.FullName::name", so a base and a derived field
    /// with the same name do not collide. Special cases are checked in order: runtime exclusions,
    /// the ItemDrop template item, components with live ZDOs, and custom item data. Everything else
    /// goes to KnownVisit at the caller's depth, because callers pass an already incremented depth.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject KnownSummonFields(object value,
        KnownProjectionContext context, int depth)
    {
        var fields = KnownSummonFieldList(value.GetType());
        if (fields.Length > 512) return KnownIncomplete(context, "definition_field_limit");
        var row = new Newtonsoft.Json.Linq.JObject();
        foreach (var field in fields)
        {
            if (context.Stopped)
            {
                // When the budget runs out, the remaining fields are omitted and an "unsupported"
                // key records why.
                row["unsupported"] = KnownIncomplete(context, "definition_budget_exhausted");
                break;
            }
            var name = field.DeclaringType.FullName + "::" + field.Name;
            if (KnownSummonRuntimeField(field))
            {
                row[name] = new Newtonsoft.Json.Linq.JObject { ["scope"] = "runtime_instance_state_excluded" };
                continue;
            }
            // The value is read only after the runtime-exclusion check, so excluded fields are
            // never touched.
            var fieldValue = field.GetValue(value);
            if (field.DeclaringType == typeof(ItemDrop) && field.Name == "m_itemData")
            { row[name] = fieldValue is ItemDrop.ItemData item ?
                KnownTemplateItemData(item, context, depth) : KnownIncomplete(context, "missing_template_item_definition"); continue; }
            if (fieldValue is UnityEngine.Component graphComponent && !KnownDefinitionOnly(graphComponent, context))
            { row[name] = KnownIncomplete(context, "live_network_definition_reference"); continue; }
            // Only an empty dictionary of the exact expected type is accepted;
            // any stored metadata needs a typed projection first.
            if (field.DeclaringType == typeof(ItemDrop.ItemData) && field.Name == "m_customData")
            { row[name] = field.FieldType != typeof(System.Collections.Generic.Dictionary<string, string>) ||
                !(fieldValue is System.Collections.Generic.Dictionary<string, string> metadata) ? KnownIncomplete(context, "changed_template_custom_data") :
                metadata.Count != 0 ? KnownIncomplete(context, "template_item_metadata_requires_typed_projection") :
                new Newtonsoft.Json.Linq.JObject { ["scope"] = "empty_template_item_metadata" }; continue; }
            row[name] = KnownVisit(fieldValue, field.FieldType, context, depth);
        }
        return row;
    }

    /// <summary>
    /// Each call uses a new context, so object ids restart at 1 for every definition. The listed
    /// exception types, including the InvalidOperationException thrown by the checks below, turn
    /// into a failure marker. Any other exception propagates. complete is read after either path.
    /// </summary>
    private static Newtonsoft.Json.Linq.JToken TypedSummonDefinition(
        ItemDrop.ItemData donor, out bool complete, bool scoped = false,
        bool residentReferences = false)
    {
        var context = new KnownProjectionContext { Scoped = scoped, ResidentReferences = residentReferences };
        Newtonsoft.Json.Linq.JToken result;
        try { result = KnownFinish(KnownSummonDefinition(donor, context), context); }
        catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException ||
            ex is System.Reflection.TargetInvocationException || ex is UnityEngine.MissingReferenceException ||
            ex is NotSupportedException || ex is OverflowException)
        { result = KnownIncomplete(context, "pov_summon_definition_read_failed"); }
        complete = context.Complete;
        return result;
    }

    private static Newtonsoft.Json.Linq.JToken KnownSummonDefinition(
        ItemDrop.ItemData donor, KnownProjectionContext context)
    {
        // In scoped mode the prefab name must satisfy MarketplaceDonorScopePolicy.Prefab.
        // Otherwise it only has to pass the codec's Id check with a limit of 128.
        if (donor?.m_shared == null || donor.m_dropPrefab == null ||
            (context.Scoped ? !Core.MarketplaceDonorScopePolicy.Prefab(donor.m_dropPrefab.name) : !MarketplaceItemsCodec.Id(donor.m_dropPrefab.name, 128)))
            return KnownIncomplete(context, "missing_summon_donor");
        var prefab = donor.m_dropPrefab.name;
        var starterStaves = typeof(PassiveTree.StarterStaves);
        const System.Reflection.BindingFlags declared = System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
        // Exactly one of the three pinned tables may hold the donor.
        var pov = KnownSummonRow(starterStaves, "Calls", "Call", prefab);
        var vanilla = KnownSummonRow(starterStaves, "VanillaCalls", "VanillaCall", prefab);
        var rung = KnownSummonRow(starterStaves, "rungs", "Rung", prefab);
        // No match means the donor is not a summon item and yields plain JSON null. A match in
        // more than one table throws, and TypedSummonDefinition turns that into the read-failed
        // marker.
        var count = (pov != null ? 1 : 0) + (vanilla != null ? 1 : 0) + (rung != null ? 1 : 0);
        if (count == 0) return Newtonsoft.Json.Linq.JValue.CreateNull();
        if (count != 1) throw new InvalidOperationException("Ambiguous pinned summon definition.");
        // The setting must be a public static ConfigEntry<bool>. A null entry reads as vanilla
        // mode off, while an entry of any derived type throws.
        var modeField = starterStaves.GetField("VanillaSummonsSetting", System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
        if (modeField == null || modeField.FieldType != typeof(BepInEx.Configuration.ConfigEntry<bool>))
            throw new InvalidOperationException("Changed summon mode setting.");
        var modeReference = modeField.GetValue(null);
        if (modeReference != null && modeReference.GetType() != typeof(BepInEx.Configuration.ConfigEntry<bool>))
            throw new InvalidOperationException("Changed summon mode value.");
        var modeEntry = modeReference as BepInEx.Configuration.ConfigEntry<bool>;
        var vanillaMode = modeEntry != null && modeEntry.Value;
        var row = pov ?? vanilla ?? rung;
        // Worked cases. A vanilla row with vanilla mode off sets poVSummon and poweredSummon, so
        // the reserve, health and damage knobs are all read. With vanilla mode on, none are read.
        // A rung row with Spawn 2.5 sets staffSpawn and poweredSummon but not poVSummon, so it has
        // no reserve knob.
        var poVSummon = pov != null || (vanilla != null && !vanillaMode);
        // Short-circuiting means KnownSummonSingle runs only for rung rows, so pov and vanilla
        // rows need no Spawn field.
        var staffSpawn = rung != null && KnownSummonSingle(row, "Spawn") > 0f;
        var poweredSummon = (vanilla != null && !vanillaMode) || staffSpawn;
        // A minion sacrifice also needs a non-empty attack animation on the donor's shared data.
        var spawnsMinion = (pov != null || (vanilla != null && !vanillaMode)) &&
            !string.IsNullOrEmpty(donor.m_shared.m_attack?.m_attackAnimation);
        var knobs = new Newtonsoft.Json.Linq.JObject();
        if (poVSummon) knobs["reserve"] = KnownSummonKnob("summon.reserve." + prefab, context);
        if (poweredSummon)
        {
            knobs["health"] = KnownSummonKnob("summon.power-health." + prefab, context);
            knobs["damage"] = KnownSummonKnob("summon.power-damage." + prefab, context);
        }
        // volleyStaves must be a readonly static HashSet<string>. Any other shape throws rather
        // than guessing membership.
        var volleyField = starterStaves.GetField("volleyStaves", declared | System.Reflection.BindingFlags.Static);
        if (volleyField == null || !volleyField.IsInitOnly || volleyField.FieldType != typeof(System.Collections.Generic.HashSet<string>) ||
            !(volleyField.GetValue(null) is System.Collections.Generic.HashSet<string> volleyPrefabs))
            throw new InvalidOperationException("Changed staff volley registry.");
        // vanillaMode is null for pov and rung rows. sacrificeProvider is null unless spawnsMinion
        // is set, so KnownSacrificeProvider, which can throw, runs only when it is needed.
        var call = new Newtonsoft.Json.Linq.JObject
        {
            ["kind"] = pov != null ? "pov-call" : vanilla != null ? "native-call" : "staff-rung",
            ["definition"] = KnownSummonFields(row, context, 1),
            ["vanillaMode"] = vanilla == null ? (Newtonsoft.Json.Linq.JToken)null : vanillaMode,
            ["poVControlsSummon"] = poVSummon || staffSpawn,
            ["minionSacrifice"] = spawnsMinion,
            ["volleyTerminatesLoop"] = volleyPrefabs.Contains(prefab),
            ["knobs"] = knobs,
            ["sacrificeProvider"] = spawnsMinion ? KnownSacrificeProvider() : null
        };
        if (pov != null)
        {
            // A pov row must expose a public string Thrall that passes the Id check. If ZNetScene
            // is absent or the prefab is not registered, the result is an incomplete marker, not
            // an exception.
            var thrall = row.GetType().GetField("Thrall",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly)?.GetValue(row) as string;
            if (thrall == null || !MarketplaceItemsCodec.Id(thrall, 128))
                throw new InvalidOperationException("Changed summon thrall link.");
            var prefabTemplate = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(thrall);
            call["thrallDefinition"] = prefabTemplate == null ?
                KnownIncomplete(context, "missing_registered_summon_thrall") :
                KnownVisit(prefabTemplate, typeof(UnityEngine.GameObject), context, 1);
        }
        return call;
    }

    // Accept only the exact private array of the pinned row type; every row
    // needs a unique valid Id.
    private static object KnownSummonRow(Type owner, string fieldName, string nestedName, string prefab)
    {
        const System.Reflection.BindingFlags declared = System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
        var rowType = owner.GetNestedType(nestedName, System.Reflection.BindingFlags.NonPublic);
        var rows = owner.GetField(fieldName, declared);
        if (rowType == null || rowType.Assembly != owner.Assembly || rowType.DeclaringType != owner ||
            rows == null || !rows.IsInitOnly || !rows.FieldType.IsArray ||
            rows.FieldType.GetArrayRank() != 1 || rows.FieldType.GetElementType() != rowType ||
            !(rows.GetValue(null) is Array typedRows) || typedRows.Length > 16)
            throw new InvalidOperationException("Changed pinned summon definition array.");
        var idField = rowType.GetField("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
        if (idField == null || idField.FieldType != typeof(string)) throw new InvalidOperationException("Changed summon ID field.");
        object found = null;
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var row in typedRows)
        {
            if (row == null || row.GetType() != rowType ||
                !(idField.GetValue(row) is string id) || !MarketplaceItemsCodec.Id(id, 128) || !ids.Add(id))
                throw new InvalidOperationException("Ambiguous pinned summon row.");
            if (id == prefab) found = row;
        }
        return found;
    }

    /// <summary>
    /// Reads a public instance float field, which must be finite and no larger than 1e9 in
    /// magnitude. Anything else throws.
    /// </summary>
    private static float KnownSummonSingle(object row, string name)
    {
        var field = row.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
        if (field == null || field.FieldType != typeof(float) || !(field.GetValue(row) is float value) ||
            !float.IsFinite(value) || System.Math.Abs(value) > 1e9f)
            throw new InvalidOperationException("Changed summon scalar.");
        return value;
    }

    // Both dictionaries are private static Tunables tables.
    private static Newtonsoft.Json.Linq.JToken KnownSummonKnob(string id, KnownProjectionContext context)
    {
        // Unlike the table readers above, any schema mismatch here yields an incomplete marker
        // instead of throwing. The knob must be exactly of type Knob, and its Id must equal its
        // dictionary key. byId must be readonly, but edits need not be.
        var owner = typeof(PassiveTree.Tunables);
        const System.Reflection.BindingFlags declared = System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
        var byId = owner.GetField("byId", declared);
        var edits = owner.GetField("edits", declared);
        if (byId == null || !byId.IsInitOnly || byId.FieldType != typeof(System.Collections.Generic.Dictionary<string, PassiveTree.Tunables.Knob>) ||
            !(byId.GetValue(null) is System.Collections.Generic.Dictionary<string, PassiveTree.Tunables.Knob> knobs) ||
            edits == null || edits.FieldType != typeof(System.Collections.Generic.Dictionary<string, float>) ||
            !(edits.GetValue(null) is System.Collections.Generic.Dictionary<string, float> values) ||
            !knobs.TryGetValue(id, out var knob) || knob == null || knob.GetType() != typeof(PassiveTree.Tunables.Knob) || knob.Id != id)
            return KnownIncomplete(context, "missing_registered_summon_knob");
        // An edit overrides Base. For example, with no edit and Base 1.5, edited is false and
        // valueBits equals baseBits.
        var edited = values.TryGetValue(id, out var value);
        if (!edited) value = knob.Base;
        return new Newtonsoft.Json.Linq.JObject { ["id"] = id, ["baseBits"] = KnownFloat(knob.Base, context), ["edited"] = edited, ["valueBits"] = KnownFloat(value, context) };
    }

    // Only the exact provider type is accepted; its three delegates are
    // recorded as implicit bindings.
    private static Newtonsoft.Json.Linq.JToken KnownSacrificeProvider()
    {
        // This takes no context, so a changed provider throws and is caught by
        // TypedSummonDefinition. The provider Id is limited to 64 characters.
        var provider = PassiveTree.MinionSacrifice.Provider;
        if (provider == null || provider.GetType() != typeof(PassiveTree.AltAttacks.Provider) ||
            !MarketplaceItemsCodec.Id(provider.Id, 64)) throw new InvalidOperationException("Changed sacrifice provider.");
        return new Newtonsoft.Json.Linq.JObject
        {
            ["id"] = provider.Id,
            ["applies"] = TypedImplicitDelegate(provider.Applies, false),
            ["make"] = TypedImplicitDelegate(provider.Make, false),
            ["name"] = TypedImplicitDelegate(provider.Name, false)
        };
    }
}
