/*
 * Keeps the travel-overlay title for a single nonzero owner id, where zero means inactive. Begin
 * sets the title and the rift flag, Update is polled to decide whether the overlay shows and ends
 * it, and Clear resets everything.
 */
namespace Beyond.Core {
    /// <summary>One-owner travel-overlay format chooser.</summary>
    public sealed class TravelPresentation {
        public string Destination { get; private set; } = "";
        public bool IsRift { get; private set; }
        int _owner;

        public bool Active => _owner != 0;

        /// <summary>
        /// A new accepted Begin replaces the current owner. In the default case the floor is capped
        /// at 20, so 25 shows "FLOOR 20", and 0 or below shows "THE TRIAL".
        /// </summary>
        public void Begin(int owner, bool accepted, string kind, int floor = 0) {
            if (!accepted || owner == 0) return;
            _owner = owner;
            IsRift = kind == "rift" || kind == "rift-return" || kind == "quest";
            Destination = kind switch {
                "quest" => "THE LAST EMBER",
                "rift" => RiftTierProfile.IsValidTier(floor) ? "ASTRAL RIFT · TIER " + floor : "ASTRAL RIFT",
                "rift-return" => "RETURNING TO MIDGARD",
                "shop" => "THE TRADER REFUGE",
                "realm" => "THE OTHER SIDE",
                "return" => "RETURNING TO MIDGARD",
                _ => floor > 0 ? "FLOOR " + System.Math.Min(20, floor) : "THE TRIAL"
            };
        }

        /// <summary>Returns whether this owner's loading overlay shows; clears when the owner changes,
        /// travel is interrupted, or neither teleporting nor a visible loading fade remains.</summary>
        public bool Update(int owner, bool teleporting, bool loading, float alpha, bool interrupted) {
            if (!Active) return false;
            // The overlay ends on an owner change or an interruption. It also ends when travel is
            // neither teleporting nor in a loading fade with positive alpha; a NaN alpha counts as
            // no fade. While teleporting it stays active even when loading is false.
            if (owner != _owner || interrupted || (!teleporting && (!loading || !(alpha > 0)))) {
                Clear(); return false;
            }
            return loading;
        }

        public void Clear() { _owner = 0; Destination = ""; IsRift = false; }
    }
}
