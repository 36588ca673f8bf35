/*
 * Holds one tablet operation as a JSON-shaped record with a schema, a slot, a sequence, a phase
 * string and a captured rift snapshot. ValidateJson checks the raw JSON shape, Frozen checks the
 * bound values and restores the snapshot, and Copy produces the next record with a new phase.
 */
using Newtonsoft.Json.Linq;
using Beyond.Core;
using System;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Beyond.Plugin.Runtime;

internal sealed class EmpoweredTabletOperation
{
    public int schema = 1, slot;
    public long sequence;
    public string phase = "offered";
    public EmpoweredRiftSnapshotData snapshot;

    /// <summary>
    /// Requires exactly these five properties with these token types; any extra or missing key is
    /// rejected rather than ignored.
    /// </summary>
    internal static void ValidateJson(JObject json)
    {
        if (json.Count != 5 ||
                json["schema"]?.Type != JTokenType.Integer ||
                json["slot"]?.Type != JTokenType.Integer ||
                json["sequence"]?.Type != JTokenType.Integer ||
                json["phase"]?.Type != JTokenType.String ||
                json["snapshot"] is not JObject)
            throw new InvalidDataException("Unsupported typed tablet operation; original retained.");
    }

    internal EmpoweredRiftSnapshot Frozen()
    {
        // Accepted only with schema 1, a positive sequence, a slot from 0 to 3, one of the listed
        // phases, and a snapshot that both restores and decodes under the tablet rules.
        if (schema != 1 || sequence <= 0 || slot is < 0 or >= 4 ||
                phase is not ("offered" or "entered" or "reserved" or "consumed" or "released" or "travel"
                    or "unused" or "abandoned" or "settled-consumed" or "settled-released") ||
                !EmpoweredRiftSnapshot.TryRestore(snapshot, out EmpoweredRiftSnapshot value, out _) ||
                !EmpoweredTabletRules.TryDecode(value, out _, out _))
            throw new InvalidDataException("Unsupported tablet reservation; original retained.");
        return value;
    }
    /// <summary>
    /// The copy keeps schema, slot and sequence. The snapshot is recaptured from value when one is
    /// given, otherwise from Frozen, which throws on an invalid source.
    /// </summary>
    internal EmpoweredTabletOperation Copy(string next,
        EmpoweredRiftSnapshot value = null) => new()
        {
            schema = schema,
            slot = slot,
            sequence = sequence,
            phase = next,
            snapshot = (value ?? Frozen()).Capture()
        };
}
