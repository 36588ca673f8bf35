/*
 * Holds the loading-screen label for one travel owner. Begin records the owner, a destination
 * label and a rift flag derived from the travel kind. Update is then polled and returns true only
 * while that same owner is still loading, and clears the state once the travel ends or is
 * interrupted.
 */
using System;

namespace Beyond.Core
{
    public sealed class TravelPresentation
    {
        int _owner;
        public string Destination { get; private set; } = "";
        public bool IsRift { get; private set; }
        public bool Active => _owner != 0;

        public void Begin(int owner, bool accepted, string kind, int floor = 0)
        {
            // Rejected requests and owner 0 leave any earlier presentation untouched, because 0
            // means inactive.
            if (!accepted || owner == 0) return;
            _owner = owner;
            IsRift = kind == "rift" || kind == "rift-return" || kind == "quest";
            // Checks run in order. For kind "rift" with floor 3 accepted by RiftTierProfile, the
            // label is "ASTRAL RIFT · TIER 3". An unlisted kind with floor 25 gives "FLOOR 20",
            // and with floor 0 it gives "THE TRIAL".
            Destination = kind == "quest" ? "THE LAST EMBER"
                : (kind == "rift" && RiftTierProfile.IsValidTier(floor)) ? "ASTRAL RIFT · TIER " + floor
                : kind == "rift" ? "ASTRAL RIFT"
                : kind == "rift-return" ? "RETURNING TO MIDGARD"
                : kind == "shop" ? "THE TRADER REFUGE"
                : kind == "realm" ? "THE OTHER SIDE"
                : kind == "return" ? "RETURNING TO MIDGARD"
                : floor > 0 ? "FLOOR " + Math.Min(20, floor)
                : "THE TRIAL";
        }

        public bool Update(int owner, bool teleporting, bool loading, float alpha, bool interrupted)
        {
            if (!Active) return false;
            // The state survives only while teleporting, or while loading with alpha above zero; a
            // NaN alpha also clears it. While teleporting without loading, it stays active but
            // returns false.
            if (owner != _owner || interrupted || (!teleporting && (!loading || !(alpha > 0f)))) Clear();
            else return loading;
            return false;
        }
        public void Clear() { _owner = 0; Destination = ""; IsRift = false; }
    }
}
