/*
 * Serializes and deserializes wire-protocol objects with Newtonsoft.Json through one shared
 * settings object. Its contract resolver exposes only public instance fields that are not marked
 * NonSerialized. Write and Read both use those settings, so any change to the resolver or its
 * limits affects both directions. The resolver attaches read-only converters to three integer rule
 * fields of RiftWalkPlanData and to every field typed EmpoweredRiftSnapshotData. Each converter
 * throws JsonSerializationException on input it does not accept, so a malformed payload makes the
 * whole Read fail instead of yielding a partly filled object.
 */
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Reflection;

namespace Beyond.Plugin.Runtime {
    // Field-based serialization for the wire protocol.
    // Domain DTOs are sealed single-constructor snapshots with stable field
    // names; non-serialized fields stay outside the versioned wire contract.
    internal static class ProtocolJson {
        /// <summary>
        /// TypeNameHandling None and MetadataPropertyHandling Ignore keep metadata properties in
        /// the input from choosing types or references. MaxDepth 16 makes reading fail on input
        /// nested deeper than 16 levels. CheckAdditionalContent turns any content after the root
        /// value into an error. DateParseHandling None leaves date-like strings as strings.
        /// AllowNonPublicDefaultConstructor lets a private parameterless constructor build the
        /// target object.
        /// </summary>
        private static readonly JsonSerializerSettings Settings =
            new JsonSerializerSettings {
                ContractResolver = new PublicFields(),
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                MaxDepth = 16,
                CheckAdditionalContent = true,
                DateParseHandling = DateParseHandling.None
            };

        /// <summary>
        /// The custom converters report CanWrite false, so their fields are written by the default
        /// serializer with these same settings. Only the DefaultValueHandling set by the resolver
        /// changes what gets written.
        /// </summary>
        public static string Write<T>(T value) {
            return JsonConvert.SerializeObject(value, Settings);
        }

