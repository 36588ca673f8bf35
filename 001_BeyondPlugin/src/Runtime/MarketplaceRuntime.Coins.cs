/*
 * Exposes one constant key string, SourceKey, and nothing else.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal static class RealmLootBudget
{
    internal const string SourceKey = "mellarel.beyond.realm.loot.source";
}
