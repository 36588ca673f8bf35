/*
 * A floor encounter reports its living count and objective, adds its targets to a caller's map-dot
 * list, advances through Tick and is torn down by Cleanup.
 */
using System.Collections.Generic;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal interface IFloorEncounter
{
    int LivingCount { get; }
    bool ObjectiveCompleted { get; }
    string ObjectiveText { get; }
    void MapTargets(List<VisitMapDot> dots);
    bool Tick(string run, int pressure, int enemyLimit, double combatSeconds,
        bool budgetAvailable, EncounterParticipants participants);
    void Cleanup();
}