        /// <summary>
        /// Any JsonSerializationException raised by the converters below propagates out of this
        /// call unchanged, so callers see a failure instead of a partially validated object.
        /// </summary>
        public static T Read<T>(string json) where T : class {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        // Wire DTOs are part of the malformed-input boundary, not friendly
        // resource lookups. Resolve public-field names explicitly before any
        // object graph exists; invalid fields cannot disappear through fuzzy
        // contract-resolver matching or converter resolver delegation.
        private sealed class PublicFields : DefaultContractResolver {
            /// <summary>
            /// Builds the contract only from public instance fields found by reflection. Public
            /// properties and non-public fields are therefore never read or written, whatever
            /// attributes they carry.
            /// </summary>
            protected override System.Collections.Generic.IList<JsonProperty>
                    CreateProperties(Type type,
                        MemberSerialization memberSerialization) {
                return type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(field => !field.IsDefined(
                        typeof(NonSerializedAttribute), false))
                    .Select(field => {
                        JsonProperty property = CreateProperty(
                            field, MemberSerialization.OptOut);
                        // Converters are chosen by declaring type and field-name string. Renaming
                        // one of these fields would silently drop its validation.
                        if (field.DeclaringType == typeof(RiftWalkPlanData)
                                && field.Name == "combatRule") {
                            property.Converter =
                                new RiftCombatRuleConverter();
                        }
                        if (field.DeclaringType == typeof(RiftWalkPlanData)
                                && field.Name == "itemLevelRule") {
                            // Zero is the default and is left out when
                            // writing; nonzero values stay exact.
                            property.Converter =
                                new RiftItemLevelRuleConverter();
                            // A converter only runs when its property is present in the input. An
                            // omitted value therefore never goes through the revision check and
                            // keeps whatever the constructed object holds.
                            property.DefaultValueHandling =
                                DefaultValueHandling.Ignore;
                        }
                        if (field.DeclaringType == typeof(RiftWalkPlanData)
                                && field.Name == "tabletDropRule") {
                            // Zero is the default and is left out when
                            // writing; nonzero values stay exact.
                            property.Converter =
                                new TabletDropRuleConverter();
                            property.DefaultValueHandling =
                                DefaultValueHandling.Ignore;
                        }
                        // Matched by field type rather than declaring type, so every DTO with a
                        // field of this type gets the strict snapshot check.
                        if (field.FieldType
                                == typeof(EmpoweredRiftSnapshotData)) {
                            property.Converter =
                                new EmpoweredSnapshotConverter();
                        }
                        return property;
                    }).ToList();
            }
        }

        /// <summary>
        /// Read-only converter that checks the exact snapshot shape and then restores it. If
        /// validation fails it rejects the snapshot instead of returning a partial object.
        /// </summary>
        private sealed class
            EmpoweredSnapshotConverter : JsonConverter {
            public override bool CanConvert(Type objectType) {
                return objectType == typeof(EmpoweredRiftSnapshotData);
            }

            public override bool CanWrite {
                get { return false; }
            }

            public override object ReadJson(JsonReader reader,
                    Type objectType, object existingValue,
                    JsonSerializer serializer) {
                // A JSON null leaves the snapshot field null. Every other non-object token is
                // rejected below.
                if (reader.TokenType == JsonToken.Null) {
                    return null;
                }
                if (reader.TokenType != JsonToken.StartObject) {
                    throw Invalid();
                }
                // The snapshot is canonical and exact. Reject duplicate
                // properties before Newtonsoft can apply last-value
                // behavior, check the shape, then decode and validate.
                JObject document = JObject.Load(reader,
                    new JsonLoadSettings {
                        DuplicatePropertyNameHandling =
                            DuplicatePropertyNameHandling.Error
                    });
                // Frozen Empowered records always have the exact
                // thirteen-field snapshot shape below, before the stricter
                // snapshot validation runs.
                if (document.Count != 13 || !Integer(document["schema"], true)
                        || !Integer(document["owner"], false)
                        || !Integer(document["world"], false)
                        || !Integer(document["dismissedBefore"], false)) {
                    throw Invalid();
                }
                // The count check and these lookups together pin down every key: 4 integer fields,
                // these 8 strings and modifiers make 13. An object with exactly 13 keys that
                // passes every lookup can contain no unknown key.
                foreach (string field in new[] {
                    "item", "run", "admission", "characterEpoch",
                    "prefab", "metadataDigest", "settingsDigest", "digest"
                }) {
                    JToken token = document[field];
                    if (token == null || token.Type != JTokenType.String) {
                        throw Invalid();
                    }
                }
                // An empty modifiers array is accepted. More than 32 entries, or a non-array, is
                // rejected.
                JArray modifiers = document["modifiers"] as JArray;
                if (modifiers == null || modifiers.Count > 32) {
                    throw Invalid();
                }
                foreach (JToken entry in modifiers) {
                    JObject modifier = entry as JObject;
                    JArray values;
                    // Each modifier must have exactly the three keys id, tier and values. tier and
                    // each entry in values must fit in an int, and values may hold 0 to 8 entries.
                    // The assignment to values only runs once the earlier checks have passed.
                    if (modifier == null || modifier.Count != 3
                            || modifier["id"] == null
                            || modifier["id"].Type != JTokenType.String
                            || !Integer(modifier["tier"], true)
                            || (values = modifier["values"] as JArray) == null
                            || values.Count > 8) {
                        throw Invalid();
                    }
                    foreach (JToken value in values) {
                        if (!Integer(value, true)) {
                            throw Invalid();
                        }
                    }
                }
                // The converter is attached to properties and not registered on the serializer.
                // Decoding the root object here therefore does not re-enter ReadJson, while the
                // same resolver still applies to nested fields.
                EmpoweredRiftSnapshotData data =
                    document.ToObject<EmpoweredRiftSnapshotData>(
                        serializer);
                EmpoweredRiftSnapshot ignored;
                string reason;
                // Only the pass or fail result of TryRestore is used. The restored object and the
                // reason are discarded, and the raw decoded data is what gets stored.
                if (!EmpoweredRiftSnapshot.TryRestore(data, out ignored,
                        out reason)) {
                    throw Invalid();
                }
                return data;
            }

            /// <summary>
            /// Requires a JValue of integer type whose boxed value is a long. Integers too large
            /// for a long do not box as long, so they fail here. With narrow set, the value must
            /// also fit in an int: 2147483648 passes for owner but fails for schema.
            /// </summary>
            private static bool Integer(JToken token, bool narrow) {
                JValue value = token as JValue;
                if (value == null || token.Type != JTokenType.Integer) {
                    return false;
                }
                long actual;
                if (!(value.Value is long)) {
                    return false;
                }
                actual = (long)value.Value;
                return !narrow || (actual >= int.MinValue && actual <= int.MaxValue);
            }

            /// <summary>
            /// All failures share one message, so the exception does not say which check rejected
            /// the input.
            /// </summary>
            private static JsonSerializationException Invalid() {
                return new JsonSerializationException(
                    "Unsupported or malformed frozen Empowered Rift snapshot.");
            }

            /// <summary>
            /// Never reached, because CanWrite is false and the serializer writes the field itself.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value,
                    JsonSerializer serializer) {
                throw new NotSupportedException();
            }
        }

