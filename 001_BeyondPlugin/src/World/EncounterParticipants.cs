using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

// Positions of the encounter's participants: fighting ones for proximity
// checks, all of them for spawn placement space.
internal sealed class EncounterParticipants
{
    // Positions already validated by the caller; not a container of Characters.
    private readonly List<Vector3> _positions = [];
    // Every considered position, also non-fighting ones, so HasSpace keeps
    // room for them.
    private readonly List<Vector3> _occupants = [];

    internal int Count => _positions.Count;

    internal void Clear() { _positions.Clear(); _occupants.Clear(); }

    internal void Consider(int membership, bool exactCharacter,
        bool alive, bool inside, Vector3 position, bool fighting = true)
    {
        // Only membership states 2 and 5 are counted. Every other value is ignored.
        if (membership != 2 && membership != 5) return;
        if (!exactCharacter || !alive || !inside || !Finite(position)) return;
        // Non-fighting participants only reserve placement space.
        _occupants.Add(position);
        if (fighting) _positions.Add(position);
    }

    internal bool Near(Vector3 point, float radius,
        float verticalLimit = float.PositiveInfinity, bool inclusive = true)
    {
        // Near returns false for a non-finite point, a radius that is zero, negative, NaN or
        // infinite, and a vertical limit that is not positive.
        if (!Finite(point) || !(radius > 0) || float.IsInfinity(radius) ||
            !(verticalLimit > 0))
            return false;
        var limit = radius * radius;
        foreach (var position in _positions)
        {
            var delta = position - point;
            if (System.Math.Abs(delta.y) >= verticalLimit) continue;
            // inclusive controls whether a participant exactly at the radius counts as near.
            if (inclusive ? delta.sqrMagnitude <= limit : delta.sqrMagnitude < limit) return true;
        }
        return false;
    }

    internal bool HasSpace(Vector3 point, float horizontalRadius, float verticalLimit)
    {
        foreach (var position in _occupants)
        {
            var delta = position - point;
            // The check is written as !(>), so a NaN height difference counts as within the limit
            // and blocks the space.
            if (!(System.Math.Abs(delta.y) > verticalLimit) &&
                delta.x * delta.x + delta.z * delta.z < horizontalRadius * horizontalRadius)
            {
                return false;
            }
        }
        return true;
    }

    private static bool Finite(Vector3 p) => !float.IsNaN(p.x) && !float.IsInfinity(p.x) &&
        !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z);
}
