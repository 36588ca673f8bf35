/*
 * Turns each floor's route rooms into Unity world positions for the entry, the boss, the shop gate
 * and the guard spots. It also supplies a dark and a light colour pair for each floor. Every
 * position reads FloorRoute.For(floor) and uses room X and Z with a chosen height.
 */
using System;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class ExpansionFloorLayout
{
    private static Vector3 At(RouteRoom room, float y = 0)
        => new Vector3((float)room.X, y, (float)room.Z);
    public static Vector3 Entry(int floor) => At(FloorRoute.For(floor).Rooms[0], 2);
    /// <summary>
    /// The boss stands at the route's last target. ShopGate sits 5 units back on X and Z from it
    /// and 1.5 lower, which puts it at height 0.
    /// </summary>
    public static Vector3 Boss(int floor) => At(FloorRoute.For(floor).Target(FloorRoute.For(floor).Targets.Count - 1), 1.5f);
    public static Vector3 ShopGate(int floor) => Boss(floor) + new Vector3(-5, -1.5f, -5);
    public static Vector3 Group(int floor, int group) => At(FloorRoute.For(floor).Target(group));
    public static Vector3 Guard(int floor, int index, int groupSize)
    {
        // Math.Max keeps a zero group size from dividing by zero. With groupSize 4, index 5 goes
        // to subgroup 1 and slot 1, so it sits 6 units from that group's centre at an angle of
        // 2.399963 radians.
        int subgroup = index / Math.Max(1, groupSize);
        double p = index % Math.Max(1, groupSize) * 2.399963;
        return Group(floor, subgroup) + new Vector3((float)Math.Cos(p) * 6, 1.5f, (float)Math.Sin(p) * 6);
    }
    public static void Palette(int floor, out Color dark, out Color light)
    {
        (Color, Color) palette = floor switch
        {
            7 => (new(.35f, .29f, .08f), new(.7f, .59f, .25f)), 8 => (new(.18f, .1f, .04f), new(.48f, .29f, .1f)),
            9 => (new(.13f, .2f, .24f), new(.41f, .52f, .57f)), 10 => (new(.3f, .19f, .055f), new(.68f, .46f, .18f)),
            11 => (new(.2f, .12f, .085f), new(.49f, .32f, .19f)), 12 => (new(.075f, .065f, .075f), new(.31f, .16f, .14f)),
            13 => (new(.72f, .8f, .88f), new(.98f, .99f, 1)), 14 => (new(.58f, .73f, .87f), new(.94f, .99f, 1)),
            15 => (new(.13f, .17f, .25f), new(.42f, .49f, .62f)), 16 => (new(.15f, .045f, .1f), new(.4f, .17f, .26f)),
            17 => (new(.09f, .15f, .07f), new(.28f, .39f, .18f)), 18 => (new(.22f, .065f, .055f), new(.49f, .24f, .14f)),
            19 => (new(.28f, .29f, .28f), new(.64f, .64f, .59f)), _ => (new(.065f, .055f, .16f), new(.29f, .24f, .46f))
        };
        (dark, light) = palette;
    }
}
