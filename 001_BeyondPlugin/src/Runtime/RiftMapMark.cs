/*
 * Lists the kinds of rift map marks, covering players, bosses, elites, shrines, quest targets and
 * opened or unopened supply chests.
 */
using Beyond.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal enum RiftMapMark { You, Player, Boss, Elite, Escape, Trader, BossCandidate,
    Bloodmist, Next, Shrine, QuestPlace, QuestEnemy, QuestJailer, SupplyChest,
    OpenedSupplyChest }
