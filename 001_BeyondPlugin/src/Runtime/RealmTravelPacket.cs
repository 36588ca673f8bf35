/*
 * Serializable holder for the origin position of a realm trip.
 */
using System;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

[Serializable]
internal sealed class RealmTravelPacket
{
    public Vector3 origin;
}
