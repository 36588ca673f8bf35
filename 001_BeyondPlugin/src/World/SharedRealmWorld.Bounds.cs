/*
 * Maps world positions to the shared realm's areas. Each basin revision and the preview sit at a
 * fixed world origin. Each test subtracts that origin and asks the matching layout's Contains with
 * local coordinates. ContainsBasin tries every basin, ContainsPreview adds the landscape preview,
 * and Contains adds the realm itself, so each wider test also accepts the narrower ones.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>
    /// The shared realm's fixed origins and area tests, which the rest of the plug-in reads. The
    /// building half of this class (SharedRealmWorld.cs and its numbered parts) is left out of the
    /// build: nothing constructs it, and it calls builders found nowhere (see README).
    /// </summary>
    internal sealed partial class SharedRealmWorld
    {
        /// <summary>
        /// Every origin shares the same height, 6000, and differs only in x and z.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(-6500f, 6000f, -6500f);
        public static readonly Vector3 PreviewOrigin = new Vector3(6000f, 6000f, -4500f);
        public static readonly Vector3 Revision5BasinOrigin = new Vector3(2500f, 6000f, -4500f);
        public static readonly Vector3 Revision4BasinOrigin = new Vector3(2500f, 6000f, -8200f);
        public static readonly Vector3 Revision3BasinOrigin = new Vector3(-1000f, 6000f, -8200f);
        public static readonly Vector3 Revision2BasinOrigin = new Vector3(-3000f, 6000f, -8200f);
        public static readonly Vector3 LegacyBasinOrigin = new Vector3(-5000f, 6000f, -8200f);
        public static readonly Vector3 LegacyPreviewOrigin = new Vector3(-5000f, 6000f, -6500f);
        /// <summary>
        /// Realm-local to world, e.g. a RealmPoint of (10, 0, 20) gives (-6490, 6000, -6480).
        /// </summary>
        public static Vector3 At(RealmPoint p) => Origin + new Vector3(p.X, p.Y, p.Z);
        public static bool ContainsCurrentBasin(Vector3 p)
        {
            // The current basin is measured from PreviewOrigin rather than from an origin of its
            // own.
            p -= PreviewOrigin;
            return FracturedBasinLayout.Contains(p.x, p.y, p.z);
        }
        public static bool ContainsLegacyBasin(Vector3 p) { p -= LegacyBasinOrigin; return LegacyBasinLayout.Contains(p.x,p.y,p.z); }
        public static bool ContainsRevision2Basin(Vector3 p) { p -= Revision2BasinOrigin; return BasinRevision2Layout.Contains(p.x,p.y,p.z); }
        public static bool ContainsRevision3Basin(Vector3 p) { p -= Revision3BasinOrigin; return BasinRevision3Layout.Contains(p.x,p.y,p.z); }
        public static bool ContainsRevision4Basin(Vector3 p) { p -= Revision4BasinOrigin; return BasinRevision4Layout.Contains(p.x,p.y,p.z); }
        public static bool ContainsRevision5Basin(Vector3 p) { p -= Revision5BasinOrigin; return BasinRevision5Layout.Contains(p.x,p.y,p.z); }
        public static bool ContainsBasin(Vector3 p) => ContainsRevision5Basin(p) || ContainsRevision4Basin(p) || ContainsCurrentBasin(p) || ContainsRevision3Basin(p) || ContainsRevision2Basin(p) || ContainsLegacyBasin(p);
        /// <summary>
        /// Tests in a different order from ContainsBasin, so a point inside two basins gets the
        /// first match here, e.g. legacy before revision 5; a point in no basin falls back to
        /// PreviewOrigin.
        /// </summary>
        public static Vector3 BasinOriginAt(Vector3 p) => ContainsLegacyBasin(p) ? LegacyBasinOrigin : ContainsRevision2Basin(p) ? Revision2BasinOrigin : ContainsRevision3Basin(p) ? Revision3BasinOrigin : ContainsRevision4Basin(p) ? Revision4BasinOrigin : ContainsRevision5Basin(p) ? Revision5BasinOrigin : PreviewOrigin;
        /// <summary>
        /// The landscape preview lies at LegacyPreviewOrigin, after every basin has been tried.
        /// </summary>
        public static bool ContainsPreview(Vector3 p) { if (ContainsBasin(p)) return true; p -= LegacyPreviewOrigin; return LandscapePreviewLayout.Contains(p.x, p.y, p.z); }
        public static bool Contains(Vector3 p) { if (ContainsPreview(p)) return true; p -= Origin; return SharedRealmLayout.Contains(p.x, p.y, p.z); }
    }
}
