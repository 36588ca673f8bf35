/*
 * Projects a live game object graph into a JSON tree under a shared KnownProjectionContext that
 * caps node count, estimated size and depth, and tracks object identity. KnownVisit is the entry
 * point and dispatches on the runtime type: primitives and Unity structs become plain values,
 * while Unity objects go to KnownUnity and allow-listed managed types go to KnownManaged. Those
 * two recurse through KnownFields and KnownProperties, which call back into KnownVisit for every
 * member value. Anything outside a reviewed case is written as an explicit incomplete or
 * unsupported marker, so partial output stays visible to the consumer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Each call counts as one node and costs 32 estimated bytes before any type test, so even
        /// a null leaf uses budget. The declaredType argument is not read by any branch shown here;
        /// every decision uses the runtime type of value.
        /// </summary>
        private static JToken KnownVisit(object value, Type declaredType, KnownProjectionContext context, int depth)
        {
            // Once any branch has set Stopped, every later visit returns a marker immediately, so
            // siblings after the point of exhaustion are cut short as well.
            if (context.Stopped) return KnownIncomplete(context, "graph_budget_exhausted");
            // The counter is increased before the test, so the 1025th visit is the first one to
            // fail. That visit sets Stopped, which also ends the whole traversal.
            if (++context.Nodes > 1024) { context.Stopped = true; return KnownIncomplete(context, "graph_node_limit"); }
            // These 32 bytes per node alone reach only 32768 at the 1024-node limit. The 262144
            // cap can trip only when other code adds to EstimatedBytes, for example the 128
            // charged for each curve key.
            context.EstimatedBytes += 32;
            if (context.EstimatedBytes > 262144) { context.Stopped = true; return KnownIncomplete(context, "graph_byte_limit"); }
            // Unlike the node and byte budgets, exceeding the depth limit does not set Stopped.
            // Only the branch that is too deep is replaced, and shallower siblings keep being
            // visited.
            if (depth > 16) return KnownIncomplete(context, "graph_depth_limit");
            // Null is checked only after charging the node, so null fields still count toward both
            // budgets.
            if (value == null) return JValue.CreateNull();
            try
            {
                // Unity objects are tested first so the overloaded Unity null check and identity
                // tracking in KnownUnity apply before any struct or collection branch.
                if (value is UnityEngine.Object unity) return KnownUnity(unity, context, depth);
                if (value is string text) return new JValue(KnownText(text, context));
                if (value is bool b) return new JValue(b);
                if (value is float single) return KnownFloat(single, context);
                if (value is double number) return KnownDouble(number, context);
                var valueType = value.GetType();
                // Enums are written as their underlying integer. A ulong-backed value above
                // long.MaxValue makes Convert.ToInt64 throw OverflowException, which the filter
                // below turns into local_read_failed.
                if (valueType.IsEnum) return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                // Only these eight integer types pass through as raw numbers. char and decimal are
                // not listed, so they reach the unreviewed_managed_type fallback.
                if (value is int || value is uint || value is long || value is ulong || value is short || value is ushort || value is byte || value is sbyte)
                    return new JValue(value);
                // Float components go through KnownFloat while the Int vector components below are
                // written directly, because integer values need no float handling.
                if (value is Vector2 vector2) return new JArray(KnownFloat(vector2.x, context), KnownFloat(vector2.y, context));
                if (value is Vector2Int vector2Int) return new JArray(vector2Int.x, vector2Int.y);
                if (value is Vector3 vector3) return new JArray(KnownFloat(vector3.x, context), KnownFloat(vector3.y, context), KnownFloat(vector3.z, context));
                if (value is Vector3Int vector3Int) return new JArray(vector3Int.x, vector3Int.y, vector3Int.z);
                if (value is Quaternion quaternion) return new JArray(KnownFloat(quaternion.x, context), KnownFloat(quaternion.y, context), KnownFloat(quaternion.z, context), KnownFloat(quaternion.w, context));
                if (value is Color color) return new JArray(KnownFloat(color.r, context), KnownFloat(color.g, context), KnownFloat(color.b, context), KnownFloat(color.a, context));
                if (value is Color32 color32) return new JArray(color32.r, color32.g, color32.b, color32.a);
                if (value is LayerMask mask) return new JValue(mask.value);
                // The bounds members are routed through KnownVisit at depth + 1, so each one also
                // spends a node and 32 bytes, unlike the inlined vectors above.
                if (value is Bounds bounds) return new JObject { ["center"] = KnownVisit(bounds.center, typeof(Vector3), context, depth + 1), ["size"] = KnownVisit(bounds.size, typeof(Vector3), context, depth + 1) };
                if (value is Rect rect) return new JArray(KnownFloat(rect.x, context), KnownFloat(rect.y, context), KnownFloat(rect.width, context), KnownFloat(rect.height, context));
                if (value is AnimationCurve curve)
                {
                    // Both the reported length and the copied keys array are checked. Exceeding
                    // 128 on either one drops the whole curve to a single marker instead of a
                    // truncated list.
                    if (curve.length > 128) return KnownIncomplete(context, "curve_key_limit");
                    var keys = curve.keys;
                    if (keys.Length > 128) return KnownIncomplete(context, "curve_key_limit");
                    var curveKeys = new JArray();
                    foreach (var key in keys)
                    {
                        // Each key takes an extra node from the shared budget on top of the one
                        // for the curve. When the budget runs out, the array keeps the keys
                        // already written and ends with one marker.
                        if (context.Stopped || ++context.Nodes > 1024)
                        {
                            context.Stopped = true;
                            curveKeys.Add(KnownIncomplete(context, "curve_budget_exhausted"));
                            break;
                        }
                        // This charge is passed to KnownCharge once per key, before the key object
                        // is built.
                        KnownCharge(context, 128);
                        curveKeys.Add(new JObject
                        {
                            ["time"] = KnownFloat(key.time, context), ["value"] = KnownFloat(key.value, context),
                            ["inTangent"] = KnownFloat(key.inTangent, context), ["outTangent"] = KnownFloat(key.outTangent, context),
                            ["inWeight"] = KnownFloat(key.inWeight, context), ["outWeight"] = KnownFloat(key.outWeight, context),
                            ["weightedMode"] = (int)key.weightedMode
                        });
                    }
                    // Wrap modes and each key's weightedMode are written as their integer enum
                    // values.
                    return new JObject { ["preWrap"] = (int)curve.preWrapMode, ["postWrap"] = (int)curve.postWrapMode, ["keys"] = curveKeys };
                }
                // Delegate targets and bindings have identities, invocation lists and MethodInfo aliases.
                if (value is Delegate) return KnownIncomplete(context, "unreviewed_delegate");
                if (value is Array array)
                {
                    // Multi-dimensional arrays, and arrays of more than 128 elements, are rejected
                    // whole rather than truncated.
                    if (array.Rank != 1 || array.Length > 128) return KnownIncomplete(context, "array_limit");
                    var instances = new JArray();
                    foreach (var item in array)
                    {
                        if (context.Stopped) { instances.Add(KnownIncomplete(context, "array_budget_exhausted")); break; }
                        // Every element is visited at depth + 1. Its identity and budget handling
                        // is the same as for a field value.
                        instances.Add(KnownVisit(item, valueType.GetElementType(), context, depth + 1));
                    }
                    return instances;
                }
                // Only the closed List<T> type matches here. Other IList implementations, and
                // classes derived from List<T>, do not, and fall through to the later checks.
                if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>) && value is IList genericList)
                {
                    if (genericList.Count > 128) return KnownIncomplete(context, "list_limit");
                    var instances = new JArray();
                    foreach (var item in genericList)
                    {
                        if (context.Stopped) { instances.Add(KnownIncomplete(context, "list_budget_exhausted")); break; }
                        instances.Add(KnownVisit(item, valueType.GetGenericArguments()[0], context, depth + 1));
                    }
                    return instances;
                }
                // These equipment payloads are reviewed explicitly instead of relying on shape.
                if (valueType == typeof(ItemDrop.ItemData.SharedData) || valueType == typeof(Attack) || valueType == typeof(HitData.DamageTypes) || valueType == typeof(HitData.DamageModPair)
                    || valueType == typeof(EffectList) || valueType == typeof(EffectList.EffectData)
                    || valueType.Assembly == typeof(ItemDrop).Assembly && (valueType.FullName == "ItemDrop+ItemData+HelmetHairSettings"
                        || valueType.FullName == "ItemStand+OrientationSettings"))
                    return KnownManaged(value, valueType, context, depth);
                // Summon-related managed types get a separate chance before the generic fallback.
                // If KnownSummonManaged returns true, its output is used as it is.
                if (KnownSummonManaged(value, valueType, context, depth, out var summonValue)) return summonValue;
                // The fallback records the type name and module identity without reading any
                // fields, so unknown types cannot pull more of the graph into the output.
                return new JObject
                {
                    ["unsupported"] = "unreviewed_managed_type",
                    ["type"] = KnownText(valueType.FullName, context),
                    ["module"] = valueType.Module.ModuleVersionId.ToString("N"), ["incomplete"] = KnownIncomplete(context, "unreviewed_managed_type")
                };
            }
            // Native or numerically broken local objects are expected failures. Do not export a stack.
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is TargetInvocationException || exception is MissingReferenceException || exception is NotSupportedException || exception is OverflowException || exception is IOException)
            {
                // Only the exception's type name is kept. Any exception type not in this filter
                // propagates to the caller. Reads inside KnownManaged, KnownUnity or
                // KnownProperties that throw land here and replace the whole object being built.
                return new JObject { ["unsupported"] = "local_read_failed", ["errorType"] = exception.GetType().Name, ["incomplete"] = KnownIncomplete(context, "local_read_failed") };
            }
        }
        /// <summary>
        /// Projects one allow-listed managed object, either as a wrapper holding its sorted field
        /// map, or, for the scoped equipment contract case, as a compact values array.
        /// </summary>
        private static JToken KnownManaged(object value, Type type, KnownProjectionContext context, int depth)
        {
            // Only reference types join the identity map. Value types get no id and are written
            // out again wherever they appear.
            if (!type.IsValueType)
            {
                // The id is registered before the fields are visited, so a cycle back to this
                // object becomes a {"ref": id} entry instead of recursing again. Ids start at 1
                // because they are Count + 1 at insertion.
                if (context.Objects.TryGetValue(value, out var id)) return new JObject { ["ref"] = id };
                context.Objects.Add(value, context.Objects.Count + 1);
            }
            var wrapper = new JObject { ["type"] = KnownText(type.FullName, context), ["module"] = type.Module.ModuleVersionId.ToString("N") };
            // The id is read back from the map written just above, because this is the only place
            // the wrapper learns it.
            if (!type.IsValueType) wrapper["id"] = context.Objects[value];
            var fields = KnownFields(value, context, depth + 1);
            // Both the source and installed-target contracts are the ordered field-name lists, so keep that
            // proof out of a potentially large structured payload while retaining an exact semantic element.
            if (context.Scoped && context.Complete && (type == typeof(ItemDrop.ItemData.SharedData) || type == typeof(Attack)))
            {
                // A fixed contract string replaces the field map. The values array that follows
                // keeps each field's "value" in the sorted order from KnownFields and drops the
                // names.
                wrapper["fieldContract"] = "33d2d9b8a0e831577c3df5cfc43bcaedf56c80002ccd4a6ba6a4aca1cf77ab74";
                wrapper["values"] = new JArray(fields.Properties().Select(@field => @field.Value["value"].DeepClone()));
            }
            else wrapper["fields"] = fields;
            // Ranged attacks are flagged through KnownNoteContext whenever they carry a projectile
            // prefab or use bow draw. The output shape is the same either way.
            if (type == typeof(Attack) && (((Attack)value).m_attackProjectile != null || ((Attack)value).m_bowDraw))
                KnownNoteContext(context, "pov_ranged_attack_providers_and_tunables");
            return wrapper;
        }
        /// <summary>
        /// Builds a JObject keyed "DeclaringType::field" (for example "Attack::m_attackProjectile")
        /// from the serializable fields of every class in the chain.
        /// </summary>
        private static JObject KnownFields(object value, KnownProjectionContext context, int depth)
        {
            var fields = new List<FieldInfo>();
            // The walk stops before System.Object and UnityEngine.Object, and DeclaredOnly makes
            // each level add only its own fields, so inherited fields are never collected twice.
            for (var type = value.GetType(); type != null && type != typeof(object) && type != typeof(UnityEngine.Object); type = type.BaseType)
                fields.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), false)
                        || f.GetCustomAttributesData().Any(a => a.AttributeType.Assembly == typeof(SerializeField).Assembly && a.AttributeType.FullName == "UnityEngine.SerializeReference")));
            // Over 512 fields returns only a marker, so none of this object's field values are
            // read.
            if (fields.Count > 512) return KnownIncomplete(context, "field_limit");
            // In scoped mode, SharedData and Attack must match the donor scope policy exactly on
            // the field names and types, in the order they were collected. Otherwise the object is
            // replaced by a contract-changed marker.
            if (context.Scoped && (value.GetType() == typeof(ItemDrop.ItemData.SharedData) || value.GetType() == typeof(Attack))
                && !MarketplaceDonorScopePolicy.Complete(ScopedType(value.GetType()), fields.Select(f => (f.Name, ScopedType(f.FieldType))).ToArray()))
                return KnownIncomplete(context, "current_native_field_contract_changed");
            var result = new JObject();
            // Reflection does not guarantee GetFields order across hosts. Donor equality is semantic by
            // stable field, so keep both the wire order and the audit digest independent of reflection order.
            foreach (var field in fields.OrderBy(f => f.DeclaringType.FullName, StringComparer.Ordinal).ThenBy(f => f.Name, StringComparer.Ordinal))
            {
                // When the budget runs out, an "unsupported" entry is added next to the fields
                // already written, and the loop stops.
                if (context.Stopped) { result["unsupported"] = KnownIncomplete(context, "field_budget_exhausted"); break; }
                // Values are read by reflection. A throwing read escapes to the KnownVisit frame
                // that led here.
                var fieldValue = field.GetValue(value);
                // Whether a field counts as appearance-unverified is decided per field by the
                // scope policy, and only in scoped mode.
                var appearanceField = context.Scoped && MarketplaceDonorScopePolicy.Field(ScopedType(field.DeclaringType),
                    field.Name, ScopedType(field.FieldType)) == MarketplaceDonorScopePolicy.Route.AppearanceUnverified;
                // The depth passed in is already one deeper than the owner's, so field values are
                // visited at that depth without adding another level.
                var fieldJson = KnownVisit(fieldValue, field.FieldType, context, depth);
                result.Add(field.DeclaringType.FullName + "::" + field.Name, new JObject
                {
                    ["declaringType"] = KnownText(field.DeclaringType.FullName, context), ["field"] = KnownText(field.Name, context),
                    // Conditional appearance aliases retain their exact observed value, but their
                    // unspecified target completeness is not equipment parity.
                    ["value"] = appearanceField ? new JObject { ["declaredScope"] = "appearance_unverified", ["value"] = fieldJson } : fieldJson
                });
                // Runtime hook identity fields are serializable names, but are only meaningful when the named content
                // definition resolves locally. Follow the resulting definition instead of keeping the hook text opaque.
                if ((value is Projectile && field.Name == "m_statusEffect") || (value is Aoe && (field.Name == "m_statusEffect" || field.Name == "m_statusEffectIfBoss" || field.Name == "m_statusEffectIfPlayer")))
                {
                    // A null or empty status-effect name adds no statusDefinition key.
                    var name = fieldValue as string;
                    if (name != null && name.Length > 0)
                    {
                        // The lookup uses the stable hash of the name. A missing ObjectDB instance
                        // and an unknown name both end in the same missing_status_definition
                        // marker.
                        var definition = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
                        // The resolved definition is placed next to "value" on the same field
                        // entry, one level deeper than the field value itself.
                        result[(field.DeclaringType.FullName + "::" + field.Name)]["statusDefinition"] = definition == null ? KnownIncomplete(context, "missing_status_definition") : KnownVisit(definition, typeof(StatusEffect), context, depth + 1);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Projects a Unity object. The first reference gets a full node with an id, and later
        /// references become {"ref": id}. What the node contains depends on an ordered chain of
        /// exact runtime-type checks, ending in a generic marker.
        /// </summary>
        private static JToken KnownUnity(UnityEngine.Object value, KnownProjectionContext context, int depth)
        {
            // The overloaded Unity equality is used here, so destroyed objects are also written as
            // null.
            if (value == null) return JValue.CreateNull();
            // In scoped resident mode, every Unity reference is handed off before identity
            // tracking, so no ids are assigned in that mode.
            var scopedDependency = context.Scoped && context.ResidentReferences;
            if (scopedDependency)
            {
                var valueType = value.GetType();
                if (valueType == typeof(UnityEngine.Sprite) || valueType == typeof(UnityEngine.Texture2D)
                    || valueType == typeof(UnityEngine.Material) || valueType == typeof(UnityEngine.Shader)
                    || valueType == typeof(UnityEngine.Mesh) || valueType == typeof(UnityEngine.AudioClip))
                    return ScopedAppearance(value, context);
                // Any non-asset type in this mode goes to ResidentDependency, including
                // GameObjects and components.
                return ResidentDependency(value, context);
            }
            // Scoped references that KnownScopedReference handles skip identity tracking too.
            if (context.Scoped && KnownScopedReference(value, context, depth, out var scoped)) return scoped;
            if (context.Objects.TryGetValue(value, out var id)) return new JObject { ["ref"] = id };
            // The id is registered before the contents are projected, so references back to this
            // object from its own children or components resolve to a ref.
            id = context.Objects.Count + 1; context.Objects.Add(value, id);
            var valueRuntimeType = value.GetType();
            // The module's version id is formatted with "N", which gives 32 hex digits and no
            // hyphens.
            var node = new JObject { ["id"] = id, ["name"] = KnownText(value.name, context), ["type"] = KnownText(valueRuntimeType.FullName, context), ["module"] = valueRuntimeType.Module.ModuleVersionId.ToString("N") };
            if (valueRuntimeType == typeof(GameObject))
            {
                var gameObject = (GameObject)value; var transform = gameObject.transform;
                // activeSelf is recorded, not activeInHierarchy, so the parent state is not folded
                // into each child.
                node["active"] = gameObject.activeSelf; node["layer"] = gameObject.layer; node["tag"] = KnownText(gameObject.tag, context);
                node["localPosition"] = KnownVisit(transform.localPosition, typeof(Vector3), context, depth + 1);
                node["localRotation"] = KnownVisit(transform.localRotation, typeof(Quaternion), context, depth + 1);
                node["localScale"] = KnownVisit(transform.localScale, typeof(Vector3), context, depth + 1);
                var components = gameObject.GetComponents<Component>();
                // If either the component count or the child count exceeds 128, the node keeps its
                // transform data and id but gets a marker instead of components and children.
                if (components.Length > 128 || transform.childCount > 128) { node["incomplete"] = KnownIncomplete(context, "hierarchy_width_limit"); return node; }
                var componentJson = new JArray();
                foreach (var component in components)
                {
                    // Components are visited in the order GetComponents returns them. Once the
                    // budget is gone, one marker ends the list.
                    if (context.Stopped) { componentJson.Add(KnownIncomplete(context, "component_budget_exhausted")); break; }
                    // Missing Mono scripts may leave a null Component entry, while Unity
                    // can return the local scene bookkeeping Transform via GetComponents.
                    if (component == null) componentJson.Add(KnownIncomplete(context, "missing_component_script"));
                    else if (component.GetType() == typeof(Transform)) componentJson.Add(new JObject { ["role"] = "transform", ["capturedOnNode"] = id });
                    else componentJson.Add(KnownVisit(component, typeof(Component), context, depth + 1));
                }
                // Only an exact Transform is replaced by a back-reference, because its local
                // values are already on the node. Subclasses of Transform are visited like any
                // other component.
                node["components"] = componentJson;
                var children = new JArray();
                // Children are visited in sibling index order, each as its own GameObject node at
                // depth + 1.
                for (var childIndex = 0; childIndex < transform.childCount; childIndex++)
                {
                    if (context.Stopped) { children.Add(KnownIncomplete(context, "child_budget_exhausted")); break; }
                    children.Add(KnownVisit(transform.GetChild(childIndex).gameObject, typeof(GameObject), context, depth + 1));
                }
                node["children"] = children;
                return node;
            }
            if (valueRuntimeType == typeof(Projectile) || valueRuntimeType == typeof(Aoe) || valueRuntimeType == typeof(TimedDestruction) || valueRuntimeType == typeof(ZNetView))
            {
                // These four types are cast to Behaviour for the enabled flag, and their
                // serializable fields are then projected through KnownFields.
                node["enabled"] = ((Behaviour)(object)value).enabled; node["fields"] = KnownFields(value, context, depth + 1);
                if (valueRuntimeType == typeof(Projectile) || valueRuntimeType == typeof(Aoe)) KnownNoteContext(context, "pov_projectile_aoe_runtime_hooks_and_tunables");
                return node;
            }
            // Only the exact StatusEffect and SE_Stats types match. Other status effect subclasses
            // fall through to the later checks.
            if (valueRuntimeType == typeof(StatusEffect) || valueRuntimeType == typeof(SE_Stats))
            {
                node["fields"] = KnownFields(value, context, depth + 1); KnownNoteContext(context, "pov_status_effect_runtime_hooks_and_tunables");
                return node;
            }
            // Each collider contributes its common physics properties, optional ones read through
            // KnownOptionalProperties, and shape properties chosen by its exact type.
            if (valueRuntimeType == typeof(BoxCollider) || valueRuntimeType == typeof(SphereCollider) || valueRuntimeType == typeof(CapsuleCollider) || valueRuntimeType == typeof(MeshCollider))
            {
                KnownNoteContext(context, "physics_global_layers_and_runtime_policies");
                node["physics"] = KnownProperties(value, context, depth, "enabled", "isTrigger", "contactOffset", "sharedMaterial");
                node["optionalPhysics"] = KnownOptionalProperties(value, context, depth, "includeLayers", "excludeLayers", "layerOverridePriority", "providesContacts", "hasModifiableContacts");
                if (valueRuntimeType == typeof(BoxCollider)) node["shape"] = KnownProperties(value, context, depth, "center", "size");
                if (valueRuntimeType == typeof(SphereCollider)) node["shape"] = KnownProperties(value, context, depth, "center", "radius");
                if (valueRuntimeType == typeof(CapsuleCollider)) node["shape"] = KnownProperties(value, context, depth, "center", "radius", "height", "direction");
                // MeshCollider geometry is handed to KnownMesh separately from its property list.
                if (valueRuntimeType == typeof(MeshCollider)) { node["shape"] = KnownProperties(value, context, depth, "convex", "cookingOptions"); node["geometry"] = KnownMesh(((MeshCollider)(object)value).sharedMesh, context); }
                return node;
            }
            if (valueRuntimeType == typeof(Rigidbody))
            {
                KnownNoteContext(context, "physics_global_layers_and_runtime_policies");
                node["physics"] = KnownProperties(value, context, depth, "mass", "useGravity", "isKinematic", "interpolation", "collisionDetectionMode", "constraints", "detectCollisions",
                    "centerOfMass", "inertiaTensor", "inertiaTensorRotation", "sleepThreshold", "maxAngularVelocity", "maxDepenetrationVelocity", "solverIterations", "solverVelocityIterations");
                // The first property name is passed with the second as an alternative, so each
                // damping value is looked up under either name.
                node["damping"] = KnownAlternativeProperty(value, context, depth, "linearDamping", "drag");
                node["angularDamping"] = KnownAlternativeProperty(value, context, depth, "angularDamping", "angularDrag");
                node["optionalPhysics"] = KnownOptionalProperties(value, context, depth, "automaticCenterOfMass", "automaticInertiaTensor", "maxLinearVelocity", "includeLayers", "excludeLayers");
                return node;
            }
            // The physics material is matched by either full name within the assembly that holds
            // Collider, so whichever of the two type names is present is accepted.
            if ((valueRuntimeType.FullName == "UnityEngine.PhysicMaterial" || valueRuntimeType.FullName == "UnityEngine.PhysicsMaterial") && valueRuntimeType.Assembly == typeof(Collider).Assembly)
            {
                node["physics"] = KnownProperties(value, context, depth, "bounciness", "dynamicFriction", "staticFriction", "frictionCombine", "bounceCombine");
                return node;
            }
            // Asset identity alone is not renderer completeness or byte-equal appearance proof.
            if (valueRuntimeType == typeof(Sprite) || valueRuntimeType == typeof(Texture2D) || valueRuntimeType == typeof(Material)
                || valueRuntimeType == typeof(Shader) || valueRuntimeType == typeof(Mesh) || valueRuntimeType == typeof(AudioClip))
            {
                // Outside scoped resident mode, visual assets record only their identity and are
                // marked unverified. None of their contents is projected.
                node["role"] = "visual_asset_only"; node["appearanceVerified"] = false; return node;
            }
            if (valueRuntimeType == typeof(MeshRenderer) || valueRuntimeType == typeof(SkinnedMeshRenderer) || valueRuntimeType == typeof(LineRenderer)
                || valueRuntimeType == typeof(TrailRenderer) || valueRuntimeType == typeof(SpriteRenderer) || valueRuntimeType == typeof(ParticleSystemRenderer)
                || valueRuntimeType == typeof(MeshFilter) || valueRuntimeType == typeof(AudioSource) || valueRuntimeType == typeof(Light))
            {
                // Renderers, filters, audio sources and lights record only whether they are
                // enabled, and are marked unverified.
                node["role"] = "visual_component_only"; node["appearanceVerified"] = false; node["enablement"] = KnownOptionalProperties(value, context, depth, "enabled"); return node;
            }
            if (valueRuntimeType == typeof(ParticleSystem))
            {
                var particles = (ParticleSystem)(object)value;
                node["role"] = "visual_particles_only"; node["appearanceVerified"] = false;
                node["collision"] = particles.collision.enabled; node["trigger"] = particles.trigger.enabled;
                node["subEmitters"] = particles.subEmitters.enabled; node["stopAction"] = (int)particles.main.stopAction;
                // Particle systems whose collision, trigger or sub-emitters modules are enabled,
                // or whose stop action is not None, keep these flags but are also marked
                // incomplete.
                if (particles.collision.enabled || particles.trigger.enabled || particles.subEmitters.enabled || particles.main.stopAction != ParticleSystemStopAction.None)
                    node["incomplete"] = KnownIncomplete(context, "particle_collision_trigger_subemitters_or_stop_action_require_review");
                return node;
            }
            // The equipment, summon and scoped visual handlers are tried in this order. The first
            // one that returns true owns the node.
            if (KnownEquipmentUnity(value, node, context, depth)) return node;
            if (KnownSummonUnity(value, node, context, depth)) return node;
            if (context.Scoped && KnownScopedVisualDefinition(value, node, context, depth)) return node;
            // Components and other Unity references are told apart in the final marker.
            node["incomplete"] = KnownIncomplete(context, value is Component ? "unreviewed_component" : "unreviewed_unity_reference");
            return node;
        }
        /// <summary>
        /// Reads the named public instance properties in the given order into a list of
        /// {"property", "value"} entries. Values are visited at depth + 1 relative to the caller's
        /// depth.
        /// </summary>
        private static JArray KnownProperties(object value, KnownProjectionContext context, int depth, params string[] names)
        {
            var result = new JArray();
            foreach (var name in names)
            {
                if (context.Stopped) { result.Add(KnownIncomplete(context, "property_budget_exhausted")); break; }
                // The property is looked up on the runtime type, so properties declared by a
                // subclass are found as well.
                var property = value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                // A missing property, a property without a getter, or an indexer each give a
                // marker instead of a value. An exception thrown by a getter surfaces as
                // TargetInvocationException and is caught by the enclosing KnownVisit.
                result.Add(new JObject { ["property"] = name, ["value"] = property == null || property.GetMethod == null || property.GetIndexParameters().Length != 0 ? KnownIncomplete(context, "missing_reviewed_engine_property") : KnownVisit(property.GetValue(value, null), property.PropertyType, context, depth + 1) });
            }
            return result;
        }
    }
}
