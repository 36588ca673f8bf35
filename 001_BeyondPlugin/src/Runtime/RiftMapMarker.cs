using System.Buffers.Binary;
using System.Security.Cryptography;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree.UI;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime;

/// <summary>A map marker drawn for a Rift objective.</summary>
internal readonly struct RiftMapMarker
{
    internal readonly Vector3 Position;
    internal readonly RiftMapMark Mark;
    internal readonly string Label;
    internal readonly bool Area;
    internal readonly float Heading;
    /// <summary>The shrine kind, or -1 when the marker is not a shrine.</summary>
    internal readonly RiftShrineKind ShrineKind;
    internal RiftMapMarker(Vector3 position, RiftMapMark mark, string label, bool area, float heading = 0f,
        RiftShrineKind shrineKind = (RiftShrineKind)(-1))
    { Position = position; Mark = mark; Label = label; Area = area; Heading = heading; ShrineKind = shrineKind; }
}
