/*
 * Serializable world position paired with a run identifier.
 */
using System;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

[Serializable]
internal sealed class ReturnMarker
{
    public Vector3 origin;
    public string run = "";
}
