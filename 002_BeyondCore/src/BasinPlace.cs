/*
 * Defines the fixed set of named basin sites and a separate list of standalone expansion
 * buildings. Each site stores its floor point, yaw and radius. Sites of the Homestead, Watchpost
 * and HallRuin kinds can produce a BasinBuilding through Building(). The constructor is private,
 * so every non-default place is one of the entries in All.
 */
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>A named site of the fractured basin.</summary>
public readonly struct BasinPlace
{
    /// <summary>
    /// Matches the site's position in All, 0 to 24.
    /// </summary>
    public readonly int Id;
    public readonly string Name;
    public readonly BasinPlaceKind Kind;
    public readonly RealmPoint Floor;
    public readonly float Yaw, Radius;

    private BasinPlace(
        int id,
        string name,
        BasinPlaceKind kind,
        float x,
        float y,
        float z,
        float yaw,
        float radius)
    {
        Id = id;
        Name = name;
        Kind = kind;
        Floor = new(x, y, z);
        Yaw = yaw;
        Radius = radius;
    }

    /// <summary>
    /// Building() does not check this property itself.
    /// </summary>
    public bool HasBuilding => Kind is BasinPlaceKind.Homestead
        or BasinPlaceKind.Watchpost or BasinPlaceKind.HallRuin;
    /// <summary>
    /// Homestead gives GateHall, Watchpost gives BrokenTower, and every other kind falls through to
    /// RuinedHall. Site buildings all pass -1 first and 6 third; watchposts pass 5 where the other
    /// kinds pass 4.
    /// </summary>
    public BasinBuilding Building() => new(
        -1,
        Kind == BasinPlaceKind.Homestead
            ? BasinBuildingKind.GateHall
            : Kind == BasinPlaceKind.Watchpost ? BasinBuildingKind.BrokenTower : BasinBuildingKind.RuinedHall,
        Floor,
        Kind == BasinPlaceKind.Watchpost ? 5 : 4,
        6,
        Yaw);

    /// <summary>
    /// The first argument runs 0, 2, 3, 1, 4, so it does not follow list position.
    /// </summary>
    public static readonly IReadOnlyList<BasinBuilding> Expansions = System.Array.AsReadOnly(new BasinBuilding[]
    {
        new(
            0,
            BasinBuildingKind.RuinedHall,
            new(-118, 14.16f, -141),
            4,
            4,
            22),
        new(
            2,
            BasinBuildingKind.RuinedHall,
            new(38, -1.84f, -38),
            4,
            4,
            90),
        new(
            3,
            BasinBuildingKind.TimberHall,
            new(134, 34.16f, 50),
            4,
            4,
            -15),
        new(
            1,
            BasinBuildingKind.GateHall,
            new(-151, 16.16f, -34),
            4,
            4,
            12),
        new(
            4,
            BasinBuildingKind.BrokenTower,
            new(153, 12.16f, -65),
            5,
            5,
            28)
    });

    /// <summary>
    /// Ids run 0 to 24 in list order. Radius follows kind: 5.5 for homesteads, 5 for hall ruins and
    /// 4.5 for everything else.
    /// </summary>
    public static readonly IReadOnlyList<BasinPlace> All = System.Array.AsReadOnly(new BasinPlace[]
    {
        new(0, "Frostgate Refuge", BasinPlaceKind.Homestead,
            -92, 45.54819f, 162, 22, 5.5f),
        new(1, "Harebell Observatory", BasinPlaceKind.Lookout,
            -3.391037f, 74.568565f, 143.06146f, -18, 4.5f),
        new(2, "Whitehart Cairns", BasinPlaceKind.Burial,
            -23.061464f, 62.455482f, 183.60896f, 32, 4.5f),
        new(3, "Wolfpass Watch", BasinPlaceKind.Watchpost,
            64.34315f, 78.97773f, 172.34314f, 16, 4.5f),
        new(4, "Snowmelt Quarry", BasinPlaceKind.Quarry,
            -106.87706f, 28.767885f, 80.217926f, 38, 4.5f),
        new(5, "Bellkeeper's Annex", BasinPlaceKind.HallRuin,
            61.938534f, 2.269208f, -47.391037f, -12, 5),
        new(6, "Reedwright Cistern", BasinPlaceKind.Cistern,
            -40.469265f, .2793128f, -6.304482f, 8, 4.5f),
        new(7, "Ferry House", BasinPlaceKind.Homestead,
            58.46927f, 11.309882f, -93.69552f, 26, 5.5f),
        new(8, "Drowned Chapel", BasinPlaceKind.Shrine,
            -65.39104f, 12.439547f, -96.06147f, 32, 4.5f),
        new(9, "Shoreward Steps", BasinPlaceKind.Lookout,
            91, 7.9178514f, -40, -24, 4.5f),
        new(10, "Ashwarden Lodge", BasinPlaceKind.Homestead,
            74, 15.148325f, -102, 18, 5.5f),
        new(11, "Fallen Signal", BasinPlaceKind.Watchpost,
            108, 15.795164f, -99, -16, 4.5f),
        new(12, "Coalwaker Cairns", BasinPlaceKind.Burial,
            48.828426f, 15.837952f, -180.17157f, 25, 4.5f),
        new(13, "Charred Drying Yard", BasinPlaceKind.HallRuin,
            90.93853f, 17.08968f, -160.60896f, 12, 5),
        new(14, "Old Ash Arch", BasinPlaceKind.Shrine,
            7, 6.5625067f, -126, -28, 4.5f),
        new(15, "Mossbound Mill", BasinPlaceKind.HallRuin,
            -172, 19.099964f, -20, 16, 5),
        new(16, "Sandveil Quarry", BasinPlaceKind.Quarry,
            -174.08655f, 18.658815f, 85.5922f, 26, 4.5f),
        new(17, "Sunken Gate", BasinPlaceKind.Watchpost,
            -109, 11.575591f, -77, -20, 4.5f),
        new(18, "Windbreak Shelter", BasinPlaceKind.Homestead,
            -142, 14.452305f, -119, 18, 5.5f),
        new(19, "Twin Cairn Path", BasinPlaceKind.Burial,
            -159, 13.705305f, -75, 10, 4.5f),
        new(20, "Ravenwood Hall", BasinPlaceKind.Homestead,
            153, 51.24492f, 84, -20, 5.5f),
        new(21, "Splitwall Yard", BasinPlaceKind.HallRuin,
            83.17157f, 25.55284f, 31.171572f, 14, 5),
        new(22, "Forester's Exchange", BasinPlaceKind.HallRuin,
            148.1844f, 49.03089f, 56.173107f, -25, 5),
        new(23, "Three Pines Sanctuary", BasinPlaceKind.Shrine,
            176, 39.715813f, 74, 18, 4.5f),
        new(24, "Gorgeward Masonry", BasinPlaceKind.Quarry,
            152.93854f, 17.523455f, -77.60896f, 28, 4.5f)
    });
}
