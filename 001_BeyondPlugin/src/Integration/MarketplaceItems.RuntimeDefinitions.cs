/*
 * Builds JSON projections and admission checks for marketplace items from live game state.
 * TypedRuntimeDefinitions reflects into private static tables on PassiveTree.WeaponProcs and
 * PassiveTree.StarterStaves. It checks each field's exact declared shape before reading a donor's
 * proc chances and blast divisor as float bit patterns, and any mismatch throws the shared
 * RuntimeDefinitionShape exception. KnownScopedReference and ScopedVisualTree sort Unity objects
 * into appearance-only references by walking GameObject hierarchies under node and cost budgets
 * held in a KnownProjectionContext, and they memoize results per root. TryTypedShape616 and its
 * callers parse affix "shape" objects against the current 616 profile, and the socket methods
 * decode stored socket data into display strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Returns an object with "weaponProcs" (chain and immobilize chances for the donor's
        /// shared data) and "sparkBlast". The scoped flag chooses which donor-name check admits the
        /// prefab, and a rejected donor throws rather than returning null.
        /// </summary>
        private static JObject TypedRuntimeDefinitions(ItemDrop.ItemData donor, bool scoped = false)
        {
            if (donor?.m_shared == null || donor.m_dropPrefab == null || !(scoped ? MarketplaceDonorScopePolicy.Prefab(donor.m_dropPrefab.name) : MarketplaceItemsCodec.Id(donor.m_dropPrefab.name, 128))) throw new InvalidOperationException("A canonical marketplace donor is required for runtime definitions.");
            string donorName = donor.m_dropPrefab.name;
            Type procType = typeof(PassiveTree.WeaponProcs);
            // Chances must be a non-enum struct declared directly on WeaponProcs in the same
            // assembly. Otherwise the name-based field reads below could bind to some other
            // layout.
            Type chancesType = procType.GetNestedType("Chances", BindingFlags.NonPublic);
            if (chancesType == null || !chancesType.IsValueType || chancesType.IsEnum || chancesType.DeclaringType != procType || chancesType.Assembly != procType.Assembly) throw RuntimeDefinitionShape();
            // All declared instance fields are collected, public and non-public, so the later
            // check can require that Primary and Secondary are the only two fields.
            FieldInfo[] chancesFields = chancesType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            FieldInfo primary = chancesType.GetField("Primary", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly), secondary = chancesType.GetField("Secondary", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

            // Reads the donor's entry from the private static dictionary fieldName, which must be
            // keyed by SharedData with Chances values. Its runtime type must equal the declared
            // type exactly. A missing key gives JSON null, not an error. With clampOne set, both
            // chances must lie in [0,1]; without it, in [0,1e9].
            JToken ReadChances(string fieldName, bool clampOne)
            {
                FieldInfo holder = RuntimeDefinitionField(procType, fieldName);
                Type fieldType = holder.FieldType;
                if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(Dictionary<,>)) throw RuntimeDefinitionShape();
                Type[] args = fieldType.GetGenericArguments();
                if (args.Length != 2 || args[0] != typeof(ItemDrop.ItemData.SharedData) || args[1] != chancesType || !(holder.GetValue(null) is System.Collections.IDictionary table) || table.GetType() != fieldType) throw RuntimeDefinitionShape();
                if (!table.Contains(donor.m_shared)) return JValue.CreateNull();
                if (!(table[donor.m_shared] is object c) || c.GetType() != chancesType || !(primary.GetValue(c) is float first) || !(secondary.GetValue(c) is float second)) throw RuntimeDefinitionShape();
                return new JObject { ["primaryBits"] = RuntimeDefinitionFloat(first, clampOne), ["secondaryBits"] = RuntimeDefinitionFloat(second, clampOne) };
            }
            // This runs before ReadChances is first called in the returned object, so the captured
            // primary and secondary fields are already known to be non-null floats when read.
            if (chancesFields.Length != 2 || primary == null || secondary == null || primary.FieldType != typeof(float) || secondary.FieldType != typeof(float)) throw RuntimeDefinitionShape();
            FieldInfo divisorHolder = RuntimeDefinitionField(typeof(PassiveTree.StarterStaves), "blastDivisors");
            // The divisor table must be exactly a Dictionary<string,float> at runtime, not a
            // derived type, and it is keyed by the donor's prefab name.
            if (divisorHolder.FieldType != typeof(Dictionary<string, float>) || !(divisorHolder.GetValue(null) is Dictionary<string, float> divisors) || divisors.GetType() != divisorHolder.FieldType) throw RuntimeDefinitionShape();
            bool registered = divisors.TryGetValue(donorName, out float divisor);
            JToken sparkBlast = JValue.CreateNull();
            // A registered divisor is used as stored. For an unregistered "PT_StaffSpark" the
            // divisor falls back to 5 with registered=false. Every other unregistered donor leaves
            // sparkBlast null.
            if (registered || donorName == "PT_StaffSpark")
            {
                if (!registered) divisor = 5f;
                // Converting first makes NaN, infinite, negative and over-1e9 divisors throw. The
                // next line also rejects a stored zero, which passes the range check.
                uint bits = RuntimeDefinitionFloat(divisor, false);
                if (divisor <= 0f) throw RuntimeDefinitionShape();
                sparkBlast = new JObject { ["registered"] = registered, ["divisorBits"] = bits };
            }
            return new JObject
            {
                ["weaponProcs"] = new JObject { ["chain"] = ReadChances("chain", false), ["immobilize"] = ReadChances("immobilize", true) },
                ["sparkBlast"] = sparkBlast
            };
        }

        /// <summary>
        /// Finds a static non-public field declared on owner itself and requires it to be private,
        /// static and readonly. A missing field or any other modifier throws the shape exception.
        /// </summary>
        private static FieldInfo RuntimeDefinitionField(Type owner, string name)
        {
            FieldInfo field = owner.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field == null || field.DeclaringType != owner || !field.IsPrivate || !field.IsStatic || !field.IsInitOnly) throw RuntimeDefinitionShape();
            return field;
        }

        /// <summary>
        /// Checks that the value is finite and falls within [0,1] with clampOne, or [0,1e9] without
        /// it, then returns its raw bit pattern through MarketplaceItemsCodec.Bits. Example: 0.25f
        /// with clampOne passes, while 1.5f throws.
        /// </summary>
        private static uint RuntimeDefinitionFloat(float value, bool clampOne)
        {
            if (!float.IsFinite(value) || value < 0f || value > (clampOne ? 1f : 1e9f)) throw RuntimeDefinitionShape();
            return MarketplaceItemsCodec.Bits(value);
        }

        /// <summary>
        /// One factory serves every layout and value check in this file, so a caller sees the same
        /// message for any mismatch.
        /// </summary>
        private static InvalidOperationException RuntimeDefinitionShape()
            => new("The pinned PoV item runtime-definition layout or value requires review.");

        /// <summary>
        /// Nested '+' separators become '/', arrays append "[]" to their element name, and generic
        /// arguments recurse inside angle brackets. Example: Dictionary&lt;string,float[]&gt;
        /// becomes "System.Collections.Generic.Dictionary`2&lt;System.String,System.Single[]&gt;".
        /// </summary>
        private static string ScopedType(Type type)
            => type.IsArray ? ScopedType(type.GetElementType()) + "[]" : type.IsGenericType ? type.GetGenericTypeDefinition().FullName.Replace('+', '/') + "<" + string.Join(",", type.GetGenericArguments().Select(ScopedType)) + ">" : type.FullName.Replace('+', '/');

        /// <summary>
        /// The record names only the object's type and its module version id, as 32 hex digits in
        /// "N" format, with appearanceVerified false. No asset content is read.
        /// </summary>
        private static JToken ScopedAppearance(UnityEngine.Object value, KnownProjectionContext context)
            => new JObject { ["scope"] = "pov616-scoped-donor-v1", ["role"] = "screened_local_appearance_reference", ["type"] = KnownText(value.GetType().FullName, context), ["module"] = value.GetType().Module.ModuleVersionId.ToString("N"), ["appearanceVerified"] = false };

        /// <summary>
        /// Returns true with result set when this method handles the value. The listed asset types
        /// always become appearance references. A GameObject becomes one only when its tree is
        /// wholly visual (1), becomes an incomplete row when a limit stopped the walk (-1), and
        /// returns false for an unsupported tree (0). Any other type returns false with result
        /// null.
        /// </summary>
        private static bool KnownScopedReference(UnityEngine.Object value, KnownProjectionContext context, int depth, out JToken result)
        {
            result = JValue.CreateNull();
            Type type = value.GetType();
            if (type == typeof(Sprite) || type == typeof(Texture2D) || type == typeof(Material) || type == typeof(Shader) || type == typeof(Mesh) || type == typeof(AudioClip))
            {
                result = ScopedAppearance(value, context);
                return true;
            }
            if (type != typeof(GameObject)) return false;
            int tree = ScopedVisualTree((GameObject)value, context, depth);
            if (tree == 1) { result = ScopedAppearance(value, context); return true; }
            if (tree < 0) { result = new JObject { ["type"] = KnownText(type.FullName, context), ["incomplete"] = KnownIncomplete(context, "appearance_reference_requires_gameplay_review") }; return true; }
            return false;
        }

        /// <summary>
        /// Walks the hierarchy depth-first with an explicit stack. It returns 1 for a purely visual
        /// tree, 0 for a tree with an unsupported component or outside reference, and -1 when a
        /// limit ends the walk. Only 0 and 1 are cached, because the -1 paths return before the
        /// cache write.
        /// </summary>
        private static int ScopedVisualTree(GameObject root, KnownProjectionContext context, int depth)
        {
            if (context.VisualReferences.TryGetValue(root, out int memoized)) return memoized;
            var objects = new List<GameObject>();
            var pending = new Stack<(GameObject Object, int Depth)>();
            pending.Push((root, depth));
            bool unsupported = false;
            while (pending.Count != 0)
            {
                // The node count is shared through the context across every walk and capped at
                // 1024. Depth counts from the caller's depth and is capped at 16. Once Stopped is
                // set, each later uncached root fails on its first node.
                var node = pending.Pop(); if (context.Stopped || ++context.Nodes > 1024 || node.Depth > 16) { context.Stopped = true; KnownIncomplete(context, "appearance_graph_budget_exhausted"); return -1; }
                // Each visited object charges 32 cost units through KnownCharge, which may set
                // Stopped and end the walk here.
                KnownCharge(context, 32); if (context.Stopped) return -1;
                // More than 128 components or children on one object yields -1 but does not set
                // Stopped, so other roots can still be walked.
                Component[] components = node.Object.GetComponents<Component>(); if (components.Length > 128 || node.Object.transform.childCount > 128) { KnownIncomplete(context, "appearance_hierarchy_width_limit"); return -1; }
                objects.Add(node.Object); foreach (Component component in components)
                {
                    // Components count toward the same shared 1024-node budget as objects.
                    if (++context.Nodes > 1024) { context.Stopped = true; KnownIncomplete(context, "appearance_graph_node_limit"); return -1; }
                    // A null component, such as a missing script, makes the result incomplete (-1)
                    // rather than merely unsupported (0).
                    if (component == null) { KnownIncomplete(context, "missing_appearance_component_script"); return -1; }
                    // An unsupported component does not end the walk. The rest of the tree is
                    // still visited, so a budget or missing-script failure later on still yields
                    // -1 instead of 0.
                    if (!ScopedVisualComponent(component)) unsupported = true;
                }
                // Children are pushed in reverse order so they pop in index order.
                for (int child = node.Object.transform.childCount - 1; child >= 0; child--) pending.Push((node.Object.transform.GetChild(child).gameObject, node.Depth + 1));
            }
            // This second phase runs only when every component passed. Renderers named by LOD
            // groups and particle sub-emitters must lie inside the tree just walked.
            if (!unsupported)
            {
                var tree = new HashSet<GameObject>(objects);
                foreach (GameObject value in objects)
                {
                    foreach (LODGroup group in value.GetComponents<LODGroup>())
                    {
                        // Each break leaves only the innermost loop, so later groups and objects
                        // are still scanned and still charged to the budget.
                        LOD[] lods = group.GetLODs(); if (lods.Length > 128) { unsupported = true; break; }
                        foreach (LOD lod in lods)
                        {
                            if (!ScopedReferenceBudget(context)) return -1;
                            if (lod.renderers == null || lod.renderers.Length > 128) { unsupported = true; break; }
                            // Every LOD and every renderer costs one budget step. A null renderer,
                            // or one on an object outside the walked tree, marks the tree
                            // unsupported.
                            foreach (Renderer renderer in lod.renderers) { if (!ScopedReferenceBudget(context)) return -1; if (renderer == null || !tree.Contains(renderer.gameObject)) { unsupported = true; break; } }
                        }
                    }
                }
                foreach (GameObject value in objects)
                {
                    foreach (ParticleSystem system in value.GetComponents<ParticleSystem>())
                    {
                        // The particle modules are struct handles, read here into locals.
                        ParticleSystem.CollisionModule collision = system.collision; ParticleSystem.TriggerModule trigger = system.trigger; ParticleSystem.MainModule main = system.main; ParticleSystem.SubEmittersModule events = system.subEmitters;
                        // An enabled collision or trigger module, a Callback stop action, or more
                        // than 128 sub-emitters each mark the system unsupported.
                        if (collision.enabled || trigger.enabled || main.stopAction == ParticleSystemStopAction.Callback || events.subEmittersCount > 128) { unsupported = true; break; }
                        // Sub-emitters are checked only when the module is enabled. Each one must
                        // be non-null and sit on an object inside the tree.
                        if (events.enabled) for (int i = 0; i < events.subEmittersCount; i++) { if (!ScopedReferenceBudget(context)) return -1; ParticleSystem child = events.GetSubEmitterSystem(i); if (child == null || !tree.Contains(child.gameObject)) { unsupported = true; break; } }
                    }
                }
            }
            // The 0 or 1 result is memoized per root so repeat references skip the walk.
            int result = unsupported ? 0 : 1; context.VisualReferences[root] = result; return result;
        }

        /// <summary>
        /// Performs one budget step. It increments the shared node count, stops at 1024, and
        /// charges 32 units. It returns false when the caller must end with -1.
        /// </summary>
        private static bool ScopedReferenceBudget(KnownProjectionContext context)
        {
            if (++context.Nodes > 1024) { context.Stopped = true; KnownIncomplete(context, "appearance_graph_node_limit"); return false; }
            KnownCharge(context, 32); return !context.Stopped;
        }

        /// <summary>
        /// Unity's built-in hierarchy, render, audio, light and particle components pass by exact
        /// type, so subclasses do not. Types outside the ItemDrop assembly fail. Inside it,
        /// TimedDestruction passes only without a ZNetView and ZSFX only when ScopedAudioCallbacks
        /// accepts it. Other types are left to MarketplaceDonorScopePolicy.NativeVisual.
        /// </summary>
        private static bool ScopedVisualComponent(Component component)
        {
            Type type = component.GetType();
            if (type == typeof(Transform) || type == typeof(MeshRenderer) || type == typeof(SkinnedMeshRenderer) || type == typeof(LineRenderer) || type == typeof(TrailRenderer) || type == typeof(SpriteRenderer) || type == typeof(ParticleSystemRenderer) || type == typeof(MeshFilter) || type == typeof(AudioSource) || type == typeof(Light) || type == typeof(ParticleSystem) || type == typeof(LODGroup)) return true;
            if (type.Assembly != typeof(ItemDrop).Assembly) return false;
            if (type == typeof(TimedDestruction)) return component.GetComponent<ZNetView>() == null;
            if (type == typeof(ZSFX)) return ScopedAudioCallbacks((ZSFX)component);
            return MarketplaceDonorScopePolicy.NativeVisual(type.FullName ?? "");
        }

        /// <summary>
        /// Handles game-assembly types that NativeVisual accepts and returns false for every other
        /// type. A value that is not a component, fails KnownDefinitionOnly, or is a ZSFX with
        /// unaccepted callbacks gets an incomplete marker. Otherwise the row gets its enabled flag
        /// and its fields read one level deeper.
        /// </summary>
        private static bool KnownScopedVisualDefinition(UnityEngine.Object value, JObject row, KnownProjectionContext context, int depth)
        {
            Type type = value.GetType();
            if (type.Assembly != typeof(ItemDrop).Assembly || !MarketplaceDonorScopePolicy.NativeVisual(type.FullName ?? "")) return false;
            if (!(value is Component component) || !KnownDefinitionOnly(component, context) || (type == typeof(ZSFX) && !ScopedAudioCallbacks((ZSFX)value))) { row["incomplete"] = KnownIncomplete(context, "unreviewed_visual_helper_context"); return true; }
            row["scope"] = "native_visual_helper_configuration_in_gameplay_graph"; row["enabled"] = ((Behaviour)value).enabled; row["fields"] = KnownFields(value, context, depth + 1); return true;
        }

        /// <summary>
        /// Accepts a ZSFX only when its private OnDestroyingSfx field has the expected type and
        /// metadata token and holds a delegate. That delegate must contain between one and eight
        /// callbacks, and each must match a fixed identity.
        /// </summary>
        private static bool ScopedAudioCallbacks(ZSFX sound)
        {
            FieldInfo field = typeof(ZSFX).GetField("OnDestroyingSfx", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field?.FieldType != typeof(Action<ZSFX>) || field.MetadataToken != 0x40009AD || !(field.GetValue(sound) is Action<ZSFX> actions)) return false;
            // A null delegate already fails the pattern above. Here the invocation list must hold
            // from 1 to 8 entries.
            Delegate[] invocations = actions.GetInvocationList(); if (invocations.Length is < 1 or > 8) return false;
            foreach (Delegate invocation in invocations)
            {
                MethodInfo method = invocation.Method; ParameterInfo[] parameters = method.GetParameters();
                // Each callback must be an instance method in ItemDrop's module, return void and
                // take a single ZSFX.
                if (method.Module != typeof(ItemDrop).Module || method.IsStatic || method.ReturnType != typeof(void) || parameters.Length != 1 || parameters[0].ParameterType != typeof(ZSFX)) return false;
                // A callback on ZSFX+<>c is matched by token, name and declaring type, and its
                // target must be an instance of that type.
                if (method.MetadataToken == 0x6002631 && method.Name == "<.ctor>b__80_0" && method.DeclaringType?.FullName == "ZSFX+<>c" && invocation.Target?.GetType() == method.DeclaringType)
                {
                    FieldInfo singleton = method.DeclaringType.GetField("<>9", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    // The target must also be the very object stored in that class's static
                    // readonly <>9 field. Any other instance is rejected.
                    if (singleton != null && singleton.MetadataToken == 0x4002934 && singleton.IsInitOnly && singleton.FieldType == method.DeclaringType && singleton.GetValue(null) == invocation.Target) continue;
                    return false;
                }
                // Two AudioMan methods, matched by token and name, are also accepted when they are
                // bound to an AudioMan target.
                if (method.DeclaringType == typeof(AudioMan) && invocation.Target?.GetType() == typeof(AudioMan) && ((method.MetadataToken == 0x600154F && method.Name == "<UpdateLavaAmbientLoops>b__16_0") || (method.MetadataToken == 0x6001550 && method.Name == "<RegisterLoopingSound>b__34_0"))) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives only the yes-or-no outcome of TryTypedShape616 and discards the parsed shape.
        /// </summary>
        private static bool TypedShape616Allowed(JObject template)
            => TryTypedShape616(template, out _);

        /// <summary>
        /// Parses template["shape"] only while the typed profile is the Current616 instance,
        /// compared by reference. The four listed exception types become false, and any other
        /// exception propagates. MarketplaceAffixShape616Policy.Allows makes the final decision
        /// using the template's own "stat".
        /// </summary>
        private static bool TryTypedShape616(JObject template, out MarketplaceAffixShape result)
        {
            result = null;
            try
            {
                if (!ReferenceEquals(_typedProfile, MarketplaceCatalogueProfiles.Current616)
                    || !(template["shape"] is JObject shape))
                    return false;
                MarketplaceItemsCodec.Fields(shape, "stat", "form", "valueBits", "source", "from",
                                             "perBits", "count", "cooldownBits", "capBits", "subjects", "gates");
                MarketplaceItemsCodec.Int(shape["stat"], 0, int.MaxValue);
                // The form must lie between 0 and 3 inclusive.
                MarketplaceItemsCodec.Int(shape["form"], 0, 3);
                // valueBits must decode to a finite float. count may be a JSON integer or float,
                // and subjects and gates must be arrays of at most 8 entries.
                if (!MarketplaceItemsCodec.Finite(MarketplaceItemsCodec.UInt(shape["valueBits"]), false)
                    || (shape["count"]?.Type != JTokenType.Integer && shape["count"]?.Type != JTokenType.Float)
                    || !(shape["subjects"] is JArray subjects) || subjects.Count > 8
                    || !(shape["gates"] is JArray gates) || gates.Count > 8)
                    return false;
                // Unlike the other *Bits fields, which already arrive as uints, count is read as a
                // float and converted to bits. Example: count 3 becomes Bits(3f).
                float count = (float)shape["count"];
                var candidate = new MarketplaceAffixShape(
                    MarketplaceItemsCodec.Int(shape["source"], 0, int.MaxValue),
                    MarketplaceItemsCodec.Int(shape["from"], 0, int.MaxValue),
                    MarketplaceItemsCodec.UInt(shape["perBits"]),
                    MarketplaceItemsCodec.Bits(count),
                    MarketplaceItemsCodec.UInt(shape["cooldownBits"]),
                    MarketplaceItemsCodec.UInt(shape["capBits"]),
                    subjects.Select(s => MarketplaceItemsCodec.Int(s, 0, int.MaxValue)).ToArray(),
                    gates.Select(g =>
                    {
                        // A gate that is not an object throws through MarketplaceItemsCodec.Bad()
                        // while the array is being built.
                        if (!(g is JObject gate))
                            throw MarketplaceItemsCodec.Bad();
                        MarketplaceItemsCodec.Fields(gate, "when", "thresholdBits", "after", "over");
                        return new MarketplaceAffixShapeGate(MarketplaceItemsCodec.Int(gate["when"], 0, int.MaxValue),
                                                             MarketplaceItemsCodec.UInt(gate["thresholdBits"]),
                                                             MarketplaceItemsCodec.Int(gate["after"], 0, int.MaxValue),
                                                             MarketplaceItemsCodec.Int(gate["over"], 0, int.MaxValue));
                    }).ToArray());
                if (!MarketplaceAffixShape616Policy.Allows(MarketplaceItemsCodec.Int(template["stat"], 0, int.MaxValue), candidate))
                    return false;
                result = candidate;
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.IO.InvalidDataException or OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Schema-2 items map each affix definition id to an array aligned with that definition's
        /// "mods". Each entry holds the parsed shape where hasShape is true and null otherwise.
        /// Other schemas get an empty map. A missing definition, a missing mods array or a rejected
        /// shape throws. A repeated definition id makes Add throw.
        /// </summary>
        internal static IReadOnlyDictionary<string, MarketplaceAffixShape[]> ReviewedShapes(
            MarketplaceItemsItem item)
        {
            var result = new Dictionary<string, MarketplaceAffixShape[]>(
                StringComparer.Ordinal);
            if (item.Schema != 2)
                return new ReadOnlyDictionary<string, MarketplaceAffixShape[]>(result);
            // Admission runs first, so items that fail it throw before any shape is read.
            TypedAdmission(item);
            foreach (MarketplaceItemsAffix affix in item.Gear?.Affixes
                                                 ?? Array.Empty<MarketplaceItemsAffix>())
            {
                if (!_typedDefinitions.TryGetValue(affix.Definition, out JObject definition)
                    || !(definition["mods"] is JArray mods))
                    throw MarketplaceItemsCodec.Bad();
                var shapes = new MarketplaceAffixShape[mods.Count];
                for (int i = 0; i < mods.Count; i++)
                {
                    // Mod entries that are not objects are skipped and stay null.
                    // TypedShapes616Allowed rejects them instead.
                    if (!(mods[i] is JObject mod))
                        continue;
                    if ((bool?)mod["hasShape"] == true && !TryTypedShape616(mod, out shapes[i]))
                        throw MarketplaceItemsCodec.Bad();
                }
                result.Add(affix.Definition, shapes);
            }
            return new ReadOnlyDictionary<string, MarketplaceAffixShape[]>(result);
        }

        /// <summary>
        /// Non-throwing check over the same data. It returns false for a missing definition, a
        /// non-object mod or a rejected shape, and true when the item has no gear or affixes.
        /// </summary>
        private static bool TypedShapes616Allowed(MarketplaceItemsItem item)
        {
            foreach (MarketplaceItemsAffix affix in item.Gear?.Affixes
                                                 ?? Array.Empty<MarketplaceItemsAffix>())
            {
                if (!_typedDefinitions.TryGetValue(affix.Definition, out JObject definition)
                    || !(definition["mods"] is JArray mods))
                    return false;
                foreach (JToken token in mods)
                {
                    if (!(token is JObject mod))
                        return false;
                    if ((bool?)mod["hasShape"] == true
                        && !TypedShape616Allowed(mod))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Must run on the native thread, and the item must occupy its own backpack cell for owner.
        /// It returns empty when neither "pt.sockets" nor "pt.sigils" is stored. The stored text is
        /// capped at 36 and 4643 characters, and the live socket list at 36 non-null rows. Each
        /// decoded kind must map to the live kind at the same index.
        /// </summary>
        internal static string[] LocalSocketDescriptions(Player owner, ItemDrop.ItemData item)
        {
            NativeThread();
            if (item == null || !MarketplaceItemsLocalPreview.OwnedCell(owner, item, item.m_gridPos.x, item.m_gridPos.y))
                throw new InvalidOperationException("Select an item from the local backpack.");
            Dictionary<string, string> data = item.m_customData;
            if (data == null || (!data.ContainsKey("pt.sockets") && !data.ContainsKey("pt.sigils")))
                return Array.Empty<string>();
            // The presentation binding is required only after stored socket data is known to
            // exist.
            MarketplacePovPresentationBinding.Require("Marketplace socket previews",
                                                      "items.details");
            data.TryGetValue("pt.sockets", out string storedKinds);
            if ((storedKinds != null && storedKinds.Length > 36)
                || (data.TryGetValue("pt.sigils", out string stored)
                    && stored != null && stored.Length > 4643))
                throw new InvalidOperationException("Socket details exceed the supported local preview size.");
            IReadOnlyList<SocketInfo> live = Items.Sockets(item);
            if (live == null || live.Count > 36 || live.Any(row => row == null))
                throw new InvalidOperationException("Socket details exceed the supported local preview size.");
            // Stored kinds are decoded against the live sigils and the live socket count.
            if (!MarketplaceItemsSocketPreview.TryRead(storedKinds,
                    live.Select(row => row.Sigil).ToArray(), live.Count,
                    out MarketplaceItemsSocketPreview.Row[] decoded))
                throw new InvalidOperationException("This socket layout needs an additional read-only preview.");
            for (int i = 0; i < decoded.Length; i++)
                if (live[i].Kind != MarketplaceItemsSocketPreview.ApiKind(decoded[i].Kind))
                    throw new InvalidOperationException("The local socket reader differs from its inspected contract.");
            return SocketDescriptions(decoded, id =>
            {
                // A sigil is named only when SigilOf returns one whose Id equals the queried id.
                // Otherwise, or when ObjectDB or the prefab is absent, the fallback text is used.
                PassiveTree.Loot.ItemSockets.Sigil sigil = PassiveTree.Loot.ItemSockets.SigilOf(id);
                string name = sigil != null && sigil.Id == id
                    ? ObjectDB.instance?.GetItemPrefab(sigil.Id)?.GetComponent<ItemDrop>()
                        ?.m_itemData?.m_shared?.m_name
                    : null;
                // When no Localization instance exists, the raw shared name is returned instead.
                return name != null
                    ? Localization.instance?.Localize(name) ?? name
                    : L.Text("Unrecognized sigil");
            });
        }

        /// <summary>
        /// Marketplace variant. It runs Admission first and returns empty when the item has no
        /// socket state. It decodes the stored kinds and sigils with no live count to compare
        /// against, throws on a decode failure, and names sigils through ReferenceDisplayName.
        /// </summary>
        internal static string[] SocketDescriptions(MarketplaceItemsItem item)
        {
            Admission(item);
            MarketplaceItemsSocketsState sockets = item.State?.Sockets;
            if (sockets == null)
                return Array.Empty<string>();
            if (!MarketplaceItemsSocketPreview.TryRead(sockets.StoredKinds, sockets.Sigils, null,
                    out MarketplaceItemsSocketPreview.Row[] rows))
                throw MarketplaceItemsCodec.Bad();
            return SocketDescriptions(rows, ReferenceDisplayName);
        }
    }
}
