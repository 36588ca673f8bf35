/*
 * Builds a networked, persistent reward chest from the native chest prefab and controls its
 * contents and lifetime. Register clones and strips that prefab once, Require returns it from the
 * live scene, and TryPosition finds a level spot for it. Assign binds a spawned chest to a
 * defeated boss's ZDO and stamps a 600-second deadline. Fill then builds and validates the tribute
 * and sets the ready flag. Every later step reads shared ZDO fields on the chest, so Assign must
 * come before Fill, and Harmony patches keep the chest closed until Fill has finished and again
 * after it expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>Persistent native chest attached after Odin proves defeat.</summary>
    internal sealed class OdinRewardChest : MonoBehaviour
    {
        /// <summary>
        /// Holds the clone made by Register and stays null until registration succeeds, which makes
        /// repeat calls no-ops and lets Require detect a different prefab under the same name.
        /// </summary>
        private static GameObject _prefab;
        private ZNetView _view;
        private Container _container;
        internal const string Prefab = "Beyond_AllfatherChest";
        internal static void Register()
        {
            if (_prefab != null) return;
            // A prefab with this name that this class did not create means a clash, so
            // registration fails rather than reuse it.
            if (PrefabManager.Instance.GetPrefab(Prefab) != null)
                throw new InvalidOperationException("Conflicting Allfather chest prefab.");
            var clone = PrefabManager.Instance.CreateClonedPrefab(Prefab, "piece_chest");
            // The rest of this class reads Container and ZNetView on every instance, so a clone
            // without either one is rejected here.
            if (clone == null || clone.GetComponent<Container>() == null ||
                clone.GetComponent<ZNetView>() == null)
                throw new InvalidOperationException("Native reinforced iron chest unavailable.");
            var container = clone.GetComponent<Container>();
            container.m_name = "Allfather's Tribute";
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;
            // The chest is not auto-destroyed when emptied; its removal is left to the expiry
            // check in Update, and the empty drop table leaves Fill's inventory as the only
            // content.
            container.m_autoDestroyEmpty = false;
            container.m_defaultItems = new DropTable();
            var wear = clone.GetComponent<WearNTear>();
            // WearNTear and Piece are removed so the clone is a plain networked container rather
            // than a damageable, buildable piece.
            if (wear != null) UnityEngine.Object.DestroyImmediate(wear);
            var placedPiece = clone.GetComponent<Piece>();
            if (placedPiece != null) UnityEngine.Object.DestroyImmediate(placedPiece);
            clone.GetComponent<ZNetView>().m_persistent = true;
            clone.AddComponent<OdinRewardChest>();
            var custom = new CustomPrefab(clone, false);
            if (!custom.IsValid()) throw new InvalidOperationException("Invalid Allfather chest.");
            PrefabManager.Instance.AddPrefab(custom);
            // If a scene already exists, the clone is registered with it at once so Require can
            // find it by hash.
            if (ZNetScene.instance != null)
                PrefabManager.Instance.RegisterToZNetScene(clone);
            _prefab = clone;
        }
        internal static GameObject Require()
        {
            // Requires ZNetScene.instance to exist, and fails if the scene's prefab under this
            // hash is not the clone registered here.
            var live = ZNetScene.instance.GetPrefab(Prefab.GetStableHashCode());
            if (_prefab == null || live != _prefab)
                throw new InvalidOperationException("Allfather chest is not registered on this peer.");
            return live;
        }
        /// <summary>
        /// Samples five points rotated into place: the centre and the corners of a 1.4 by 0.8
        /// footprint. Each ray starts 4 above and reaches 12 down, and any miss fails. Hits at 10.0
        /// and 10.4 give a spread of 0.4, which exceeds 0.35 and is rejected.
        /// </summary>
        internal static bool TryPosition(Vector3 origin, Quaternion rotation, out Vector3 position)
        {
            position = origin;
            float lowest = float.MaxValue, highest = float.MinValue;
            foreach (var local in new[] { Vector3.zero, new Vector3(-0.7f, 0f, -0.4f),
                                          new Vector3(0.7f, 0f, -0.4f), new Vector3(-0.7f, 0f, 0.4f),
                                          new Vector3(0.7f, 0f, 0.4f) })
            {
                if (!Physics.Raycast(origin + rotation * local + Vector3.up * 4f, Vector3.down,
                    out var hit, 12f, OdinAgent.SolidMask, QueryTriggerInteraction.Ignore)) return false;
                lowest = Mathf.Min(lowest, hit.point.y);
                highest = Mathf.Max(highest, hit.point.y);
            }
            if (highest - lowest > 0.35f) return false;
            // Bottom is the lowest box-collider corner expressed in the prefab root's local space;
            // with no collider it stays 0.
            float bottom = 0f;
            var collider = Require().GetComponentInChildren<BoxCollider>();
            if (collider != null)
            {
                var toLocal = Require().transform.worldToLocalMatrix *
                    collider.transform.localToWorldMatrix;
                bottom = float.MaxValue;
                // The three low bits of the corner index pick the sign per axis (bit 0 x, bit 1 y,
                // bit 2 z); corner 5 (binary 101) is (+x, −y, +z).
                for (var corner = 0; corner < 8; corner++)
                {
                    var extent = collider.size * 0.5f;
                    var value = collider.center + Vector3.Scale(extent, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    bottom = Mathf.Min(bottom, toLocal.MultiplyPoint3x4(value).y);
                }
            }
            // With the lowest hit at 10.0 and bottom at −0.2, y = 10.0 + 0.2 − 0.035 = 10.165, so
            // the collider base sits 3.5 cm below the ground.
            position.y = lowest - bottom - 0.035f;
            return true;
        }
        /// <summary>
        /// Only the owner can bind the chest, and the first successful call wins. The boss must
        /// still resolve to a ZDO of the Odin prefab. The origin string is copied only when the
        /// boss's cheat level is not 2 and it parses as a 32-digit "N" GUID.
        /// </summary>
        internal bool Assign(ZDOID boss)
        {
            if (!_view.IsValid() || !_view.IsOwner() || boss == ZDOID.None) return false;
            var data = _view.GetZDO();
            if (data.GetZDOID("mellarel.beyond.odin.rewardFor") != ZDOID.None) return false;
            var bossData = ZDOMan.instance.GetZDO(boss);
            if (bossData == null ||
                bossData.GetPrefab() != OdinCombatRules.Prefab(OdinActor.Odin).GetStableHashCode())
                return false;
            data.Set("mellarel.beyond.odin.rewardFor", boss);
            data.Set(ZDOVars.s_cheated, bossData.GetInt(ZDOVars.s_cheated, 0), false);
            data.Set("mellarel.beyond.odin.rewardExpires",
                DateTime.UtcNow.AddSeconds(600d).Ticks);
            var origin = bossData.GetString("mellarel.beyond.odin.challenge", "");
            if (bossData.GetInt(ZDOVars.s_cheated, 0) != 2 &&
                Guid.TryParseExact(origin, "N", out _))
                data.Set("mellarel.beyond.odin.rewardOrigin", origin);
            return true;
        }
        /// <summary>
        /// A stored expiry of 0 means no deadline yet, so an unstamped chest never counts as
        /// expired.
        /// </summary>
        bool Expired => _view.IsValid() &&
            _view.GetZDO().GetLong("mellarel.beyond.odin.rewardExpires", 0) > 0 &&
            DateTime.UtcNow.Ticks >= _view.GetZDO().GetLong("mellarel.beyond.odin.rewardExpires", 0);
        [HarmonyPatch(typeof(Container), "Interact")]
        static class RewardAccess
        {
            /// <summary>
            /// Returning false skips the native Interact and reports failure; containers without
            /// this component pass straight through.
            /// </summary>
            static bool Prefix(Container __instance, ref bool __result)
            {
                var reward = __instance.GetComponent<OdinRewardChest>();
                if (reward == null) return true;
                // Expired or prepared-but-unproved chests are inert for every
                // participant, including the one who won their creation race.
                if (reward._view.IsValid() &&
                    reward._view.GetZDO().GetBool("mellarel.beyond.odin.rewardReady", false) &&
                    !reward.Expired) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch]
        static class RewardRequests
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Container), "RPC_RequestOpen");
                yield return AccessTools.Method(typeof(Container), "RPC_RequestTakeAll");
                yield return AccessTools.Method(typeof(Container), "RPC_RequestStack");
            }
            /// <summary>
            /// Applies the same ready-and-unexpired rule as RewardAccess, but to the open, take-all
            /// and stack RPC handlers instead of the local interaction.
            /// </summary>
            static bool Prefix(Container __instance)
            {
                var reward = __instance.GetComponent<OdinRewardChest>();
                // Authoritative owner rejects undecorated or expired instances.
                return reward == null || (reward._view.IsValid() &&
                    reward._view.GetZDO().GetBool("mellarel.beyond.odin.rewardReady", false) &&
                    !reward.Expired);
            }
        }
        void Update()
        {
            // Polls at most twice a second while this peer owns the chest.
            if (!_view.IsValid() || !_view.IsOwner() ||
                Time.unscaledTimeAsDouble < _expiryPoll) return;
            // Throttles the check to two passes per second of unscaled time.
            _expiryPoll = Time.unscaledTimeAsDouble + 0.5;
            var data = _view.GetZDO();
            // Unassigned chests, and chests Fill has not finished, are left alone.
            if (data.GetZDOID("mellarel.beyond.odin.rewardFor") == ZDOID.None ||
                !data.GetBool("mellarel.beyond.odin.rewardReady", false)) return;
            // A ready chest without a deadline gets a fresh 600-second one, so every ready chest
            // the owner sees will eventually expire.
            if (data.GetLong("mellarel.beyond.odin.rewardExpires", 0) == 0)
                data.Set("mellarel.beyond.odin.rewardExpires", DateTime.UtcNow.AddSeconds(600d).Ticks);
            if (!Expired) return;
            data.Set("mellarel.beyond.odin.rewardExpired", true);
            // Contents are removed before the networked object is destroyed through the scene.
            _container.GetInventory().RemoveAll();
            ZNetScene.instance.Destroy(gameObject);
        }
        /// <summary>
        /// Holds the unscaled time of the next allowed check; it starts at 0, so the first owned
        /// Update checks at once.
        /// </summary>
        double _expiryPoll;
        void Awake()
        {
            // The patches and Update dereference _view without null checks, and Register
            // guarantees the prefab carries both components.
            _view = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
        }
        /// <summary>
        /// Only the owner can fill the chest, and only after Assign. The rewardStarted flag makes
        /// this a one-time step.
        /// </summary>
        internal void Fill()
        {
            // An amount of −1 means a full stack. With a max stack of 50, −1 gives 50, 3 gives 3,
            // and 60 or 0 throws.
            ItemDrop.ItemData Item(string name, int amount)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null) throw new InvalidOperationException("Allfather reward item unavailable: " + name);
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                int stackMax = item.m_shared.m_maxStackSize;
                item.m_stack = amount < 0 ? stackMax : amount;
                if (item.m_stack <= 0 || item.m_stack > stackMax)
                    throw new InvalidOperationException("Invalid tribute stack: " + name);
                return item;
            }
            if (!_view.IsValid() || !_view.IsOwner()) return;
            var data     = _view.GetZDO();
            if (data.GetZDOID("mellarel.beyond.odin.rewardFor") == ZDOID.None ||
                 data.GetBool("mellarel.beyond.odin.rewardStarted", false)) return;
            // The tribute is built in a separate inventory of the chest's size, so an exception
            // leaves the real container untouched.
            var prepared = new Inventory("Allfather's Tribute", _container.m_bkg,
                _container.m_width, _container.m_height);
            void Place(ItemDrop.ItemData gift, int column, int row)
            {
                // Every gift is stamped with the world level. A valid origin GUID adds a loot
                // receipt unless the cheat level is 2, and cheat level 2 flags the item as cheated
                // unless cheat checks are bypassed.
                gift.m_worldLevel = (byte)Game.m_worldLevel;
                var origin = data.GetString("mellarel.beyond.odin.rewardOrigin", "");
                if (data.GetInt(ZDOVars.s_cheated, 0) != 2 &&
                    Guid.TryParseExact(origin, "N", out _))
                    BeyondItemOrigin.Created(gift, "loot", origin);
                if (data.GetInt(ZDOVars.s_cheated, 0) == 2 && !PlayerProfile.s_bypassCheatChecks)
                    gift.m_cheated = true;
                if (!prepared.AddItem(gift, new Vector2i(column, row)))
                    throw new InvalidOperationException("Allfather reward does not fit.");
            }
            // Row 0 takes coins in every column and row 1 the weapons from column 0. The optional
            // extras target columns 2 and 3 of row 1, hence the minimum of 4 by 2.
            if (_container.m_width < 4 || _container.m_height < 2)
                throw new InvalidOperationException("Tribute requires two native inventory rows.");
            for (int column = 0; column < _container.m_width; column++)
                Place(Item("Coins", -1), column, 0);
            // An unseeded generator makes each fill roll independently: a 35% chance of 1–3
            // essences and a 20% chance of 1–2 thunderstones, since Next's upper bound is
            // exclusive.
            var random   = new System.Random();
            var weapons = OdinTributeItems.Prepare(random);
            for (int column = 0; column < weapons.Length; column++)
                Place(weapons[column], column, 1);
            if (random.NextDouble() < 0.35)
                Place(Item("PT_EssenceOfLightning", random.Next(1, 4)), 2, 1);
            if (random.NextDouble() < 0.2)
                Place(Item("Thunderstone", random.Next(1, 3)), 3, 1);
            // Serializes the prepared inventory and reloads a copy at the container's own
            // dimensions before anything reaches the chest.
            var package = new ZPackage(); prepared.Save(package);
            // Prove the destination container itself can deserialize the bytes.
            var validation = new Inventory("Tribute validation", _container.m_bkg,
                _container.m_width, _container.m_height);
            validation.Load(new ZPackage(package.GetArray()));
            if (validation.GetAllItems().Count != prepared.GetAllItems().Count)
                throw new InvalidOperationException("Tribute inventory did not survive native serialization.");
            foreach (var weapon in weapons)
            {
                // Each weapon is matched by drop prefab to the first restored item, which must
                // keep its quality, cheated flag, every custom-data pair and affix verification.
                var restored = validation.GetAllItems().Find(item =>
                    item.m_dropPrefab == weapon.m_dropPrefab);
                if (restored == null || restored.m_quality != weapon.m_quality ||
                    restored.m_cheated != weapon.m_cheated ||
                    restored.m_customData.Count != weapon.m_customData.Count)
                    throw new InvalidOperationException(
                        "Tribute native identity, upgrade or metadata did not survive serialization.");
                foreach (var pair in weapon.m_customData)
                    if (!restored.m_customData.TryGetValue(pair.Key, out var value) ||
                        value != pair.Value)
                        throw new InvalidOperationException(
                            "Tribute affix/receipt data changed during native serialization.");
                OdinTributeAffixes.Verify(restored);
            }
            // The started flag is written only after validation passes, so a failed check leaves
            // Fill retryable. Ready comes last, so the access patches keep the chest shut until
            // the contents are loaded.
            data.Set("mellarel.beyond.odin.rewardStarted", true);
            _container.GetInventory().Load(new ZPackage(package.GetArray()));
            data.Set("mellarel.beyond.odin.rewardReady", true);
        }
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        static class ExpiryText
        {
            static void Postfix(Container __instance, ref string __result)
            {
                var reward = __instance.GetComponent<OdinRewardChest>();
                if (reward == null || !reward._view.IsValid()) return;
                var expires = reward._view.GetZDO().GetLong("mellarel.beyond.odin.rewardExpires", 0);
                if (expires <= 0) return;
                // The remaining value is treated as seconds and shown as minutes and seconds, so
                // 125 displays as 02:05.
                __result += "\n" + L.Format("Vanishes in {0} — take all loot before it disappears.",
                    TimeSpan.FromSeconds(OdinChallengeRules.Remaining(expires,
                        DateTime.UtcNow.Ticks)).ToString(@"mm\:ss"));
            }
        }
    }
}
