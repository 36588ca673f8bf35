/*
 * Harmony patches send the game's store GUI calls into the plugin's client shop. Through them the
 * shop can mute input while searching, decide affordability, fill the item list and attach
 * tooltips to it, and refuse buying, selling or opening. Further patches find methods in the PoV
 * plugin's assembly by reflection and replace its area level, XP share, difficulty, blight and
 * corruption results at Beyond positions or for managed creatures. Helper classes decide whether
 * the local player is on a summon visit, whether boss-tier loot is unlocked by defeat keys, and
 * whether a character checkpoint may be saved. In most patches, a missing plugin, runtime or
 * client makes the null-conditional chain yield null, so the game's own method runs unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
    internal static class BeyondShopSearchInputPatch
    {
        static void Prefix(StoreGui __instance)
        {
            // While the shop reports a search in progress, clearing the "Use" button before the
            // store's Update runs stops keys typed into the search field from also acting as store
            // input.
            if (BeyondPlugin.Instance?.Runtime?.Client?.Shop.Searching(__instance) == true)
                ZInput.ResetButtonStatus("Use");
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.UpdateRecipeGamepadInput))]
    internal static class BeyondShopSearchNavigationPatch
    {
        /// <summary>
        /// Returning false skips the game's gamepad recipe navigation while searching; a null chain
        /// compares unequal to true, so the original still runs when no client exists.
        /// </summary>
        static bool Prefix(StoreGui __instance) =>
            BeyondPlugin.Instance?.Runtime?.Client?.Shop.Searching(__instance) != true;
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.CanAfford))]
    internal static class BeyondShopAffordPatch
    {
        /// <summary>
        /// The shop may write its own answer into __result and return false to skip the game's
        /// check; a true or null return lets the game compute affordability itself.
        /// </summary>
        static bool Prefix(StoreGui __instance, Trader.TradeItem item, ref bool __result) =>
            BeyondPlugin.Instance?.Runtime?.Client?.Shop.Afford(__instance, item, ref __result) != false;
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
    internal static class BeyondShopTooltipPatch
    {
        /// <summary>
        /// The prefix lets the shop handle an empty list and skip the game's fill; the postfix then
        /// binds tooltips over the item objects the game created.
        /// </summary>
        static bool Prefix(StoreGui __instance, System.Collections.Generic.List<GameObject> ___m_itemList) =>
            BeyondPlugin.Instance?.Runtime?.Client?.Shop.FillEmptyList(__instance, ___m_itemList) != false;

        static void Postfix(StoreGui __instance, System.Collections.Generic.List<GameObject> ___m_itemList) =>
            BeyondPlugin.Instance?.Runtime?.Client?.Shop.BindTooltips(__instance, ___m_itemList);
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
    internal static class BeyondShopBuyPatch
    {
        /// <summary>
        /// Every purchase made through BuySelectedItem is handed to the shop with a quantity of 1.
        /// </summary>
        static bool Prefix(StoreGui __instance)
            => BeyondPlugin.Instance?.Runtime?.Client?.Shop.Buy(__instance, 1) != false;
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SellItem))]
    internal static class BeyondShopSellPatch
    {
        static bool Prefix(StoreGui __instance)
            => BeyondPlugin.Instance?.Runtime?.Client?.Shop.AllowSell(__instance) != false;
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    internal static class BeyondShopOpenPatch
    {
        /// <summary>
        /// A false from CanOpen keeps the store from showing for this trader at all.
        /// </summary>
        static bool Prefix(Trader trader)
            => BeyondPlugin.Instance?.Runtime?.Client?.Shop.CanOpen(trader) != false;
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
    internal static class BeyondShopHidePatch
    {
        /// <summary>
        /// Runs after the game hides the store, so the shop can drop any state tied to the open
        /// window.
        /// </summary>
        static void Postfix() => BeyondPlugin.Instance?.Runtime?.Client?.Shop.Hidden();
    }

    internal static class BeyondShopTooltips
    {
        /// <summary>
        /// Set before the reflection lookups, so resolution is tried only once, even when it
        /// throws; after a failure, the method handles simply stay null.
        /// </summary>
        static bool _resolved;
        /// <summary>
        /// One flag covers every message, so only the first warning of the session is logged.
        /// </summary>
        static bool _warned;
        static System.Reflection.MethodInfo _action, _bind;

        static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            // Indexing PluginInfos throws if the PoV plugin is not loaded; callers catch this and
            // fall back.
            var asm = BepInEx.Bootstrap.Chainloader.PluginInfos[BeyondPlugin.PathOfValheimanGuid].Instance.GetType().Assembly;
            _action = asm.GetType("PassiveTree.Runes")?.GetMethod(
                "ActionOf",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                null,
                new[] { typeof(ItemDrop.ItemData) },
                null);
            _bind = asm.GetType("PassiveTree.UI.ItemTooltip")?.GetMethod(
                "Bind",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                new[] { typeof(UITooltip), typeof(ItemDrop.ItemData) },
                null);
            // A missing API is reported, but the native tooltip path keeps working because both
            // invokers skip null handles.
            if (_bind == null || _action == null) Warn("PoV tooltip API changed; using available native descriptions.");
        }

        /// <summary>
        /// Builds a throwaway copy of the item data so tooltip code sees the requested stack size
        /// without touching the store's prefab data.
        /// </summary>
        static ItemDrop.ItemData Preview(ItemDrop item, int quantity)
        {
            var data = item.m_itemData.Clone();
            // A prefab on a synthetic rune changes its display identity.
            if (!RecreationRune.Is(data) && !MirrorRune.Is(data) && !EmpoweredTabletItem.Is(data))
                data.m_dropPrefab = item.gameObject;
            // The stack is set to the quantity on offer, so a bundle of 5 shows a tooltip for 5.
            data.m_stack = quantity;
            return data;
        }

        /// <summary>
        /// Composes the localized game tooltip, an optional tablet requirement and an optional PoV
        /// rune action text into one string. Each extra part is added only if the text does not
        /// already contain it.
        /// </summary>
        public static string Description(ItemDrop item, int quantity)
        {
            var data = Preview(item, quantity);
            var text = Localization.instance.Localize(data.GetTooltip(quantity));
            var requirement = BeyondPlugin.Instance?.Runtime?.Client?.Shop.TabletPreviewRequirement(data) ?? "";
            // Ordinal containment avoids a duplicate requirement when the game tooltip already
            // prints it.
            if (requirement.Length > 0 && text.IndexOf(requirement, System.StringComparison.Ordinal) < 0) text += "\n\n" + requirement;
            try
            {
                Resolve();
                // Without a resolved ActionOf, native stays null and the text is returned
                // unchanged.
                var native = _action?.Invoke(null, new object[] { data }) as string;
                if (!string.IsNullOrWhiteSpace(native))
                {
                    native = Localization.instance.Localize(native);
                    // The rune action text goes in front of the tooltip, so it reads first.
                    if (text.IndexOf(native, System.StringComparison.Ordinal) < 0) text = native + "\n\n" + text;
                }
            }
            catch (System.Exception e)
            {
                // Only the exception type is logged, and the game tooltip built so far is still
                // returned.
                Warn("Rune description unavailable: " + e.GetType().Name);
            }
            return text;
        }

        /// <summary>
        /// Hands the preview item to PoV's own tooltip binder; if that binder is missing or fails,
        /// the tooltip keeps whatever the game wrote.
        /// </summary>
        public static void Bind(UITooltip tooltip, ItemDrop item, int quantity)
        {
            try
            {
                Resolve();
                _bind?.Invoke(null, new object[] { tooltip, Preview(item, quantity) });
            }
            catch (System.Exception e)
            {
                Warn("PoV item display unavailable; keeping native description: " + e.GetType().Name);
            }
        }

        static void Warn(string message)
        {
            if (_warned) return;
            _warned = true;
            Debug.LogWarning("Beyond shop: " + message);
        }
    }

    internal static class BeyondSpatialIsolation
    {
        /// <summary>
        /// Per-thread marker that a quest victory XP grant is in progress; the XP share patch reads
        /// and clears it.
        /// </summary>
        [System.ThreadStatic] static bool _questXpSharePending;

        /// <summary>
        /// Sets the marker around the grant, so a ShareAt call made on this thread during the grant
        /// returns a full share. The finally block restores the earlier value, even after the
        /// prefix has cleared it.
        /// </summary>
        internal static bool GrantQuestVictoryXp(float amount)
        {
            bool previous = _questXpSharePending;
            _questXpSharePending = true;
            try { return global::Valheiman.Api.Grant.TreeXp(amount, Valheiman.Api.XpKind.Combat, "Balrog"); }
            finally { _questXpSharePending = previous; }
        }

        /// <summary>
        /// GetType with throwOnError true makes a renamed PoV type fail patching at once instead of
        /// yielding null.
        /// </summary>
        static System.Type Pov(string name) => BepInEx.Bootstrap.Chainloader.PluginInfos[BeyondPlugin.PathOfValheimanGuid].Instance.GetType().Assembly.GetType(name, true);
        internal static bool At(Vector3 p) => BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(p) == true;
        /// <summary>
        /// A character counts as managed only if it has a valid network view whose ZDO the adapter
        /// marks as a managed creature.
        /// </summary>
        static bool Managed(Character c) => c != null && c.GetComponent<ZNetView>() is { } z
            && z.IsValid() && PovAdapter.IsManagedCreature(z.GetZDO());

        [HarmonyPatch]
        private static class ConfinedSelfRunes
        {
            /// <summary>
            /// The target has an out string as its third parameter, so it is matched with a by-ref
            /// string type.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.Loot.RuneActions"), "UseSelf",
                    new[] { typeof(string), typeof(Player), typeof(string).MakeByRefType() })
                ?? throw new System.MissingMethodException("RuneActions.UseSelf");

            /// <summary>
            /// Parameters are bound by position (__0 to __2) because the patch does not use the
            /// target's parameter names.
            /// </summary>
            static bool Prefix(string __0, Player __1, ref string __2, ref bool __result)
            {
                // Only these two great runes are blocked, and only while the client reports the
                // player as confined.
                if ((__0 == "PT_GreatRuneOfReturn" || __0 == "PT_GreatRuneOfAwakening")
                    && BeyondPlugin.Instance?.Runtime?.Client?.IsConfined(__1) == true)
                {
                    __2 = "Use this rune after leaving Beyond. It has not been consumed.";
                    __result = false;
                    // Skipping the original is what leaves the rune unconsumed; __2 carries the
                    // message back to the caller.
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch]
        private static class AuthoredAreaLevel
        {
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.CreatureLevels"), "AreaLevel",
                    new[] { typeof(Vector3), typeof(bool) })
                ?? throw new System.MissingMethodException("CreatureLevels.AreaLevel");

            static bool Prefix(Vector3 pos, ref int __result)
            {
                // Outside a Beyond floor the PoV area level is computed as usual.
                if (BeyondPlugin.Instance?.Runtime?.TryBeyondFloor(pos, out int floor) != true) return true;
                // Inside Beyond, the area level comes from the floor's loot level instead of the
                // world position.
                __result = Beyond.Core.FloorCatalog.LootLevel(floor);
                return false;
            }
        }

        [HarmonyPatch]
        private static class AuthoredXpShare
        {
            static System.Func<int, int, float> _share;

            static System.Reflection.MethodBase TargetMethod()
            {
                var type = BeyondSpatialIsolation.Pov("PassiveTree.BiomeLevels");
                var share = AccessTools.Method(type, "ShareOfLevel", new[] { typeof(int), typeof(int) })
                    ?? throw new System.MissingMethodException("BiomeLevels.ShareOfLevel");
                // The ShareOfLevel delegate is captured while the patch target is resolved, so it
                // is set before the prefix can run.
                _share = (System.Func<int, int, float>)System.Delegate.CreateDelegate(typeof(System.Func<int, int, float>), share);
                return AccessTools.Method(type, "ShareAt", new[] { typeof(Vector3), typeof(int) })
                    ?? throw new System.MissingMethodException("BiomeLevels.ShareAt");
            }

            static bool Prefix(Vector3 pos, int level, ref float __result)
            {
                // A pending quest grant takes precedence over position, and the marker is cleared,
                // so only the first share query of that grant gets the full 1.
                if (BeyondSpatialIsolation._questXpSharePending)
                {
                    BeyondSpatialIsolation._questXpSharePending = false;
                    __result = 1f;
                    return false;
                }
                if (BeyondPlugin.Instance?.Runtime?.TryBeyondFloor(pos, out int floor) != true) return true;
                // Floors up to 14 scale XP by the loot level of the floor against the creature
                // level; deeper floors always give the full share.
                __result = floor <= 14 ? _share(Beyond.Core.FloorCatalog.LootLevel(floor), level) : 1f;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NeutralStageAt
        {
            static System.Reflection.MethodBase TargetMethod()
            {
                var method = AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.EnemyDifficulty"), "StageAt", new[] { typeof(Vector3) })
                    ?? throw new System.MissingMethodException("EnemyDifficulty.StageAt");
                // Do not assume every integer Stage is Meadows or that PoV remains
                // an int forever. Missing Meadows must fail versioned init.
                if (!method.ReturnType.IsEnum
                    || System.Enum.GetUnderlyingType(method.ReturnType) != typeof(int)
                    || System.Convert.ToInt32(System.Enum.Parse(method.ReturnType, "Meadows")) != 0)
                    throw new System.InvalidOperationException("Unsupported PoV stage representation.");
                // The checks above ensure that writing Stage.Meadows through the compiled enum
                // type matches the runtime value 0 that PoV reads.
                return method;
            }
            static bool Prefix(Vector3 at, ref PassiveTree.EnemyDifficulty.Stage __result)
            {
                if (!At(at)) return true;
                // Every Beyond position reports the lowest difficulty stage, so PoV's regional
                // scaling does not stack on Beyond content.
                __result = PassiveTree.EnemyDifficulty.Stage.Meadows;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NeutralPenetration
        {
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.EnemyDifficulty"), "GradedPen",
                    new[] { BeyondSpatialIsolation.Pov("PassiveTree.EnemyDifficulty+Profile"), typeof(Character), typeof(bool) })
                ?? throw new System.MissingMethodException("EnemyDifficulty.GradedPen");
            /// <summary>
            /// Matched by the parameter name c; the Profile and bool arguments are ignored.
            /// </summary>
            static bool Prefix(Character c, ref float __result)
            {
                if (!Managed(c)) return true;
                // Managed creatures get no graded penetration at all.
                __result = 0f;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NeutralMonsterPower
        {
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.MonsterPower"), "Of", new[] { typeof(Character) })
                ?? throw new System.MissingMethodException("MonsterPower.Of");
            static bool Prefix(Character c, ref float __result)
            {
                if (!Managed(c)) return true;
                // A power multiplier of 1 leaves managed creatures at their authored strength.
                __result = 1f;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoWorldBlight
        {
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.BlightMist"), "IsBlighted", new[] { typeof(Character) })
                ?? throw new System.MissingMethodException("BlightMist.IsBlighted");
            static bool Prefix(Character c, ref bool __result)
            {
                if (!Managed(c)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoWorldZone
        {
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.CorruptZones"), "At", new[] { typeof(Vector3) })
                ?? throw new System.MissingMethodException("CorruptZones.At");
            static bool Prefix(Vector3 __0, ref PassiveTree.CorruptZone __result)
            {
                if (!At(__0)) return true;
                // A null zone means PoV sees no corrupt zone at Beyond positions.
                __result = null;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoWorldCorruption
        {
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(BeyondSpatialIsolation.Pov("PassiveTree.CorruptZones"), "Inside", new[] { typeof(Vector3) })
                ?? throw new System.MissingMethodException("CorruptZones.Inside");
            static bool Prefix(Vector3 __0, ref bool __result)
            {
                // Corruption is also reported absent anywhere while boss loot is being
                // materialized for Beyond.
                if (!At(__0) && !PovBossLoot.MaterializingBeyond) return true;
                __result = false; return false;
            }
        }
    }

    internal static class BeyondSummonVisit
    {
        /// <summary>
        /// Reports the local player's current summon visit, checking a rift walk before the regular
        /// Beyond client. The out values are set first, so a false return always leaves an empty
        /// run, slot -1 and floor -1.
        /// </summary>
        internal static bool TryLocal(Player player, out string run, out int slot, out int floor, out bool rift)
        {
            run = ""; slot = -1; floor = -1; rift = false;
            // Only the living local player may qualify, and only while not teleporting, not
            // blocked by revival and with the network and scene ready.
            if (player == null || player != Player.m_localPlayer || ZNet.instance == null || ZNetScene.instance == null
                || player.IsDead() || RevivalPlayer.BlocksActions(player) || player.IsTeleporting()) return false;
            // A rift visit always counts as floor 20.
            if (BeyondPlugin.Instance?.RiftWalk?.TrySummonVisit(player, out run, out slot) == true)
            { floor = 20; rift = true; return true; }
            return BeyondPlugin.Instance?.Runtime?.Client?.TrySummonVisit(player, out run, out slot, out floor) ?? false;
        }

        internal static bool ValidCredit(string run, Player owner, Vector3 victimPosition, bool rift)
        {
            // Credit needs a well-formed run id, a live owner with a nonzero player id who is not
            // teleporting, and a finite victim position, before the rift or runtime check is
            // asked.
            if (!ValidRun(run) || owner == null || owner.GetPlayerID() == 0L || owner.IsDead()
                || owner.IsTeleporting() || ZNet.instance == null || !Finite(victimPosition)) return false;
            return rift
                ? BeyondPlugin.Instance?.RiftWalk?.ValidSummonCredit(run, owner, victimPosition) == true
                : BeyondPlugin.Instance?.Runtime?.ValidSummonCredit(run, owner, victimPosition) ?? false;
        }

        internal static bool ContainsLocal(Player player, Vector3 position)
        {
            // A NaN or infinite position is rejected before any lookup.
            if (!Finite(position) || !TryLocal(player, out _, out _, out _, out bool rift)) return false;
            return rift
                ? BeyondPlugin.Instance?.RiftWalk?.SummonPosition(position) == true
                : BeyondPlugin.Instance?.Runtime?.Client?.SummonPosition(position) == true;
        }

        /// <summary>
        /// Blocks creation for the local player when any visit marker, confinement or presence
        /// inside Beyond applies, unless a valid summon visit is active; that visit lifts the
        /// block.
        /// </summary>
        internal static bool BlockCreation(Player player) =>
            player != null && player == Player.m_localPlayer && ZNet.instance != null
            && (VisitChainMarker.Has(player) || RiftVisitMarker.Has(player)
                || BeyondPlugin.Instance?.Runtime?.Client?.IsConfined(player) == true
                || BeyondPlugin.Instance?.Runtime?.Client?.IsInsideBeyond == true)
            && !TryLocal(player, out _, out _, out _, out _);

        /// <summary>
        /// The run id must be 32 hex digits without hyphens (format N), and the all-zero GUID is
        /// refused.
        /// </summary>
        internal static bool ValidRun(string run) =>
            System.Guid.TryParseExact(run, "N", out var g) && g != System.Guid.Empty;

        static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
    }

    internal static class BossLootProgression
    {
        /// <summary>
        /// Maps the context biome to a floor number (Meadows to 2, up to DeepNorth to 15) and
        /// checks the item against that floor. Unknown biomes map to 0.
        /// </summary>
        internal static bool Allows(PassiveTree.Loot.LootDrops.Context context, string id) =>
            Allows(context, id, context.Biome switch
            {
                "Meadows" => 2, "BlackForest" => 4, "Swamp" => 6,
                "Mountain" => 8, "Plains" => 10, "Mistlands" => 12,
                "AshLands" => 14, "DeepNorth" => 15, _ => 0,
            });

        /// <summary>
        /// Boss prefab names map to progression tiers 1 to 8; any other source is tier 0.
        /// </summary>
        internal static int Tier(string source) => source switch
        {
            "Eikthyr" => 1, "gd_king" => 2, "Bonemass" => 3, "Dragon" => 4,
            "GoblinKing" => 5, "SeekerQueen" => 6, "Fader" => 7,
            "FrozenKing_p3" => 8, _ => 0,
        };

        /// <summary>
        /// Denies an item whose tier is above what the floor permits, or when there is no gate to
        /// check. Otherwise it allows the item once any defeat key at its tier or higher is
        /// present; for example, a tier 3 item passes with only the tier 5 key.
        /// </summary>
        internal static bool Allows(PassiveTree.Loot.LootDrops.Context context, string id, int floor)
        {
            // Source content is denied only when it is a known main-boss mat.
            int requiredTier = RequiredTier(id);
            if (requiredTier == 0) return true;
            if (requiredTier > Beyond.Core.ServerBossProgression.RequiredTier(floor)) return false;
            if (context.Gate == null) return false;
            // Any cleared defeat key at or above the required tier is enough.
            for (int tier = 8; tier >= requiredTier; tier--)
                if (context.Gate.HaveUniqueKey(Beyond.Core.ServerBossProgression.DefeatKey(tier))) return true;
            return false;
        }

        /// <summary>
        /// Tier-0 items always pass, whatever the authorized tier.
        /// </summary>
        internal static bool AllowsTier(string id, int authorizedTier) => RequiredTier(id) <= authorizedTier;

        /// <summary>
        /// Takes the highest of the explicit tier and the tier of any boss loot table listing the
        /// id; every catalog table is scanned on each call.
        /// </summary>
        static int RequiredTier(string id)
        {
            int explicitTier = id switch
            {
                "HardAntler" or "TrophyEikthyr" or "PT_EssenceOfEikthyr" or "PT_BrandEikthyr" => 1,
                "PT_BrandElder" or "CryptKey" or "TrophyTheElder" or "PT_EssenceOfTheElder" => 2,
                "Wishbone" or "TrophyBonemass" or "PT_EssenceOfBonemass" or "PT_BrandBonemass" => 3,
                "DragonTear" or "PT_BrandModer" or "TrophyDragonQueen" or "PT_EssenceOfModer" => 4,
                "PT_EssenceOfYagluth" or "PT_BrandYagluth" or "TrophyGoblinKing" or "YagluthDrop" => 5,
                "PT_BrandQueen" or "PT_EssenceOfTheQueen" or "TrophySeekerQueen" or "QueenDrop" => 6,
                "PT_BrandFader" or "PT_EssenceOfFader" or "TrophyFader" or "FaderDrop" => 7,
                "CrownJewel" or "FrozenKingDrop" or "PT_EssenceOfKall" or "PT_BrandKall" => 8,
                _ => 0,
            };
            int requiredTier = explicitTier;
            foreach (var table in PassiveTree.Loot.LootCatalog.Tables)
            {
                int creatureTier = 0;
                // A table's tier is that of its strongest boss creature; tables with no boss stay
                // 0 and are skipped.
                foreach (var creature in table.Creatures) creatureTier = System.Math.Max(creatureTier, Tier(creature));
                if (creatureTier == 0 || !table.Entries.Exists(entry => entry.Id == id)) continue;
                // For example, an id listed as tier 3 that also appears in a tier 7 boss table
                // needs tier 7.
                requiredTier = System.Math.Max(requiredTier, creatureTier);
            }
            return requiredTier;
        }

        /// <summary>
        /// Names the native creature for each pair of floors from 1 to 14; any other floor gives
        /// null.
        /// </summary>
        internal static string NativeMaterialSource(int floor) => floor switch
        {
            1 or 2 => "Deer", 3 or 4 => "Greydwarf_Elite", 5 or 6 => "Draugr_Elite",
            7 or 8 => "Wolf", 9 or 10 => "Goblin",
            11 or 12 => "Seeker", 13 or 14 => "Charred_Melee", _ => null,
        };
    }

    internal static class CharacterCheckpointReadiness
    {
        /// <summary>
        /// A pure gate: saving needs active false, a live game, local ownership, a nonzero
        /// character id and a matching profile, with no teleport, no cutscene and saving not
        /// disabled.
        /// </summary>
        internal static bool CanSave(bool active, bool gameAvailable, bool localOwner,
            long character, bool matchingProfile, bool teleporting, bool cutscene, bool savingDisabled)
            => !active && gameAvailable && localOwner && character != 0 && matchingProfile
               && !teleporting && !cutscene && !savingDisabled;
    }

}
