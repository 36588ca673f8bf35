/*
 * Chooses one map objective stage from the quest number, its completion bits and several state
 * flags. A quest that isn't current always shows ReturnToEntry. Quests 1 and 2 accept only the bit
 * patterns that fill in from the lowest bit. Any other pattern falls back to ReturnToEntry.
 */
namespace Beyond.Core;

using System;

// Domain selection of the objective stage shown on the shared dungeon map.
// Objectives are the save-defined completion bits of the current quest.
public static class QuestMapObjectives
{
    public static QuestMapObjectiveStage Select(int quest, int objectives, bool current,
        bool used, bool claiming, bool cageOpen = false, bool forgeOpen = false,
        bool escortArrived = false, bool mirrorShielded = false)
    {
        if (!QuestPreviewPlan.ValidQuest(quest)) throw new ArgumentOutOfRangeException(nameof(quest));
        if (!current) return QuestMapObjectiveStage.ReturnToEntry;
        if (quest == 1)
        {
            // Either used or claiming ends quest 1 before its bits are read. Bit pattern 2, or
            // anything above 3, also yields ReturnToEntry.
            if (used || claiming) return QuestMapObjectiveStage.ReturnToEntry;
            return objectives switch
            {
                0 => QuestMapObjectiveStage.Foreman,
                1 => QuestMapObjectiveStage.AmbushEscape,
                3 => QuestMapObjectiveStage.ReturnToTraders,
                _ => QuestMapObjectiveStage.ReturnToEntry,
            };
        }
        if (quest == 2)
        {
            if (used || claiming) return QuestMapObjectiveStage.ReturnToEntry;
            // At patterns 0 and 1, escortArrived takes priority over cageOpen; pattern 3 checks
            // only escortArrived.
            return objectives switch
            {
                0 => escortArrived ? QuestMapObjectiveStage.EscortReturning :
                    cageOpen ? QuestMapObjectiveStage.MinerFree : QuestMapObjectiveStage.CageKey,
                1 => escortArrived ? QuestMapObjectiveStage.EscortReturning :
                    cageOpen ? QuestMapObjectiveStage.MinerFree : QuestMapObjectiveStage.GobbosKey,
                3 => escortArrived ? QuestMapObjectiveStage.MinerManifest :
                    QuestMapObjectiveStage.ReleaseMiner,
                7 => QuestMapObjectiveStage.ReturnToTraders,
                _ => QuestMapObjectiveStage.ReturnToEntry,
            };
        }
        // The uint cast sends negative patterns above 1 as well, so only 0, 1 and 3 continue; -1
        // becomes 4294967295.
        if ((uint)objectives > 1u && objectives != 3) return QuestMapObjectiveStage.ReturnToEntry;
        // Claiming is checked before used, so it wins when both are set.
        if (claiming) return objectives == 3 ? QuestMapObjectiveStage.Restoring : QuestMapObjectiveStage.ReturnToEntry;
        if (used) return objectives == 3 ? QuestMapObjectiveStage.ReturnToTraders : QuestMapObjectiveStage.ReturnToEntry;
        // With no bits set, forgeOpen overrides both Balrog stages; pattern 1 or 3 shows Forge.
        return objectives == 0
            ? (forgeOpen ? QuestMapObjectiveStage.ReturnToEntry :
               mirrorShielded ? QuestMapObjectiveStage.BalrogMirror : QuestMapObjectiveStage.Balrog)
            : QuestMapObjectiveStage.Forge;
    }
}
