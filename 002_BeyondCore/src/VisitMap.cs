/*
 * VisitMapDot is a marked point with an id. VisitMapScope ties a map to a world, area, slot, run,
 * support and content tag. Valid checks the ranges and formats, and Matches compares all six
 * fields by value.
 */
using System;

namespace Beyond.Core {
    /// <summary>One marked point on a visit map.</summary>
    public readonly struct VisitMapDot {
        public readonly ushort Id;
        public readonly float X, Y, Z;
        public readonly VisitMapMark Mark;
        public VisitMapDot(ushort id, float x, float y, float z, VisitMapMark mark = VisitMapMark.Live) { Id = id; X = x; Y = y; Z = z; Mark = mark; }
    }

    /// <summary>Identifies the world, area, slot, run and content a visit map belongs to.</summary>
    public readonly struct VisitMapScope {
        public readonly long World;
        public readonly int Area, Slot;
        public readonly string Run, Support, Content;
        public VisitMapScope(long world, int area, int slot, string run, string support, string content) {
            World = world; Area = area; Slot = slot; Run = run; Support = support; Content = content;
        }
        /// <summary>
        /// Areas up to 20 allow slots 0 to 3, and other valid areas allow only slot 0. Run and
        /// Support must be 32 hex digits with no dashes. Content must be 1 to 16 printable ASCII
        /// characters. World is not checked.
        /// </summary>
        public bool Valid => VisitMapLayout.ValidArea(Area) && Slot >= 0 && Slot < (Area <= 20 ? 4 : 1)
            && Guid.TryParseExact(Run, "N", out _) && Guid.TryParseExact(Support, "N", out _) && Content != null && Content.Length > 0 && Content.Length <= 16 && Ascii(Content);
        static bool Ascii(string value) { foreach (var c in value) if (c < 32 || c > 126) return false; return true; }
        /// <summary>
        /// Strings are compared ordinally, and neither scope has to be Valid for a match.
        /// </summary>
        public bool Matches(VisitMapScope other) => World == other.World && Area == other.Area && Slot == other.Slot && Run == other.Run && Support == other.Support && Content == other.Content;
    }
}
