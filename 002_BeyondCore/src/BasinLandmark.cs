/*
 * Defines a rotated building footprint that answers signed-distance queries, plus an immutable
 * encounter definition whose constructor fills in defaults for helpers, call thresholds and home
 * position.
 */
using System;

namespace Beyond.Core {
  /// <summary>Settlement building layout: explicit planar footprint with rotation.</summary>
  public readonly struct BasinBuilding {
    public readonly int District;
    public readonly BasinBuildingKind Kind;
    public readonly RealmPoint Floor;
    public readonly int Width;
    public readonly int Depth;
    public readonly float Yaw;
    private readonly float _cos;
    private readonly float _sin;
    public BasinBuilding(int district, BasinBuildingKind kind, float dx, float dz,
                         int width, int depth, float yaw = 0f) {
      // This overload places the floor relative to the district center and raises it 0.16; the
      // other takes the floor as given.
      var center = FracturedBasinLayout.Districts[district].Center;
      District = district; Kind = kind; Floor = new RealmPoint(center.X + dx, center.Y + .16f, center.Z + dz);
      Width = width; Depth = depth; Yaw = yaw;
      // Cosine and sine of the yaw are computed once so Distance only multiplies.
      _cos = (float)Math.Cos(yaw * Math.PI / 180d); _sin = (float)Math.Sin(yaw * Math.PI / 180d);
    }
    public BasinBuilding(int district, BasinBuildingKind kind, RealmPoint floor, int width, int depth, float yaw = 0f) {
      District = district; Kind = kind; Floor = floor; Width = width; Depth = depth; Yaw = yaw;
      _cos = (float)Math.Cos(yaw * Math.PI / 180d); _sin = (float)Math.Sin(yaw * Math.PI / 180d);
    }
    /// <summary>
    /// Signed distance in the building's local frame: negative inside, positive outside.
    /// </summary>
    public float Distance(float x, float z) {
      float px = x - Floor.X, pz = z - Floor.Z;
      float lx = px * _cos - pz * _sin, lz = px * _sin + pz * _cos;
      // Broken towers are circles with diameter Width.
      if (Kind == BasinBuildingKind.BrokenTower) return (float)Math.Sqrt(lx * lx + lz * lz) - Width * .5f;
      float cx = Math.Abs(lx) - Width * .5f;
      float cz = Math.Abs(lz) - Depth * .5f;
      // Example: Width 4 and Depth 6 give -2 at the center, and at local (3, 0) cx = 1 and cz =
      // -3, so the distance is 1.
      return cx <= 0 && cz <= 0
        ? Math.Max(cx, cz)
        : (float)Math.Sqrt(Math.Max(0f, cx) * Math.Max(0f, cx) + Math.Max(0f, cz) * Math.Max(0f, cz));
    }
  }

  /// <summary>Pure deterministic encounter definition.</summary>
  public readonly struct BasinEncounter {
    public readonly int Id, Place, Level, Modifiers, Floor;
    public readonly string Name, Source, Helper, SecondHelper, Alias;
    public readonly float Health, Range, Damage, FirstCall, SecondCall;
    public readonly bool HalfHealth, Roaming, Aquatic, Corrupted, Underground;
    public readonly RealmPoint Home;
    public BasinEncounter(int id, string name, string source, int place, float hp, int level, int mods,
                          string helper, bool half, string alias, RealmPoint home = default,
                          bool roaming = false, bool aquatic = false, float range = 25,
                          string secondHelper = null, float firstCall = -1, float secondCall = -1,
                          int floor = 15, float damage = 2f, bool corrupted = false,
                          bool underground = false) {
      Id = id; Name = name; Source = source; Place = place; Health = hp; Level = level; Modifiers = mods;
      Helper = helper; SecondHelper = secondHelper ?? helper;
      HalfHealth = half; Alias = alias;
      // A nonnegative place index overrides the home argument with that place's floor.
      Home = place >= 0 ? BasinPlace.All[place].Floor : home;
      Roaming = roaming; Aquatic = aquatic; Range = range; Floor = floor; Damage = damage;
      // Negative call values mean unset: FirstCall becomes 0.5 for half-health encounters and 1
      // otherwise, and SecondCall copies FirstCall.
      FirstCall = firstCall < 0 ? (half ? .5f : 1f) : firstCall;
      SecondCall = secondCall < 0 ? FirstCall : secondCall;
      Corrupted = corrupted; Underground = underground;
    }
  }

}
