/*
 * A serializable world position paired with a run identifier string.
 */
using System;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

[Serializable] sealed class ReturnMarker
{
    public Vector3 origin;
    public string run = "";
}