        // Accepts only a non-negative integer token that the combat rule
        // validator recognizes.
        private sealed class RiftCombatRuleConverter : JsonConverter {
            public override bool CanConvert(Type objectType) {
                return objectType == typeof(int);
            }

            public override bool CanWrite {
                get { return false; }
            }

            public override object ReadJson(JsonReader reader,
                    Type objectType, object existingValue,
                    JsonSerializer serializer) {
                // Newtonsoft boxes in-range integer tokens as long. This check therefore rejects
                // floats, strings, null and values outside 0 to int.MaxValue. For example, -1 and
                // 3000000000 both throw, and an in-range number passes only if ValidRevision
                // accepts it. The next two converters follow the same steps with their own
                // validators.
                if (reader.TokenType == JsonToken.Integer) {
                    object value = reader.Value;
                    if (value is long) {
                        long actual = (long)value;
                        if (actual >= 0 && actual <= int.MaxValue
                                && RiftCombatRules.ValidRevision((int)actual)) {
                            return (int)actual;
                        }
                    }
                }
                throw new JsonSerializationException(
                    "Unsupported or malformed frozen Rift combat rule.");
            }

            public override void WriteJson(JsonWriter writer, object value,
                    JsonSerializer serializer) {
                throw new NotSupportedException();
            }
        }

        // Accepts only a non-negative integer token that the item-level rule
        // validator recognizes.
        private sealed class RiftItemLevelRuleConverter : JsonConverter {
            public override bool CanConvert(Type objectType) {
                return objectType == typeof(int);
            }

            public override bool CanWrite {
                get { return false; }
            }

            public override object ReadJson(JsonReader reader,
                    Type objectType, object existingValue,
                    JsonSerializer serializer) {
                if (reader.TokenType == JsonToken.Integer) {
                    object value = reader.Value;
                    if (value is long) {
                        long actual = (long)value;
                        if (actual >= 0 && actual <= int.MaxValue
                                && RiftItemLevelRules.ValidRevision(
                                    (int)actual)) {
                            return (int)actual;
                        }
                    }
                }
                throw new JsonSerializationException(
                    "Unsupported or malformed frozen Rift item-level rule.");
            }

            public override void WriteJson(JsonWriter writer, object value,
                    JsonSerializer serializer) {
                throw new NotSupportedException();
            }
        }

        // Accepts only a non-negative integer token that the tablet-drop rule
        // validator recognizes.
        private sealed class TabletDropRuleConverter : JsonConverter {
            public override bool CanConvert(Type objectType) {
                return objectType == typeof(int);
            }

            public override bool CanWrite {
                get { return false; }
            }

            public override object ReadJson(JsonReader reader,
                    Type objectType, object existingValue,
                    JsonSerializer serializer) {
                if (reader.TokenType == JsonToken.Integer) {
                    object value = reader.Value;
                    if (value is long) {
                        long actual = (long)value;
                        if (actual >= 0 && actual <= int.MaxValue
                                && EmpoweredTabletDropRules.ValidRevision(
                                    (int)actual)) {
                            return (int)actual;
                        }
                    }
                }
                throw new JsonSerializationException(
                    "Unsupported or malformed frozen Rift tablet-drop rule.");
            }

            public override void WriteJson(JsonWriter writer, object value,
                    JsonSerializer serializer) {
                throw new NotSupportedException();
            }
        }
    }
}
