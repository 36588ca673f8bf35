/*
 * Credits a boss tier to the trial client only when the game's own OnDeath handling actually added
 * a unique key. The prefix records the local player, the client, the static unique-key queue, the
 * character and world ids, the tier taken from the creature's defeat key, and the queue length.
 * The postfix reads the first key added past that length and passes every before and after value
 * to NativeBossCreditEvidence.Accepts before calling ObserveNativeBossCredit. Prepare turns the
 * patch off when either reflected field is missing or has an unexpected type.
 */
using System.Collections.Generic;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using HarmonyLib;

namespace Beyond.Plugin.Integration
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class NativeBossProgressObserver
    {
        private static readonly FieldInfo QueueField = AccessTools.Field(typeof(Player), "m_addUniqueKeyQueue");
        private static readonly FieldInfo KeyField = AccessTools.Field(typeof(Character), "m_defeatSetGlobalKey");
        private sealed class Observation { internal Player Player; internal TrialClient Client; internal List<string> Queue; internal long Character, World; internal int Tier, Count; }
        /// <summary>
        /// Harmony skips the patch when this returns false; the queue must be a static
        /// List&lt;string&gt; for GetValue(null) to work.
        /// </summary>
        private static bool Prepare() { return QueueField != null && QueueField.IsStatic && QueueField.FieldType == typeof(List<string>) && KeyField != null && KeyField.FieldType == typeof(string); }

        /// <summary>
        /// Runs after other prefixes, so the recorded queue length reflects what they did.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, out Observation __state)
        {
            __state = null;
            if (__instance == null || ZNet.instance == null) return;
            Player player = Player.m_localPlayer;
            TrialClient client = BeyondPlugin.Instance?.Runtime?.Client;
            if (player == null || player.GetPlayerID() == 0 || ZNet.instance.GetWorldUID() == 0 || client == null) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Managed and rift creatures are excluded, even if they carry a boss defeat key.
            if (view == null || !view.IsValid() || PovAdapter.IsManagedCreature(view.GetZDO()) || World.RiftCreatures.Owned(view.GetZDO())) return;
            // A missing key becomes "", and tier 0 means the key is not a boss key.
            int tier = ServerBossProgression.TierForDefeatKey(KeyField.GetValue(__instance) as string ?? "");
            if (tier == 0 || !(QueueField.GetValue(null) is List<string> queue)) return;
            __state = new Observation { Player = player, Client = client, Queue = queue, Character = player.GetPlayerID(), World = ZNet.instance.GetWorldUID(), Tier = tier, Count = queue.Count };
        }

        /// <summary>
        /// Runs before other postfixes, so only the original method's additions are counted.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Observation __state, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped OnDeath; a replaced client or queue
            // list also cancels the credit.
            if (!__runOriginal || __state == null || ZNet.instance == null || Player.m_localPlayer == null ||
                !ReferenceEquals(__state.Client, BeyondPlugin.Instance?.Runtime?.Client) || !ReferenceEquals(__state.Queue, QueueField.GetValue(null))) return;
            Player player = Player.m_localPlayer;
            int count = __state.Queue.Count;
            // Example: a recorded Count of 2 and a current count of 3 gives Queue[2]; with no
            // growth the key is "".
            string key = count > __state.Count ? __state.Queue[__state.Count] : "";
            if (!NativeBossCreditEvidence.Accepts(__state.Tier, ReferenceEquals(__state.Player, player), __state.Character, player.GetPlayerID(),
                __state.World, ZNet.instance.GetWorldUID(), __state.Count, count, key)) return;
            __state.Client.ObserveNativeBossCredit(__state.Tier);
        }
    }
}
