/*
 * Turns a prophecy reward category and lens into player-facing text, availability answers and,
 * finally, a frozen set of serialized items. Unavailable runs the gates that Freeze checks before
 * it writes anything. Freeze then records "started" evidence and builds each item through the
 * native LootDrops pipeline from one seeded random stream. It applies the post-creation affix and
 * atlas passes, and ends by storing base64 payloads, a digest and the state "frozen". When the
 * packet's reward file already exists, Freeze restores and returns the stored payloads instead of
 * rolling again. The equipment, rune and sigil pools call private LootDrops methods through
 * reflection, and Save and Restore define the payload layout.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Loot;
using Valheiman.Api;
using Rarity = PassiveTree.Rarity;

// Frontend prophecy evaluation delegates to the exact native LootDrops families.
internal static class ProphecyRewards
{
    /// <summary>
    /// Each built-in category maps to its localized text, and any other category falls through to
    /// the supply reward descriptions, so an unknown category gets whatever that helper returns.
    /// </summary>
    internal static string Description(string category) => category switch
    {
        "maps" => L.Text("One native treasure map for this reward level and world. Native kind weights, currency settings and filters apply."),
        "sigils" => L.Text("Fire, Frost, Lightning or Poison sigils; native recipe and loot gates apply."),
        "unique_gear" => L.Text("Guaranteed unique equipment, excluding jewels. Native source, progression and loot gates apply."),
        "unique_jewels" => L.Text("Guaranteed unique jewel. Native source, progression and loot gates apply."),
        "unique_weapons" => L.Text("Guaranteed unique weapon, shield or tool. Native source, progression and loot gates apply."),
        "unique_armour" => L.Text("Guaranteed unique helmet, chest armour, leg armour or cape. Native source, progression and loot gates apply."),
        "unique_accessories" => L.Text("Guaranteed unique jewel, ring, belt, quiver, trinket or utility item. Native source, progression and loot gates apply."),
        _ => Pov6SupplyRewards.Description(category),
    };

    /// <summary>
    /// Routes the guaranteed-unique categories away from the ordinary equipment paths in
    /// description, availability, pool choice and generation.
    /// </summary>
    private static bool GuaranteedUniqueCategory(string category)
        => ProphecyUniqueRules.IsGuaranteed(category);

    /// <summary>
    /// Collects sentence fragments in a fixed order and joins them with spaces. Supply categories
    /// (runes, sigils, maps and supply rewards) stop after the charge-rate, shared-speed and
    /// per-charge fragments, so tier, unique and lucky modifiers are never described for them.
    /// </summary>
    internal static string LensDescription(string category, string lens)
    {
        var extras = new List<string>(4);
        // rate is a percentage where 100 means unchanged, so only other values are shown; the
        // shared speed bonus is shown only when positive.
        int rate = ProphecyLensRules.RatePercent(lens), speed = ProphecyLensRules.SharedBonusPercent(lens);
        if (rate != 100) extras.Add(L.Format("{0}% charge speed.", rate));
        if (speed > 0) extras.Add(L.Format("+{0}% speed to other slots.", speed));
        if (ProphecyLensRules.ItemsPerCharge(lens) > 1) extras.Add(L.Text("2 drops per charge."));
        bool supply = category is "runes" or "sigils" or "maps" || Pov6SupplyRewards.IsCategory(category);
        if (supply)
        {
            if (extras.Count > 0) return string.Join(" ", extras);
            // With no fragments, the "clear" lens reads as normal charging, while any other lens
            // on a supply reward states plainly that it gives no bonus here.
            return lens == "clear" ? L.Text("Normal charging.") : L.Text("No bonus for this reward.");
        }
        bool guaranteedUnique = GuaranteedUniqueCategory(category);
        double tierBias = ProphecyLensRules.TierBias(lens);
        // Tier bias is not described for guaranteed uniques because their native affix tiers stay
        // fixed; a bias of 2 or more is worded as strong.
        if (tierBias > 0 && !guaranteedUnique)
            extras.Add(tierBias >= 2 ? L.Text("Strong higher-tier bias.") : L.Text("Higher-tier affixes."));
        // Jewels get the tier-bias line but not the rift unlock or ascension lines, which speak
        // only of equipment affixes.
        if (tierBias > 0 && !guaranteedUnique && category != "jewels")
        {
            extras.Add(L.Text("Rift 4/7/9 unlock T3/T2/T1 equipment affixes."));
            // Rank 9 is the bottom of the stated Rift 9-10 band, so the ascension line appears
            // only if this lens would ascend at that rank.
            if (ProphecyRiftQualityRules.ShouldAscend(9, lens))
                extras.Add(L.Text("Rift 9-10: eligible equipment arrives Ascended to Deep North (one Ascension)."));
        }
        // The displayed unique chance multiplies the lens multiplier by 1 + b/(1+b), where b is
        // tier bias: multiplier 2 with bias 1 gives 2 × 1.5 = 3, shown as "3x", and with bias 2
        // gives 2 × 1.667, shown as "3.33x". An empty category skips the availability lookup and
        // always shows the multiplier.
        int unique = ProphecyLensRules.UniqueMultiplier(lens);
        int lucky = ProphecyLensRules.LuckyChancePercent(lens);
        // Guaranteed uniques ignore the lens multiplier and tier bias, so those modifiers are
        // named as not applying instead of being dropped silently.
        if (guaranteedUnique)
        {
            extras.Add(L.Text("Unique guaranteed."));
            if (unique > 0) extras.Add(L.Text("Unique-chance bonuses do not apply."));
            if (tierBias > 0) extras.Add(L.Text("Native unique affix tiers stay fixed."));
        }
        else if (unique > 0)
            extras.Add(category.Length > 0 && !MatchingUniqueAvailable(category) ? L.Text("No matching uniques at this tier.") : L.Format("{0}x eligible unique chance (cap 1%).", (unique * (1d + tierBias / (1d + tierBias))).ToString("0.##", CultureInfo.InvariantCulture)));
        // A lucky chance of exactly 100 is phrased as always lucky; other positive values show the
        // percentage, and both report the candidate roll count.
        if (lucky > 0) extras.Add(lucky == 100
            ? L.Format("Lucky values: {0} rolls.", ProphecyLensRules.LuckyCandidates(lens))
            : L.Format("{0}% lucky values ({1} rolls).", lucky, ProphecyLensRules.LuckyCandidates(lens)));
        return extras.Count == 0 ? L.Text("Normal charging.") : string.Join(" ", extras);
    }

    /// <summary>
    /// Player ID whose results currently fill UniqueAvailability; a different local player clears
    /// the cache so answers never carry across characters.
    /// </summary>
    private static long _availabilityOwner;
    /// <summary>
    /// Per-category cache of the floor checked, the unscaled time of the check and the answer.
    /// </summary>
    private static readonly Dictionary<string, (int Floor, float Observed, bool Available)> UniqueAvailability = new(StringComparer.Ordinal);
    /// <summary>
    /// Answers whether any unique of the category is eligible on the player's next floor. It
    /// returns false with no local player, before the XP bridge is ready, or for a non-reward
    /// category, and any exception is reported and also counts as false.
    /// </summary>
    private static bool MatchingUniqueAvailable(string category)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !ProphecyXpBridge.Ready || !ProphecyCatalogue.IsReward(category)) return false;
        if (_availabilityOwner != player.GetPlayerID()) { UniqueAvailability.Clear(); _availabilityOwner = player.GetPlayerID(); }
        try
        {
            // The floor is the highest saved floor plus one, clamped to 1..20: highest 20 gives
            // 21, clamped to 20, and highest 0 gives 1.
            int floor = Math.Max(1, Math.Min(20, CharacterSave.Get(player).highest + 1));
            float now = UnityEngine.Time.unscaledTime;
            // A cached answer is reused only for the same floor within one second of unscaled
            // time; the now >= Observed test rejects an entry stamped later than the current time.
            if (UniqueAvailability.TryGetValue(category, out var cached) && cached.Floor == floor && now >= cached.Observed && now - cached.Observed < 1f)
                return cached.Available;
            bool available = ProphecyRewardQuality.HasEligibleUnique(Context(player, floor, "prophecy:availability"),
                category, (item, prefab) => UniqueCategory(item, prefab, category));
            UniqueAvailability[category] = (floor, now, available);
            return available;
        }
        catch (Exception ex) { ProphecyFeedback.Report(ex, "Prophecies need attention. Your saved progress is safe."); return false; }
    }

    /// <summary>
    /// Returns an empty string when the category can be generated, otherwise a localized reason.
    /// Global gates (catalogue, XP bridge, item registration, loot switch) run before category
    /// pools, so the first failing gate names the reason. Freeze calls this with the reservation
    /// floor before writing any evidence; other callers default to floor 20.
    /// </summary>
    internal static string Unavailable(Player player, string category, int floor = 20)
    {
        try
        {
            if (!ProphecyCatalogue.IsReward(category)) return L.Text("Unknown reward category.");
            if (!ProphecyXpBridge.Ready) return L.Text("Prophecy rewards are unavailable with this mod setup.");
            // Validate may throw; the catch turns any exception into the reported generic message.
            ProphecyRewardQuality.Validate();
            if (ObjectDB.instance == null) return L.Text("Wait for native item registration.");
            // Torches are refused with a specific message here, and Category also rejects them, so
            // no torch base can enter a pool.
            if (category is "torches") return L.Text("PoV excludes torches from equipment rewards. No substitute is generated.");
            if (LootSystem.Disabled) return L.Text("PoV loot is disabled.");
            if (category == "maps") return ProphecyMapRewards.Unavailable(Context(player, floor, "prophecy:availability"));
            if (Pov6SupplyRewards.IsCategory(category)) return Pov6SupplyRewards.Unavailable(Context(player, floor, "prophecy:availability"), category, false);
            // The drop-rate gate applies only to ordinary equipment categories; runes, sigils,
            // jewels and guaranteed uniques bypass it. A NaN or infinite rate is treated like
            // zero.
            if (!GuaranteedUniqueCategory(category) && category is not "runes" and not "sigils" and not "jewels" && (LootSystem.DropRate <= 0f || !float.IsFinite(LootSystem.DropRate))) return L.Text("PoV equipment drops are disabled.");
            // Picks the loot group whose boss-source switch governs the category: guaranteed
            // uniques use Boss, runes and sigils use Rune, jewels use Jewel, and everything else
            // uses Equipment.
            var source = GuaranteedUniqueCategory(category) ? LootSystem.Group.Boss
                : category is "runes" or "sigils" ? LootSystem.Group.Rune
                : category == "jewels" ? LootSystem.Group.Jewel : LootSystem.Group.Equipment;
            if (!LootSystem.Allows(source, "boss")) return L.Text("This reward group is disabled for boss sources in PoV.");
            var context = Context(player, floor, "prophecy:availability");
            // For guaranteed uniques the only remaining question is whether an eligible unique
            // exists; unique jewels get their own wording.
            if (GuaranteedUniqueCategory(category)) return ProphecyRewardQuality.HasEligibleUnique(context, category,
                (item, prefab) => UniqueCategory(item, prefab, category)) ? "" : category == "unique_jewels" ?
                L.Text("No unique jewel meets the native source, tier, loot settings and filters.") : L.Text("No unique equipment meets the native source, tier, loot settings and filters.");
            if (category == "runes" && RunePool(context).Count == 0) return L.Text("No native rune meets your current PoV currency settings.");
            if (category == "sigils" && SigilPool(context).Count == 0) return L.Text("No elemental sigil meets the enabled native recipe, source tier, currency settings and filters.");
            // Jewels need at least one unfiltered base with a registered ItemDrop prefab, because
            // Freeze picks its jewel base from the unfiltered bases.
            if (category == "jewels" && !Jewels.Bases.Any(kind => !LootFilter.Blocked(kind.Id) && ObjectDB.instance.GetItemPrefab(kind.Id)?.GetComponent<ItemDrop>() != null)) return L.Text("No native jewel base is available.");
            // Every remaining equipment category needs a non-empty pool at this floor; bombs,
            // traps and paired weapons get specific explanations.
            if (category is not "runes" and not "sigils" and not "jewels" && EquipmentPool(player, floor, category).Count == 0) return category switch
            {
                "bombs" => L.Text("No enabled, affix-compatible bomb base is available in PoV's equipment pool."),
                "traps" => L.Text("No enabled, affix-compatible trap base is available in PoV's equipment pool."),
                "paired" => L.Text("No native paired weapon is eligible at this tier. Separate one-handed items are not a paired base."),
                _ => L.Text("No compatible base is available at this progression tier."),
            };
            return "";
        }
        catch (Exception ex) { return ProphecyFeedback.Report(ex, L.Text("Rewards are unavailable right now.")); }
    }

    /// <summary>
    /// Freezes a reservation into serialized items, or returns the items already frozen for it. It
    /// returns null after calling notice when Unavailable gives a reason, and throws when evidence
    /// is incomplete or generation strays from the promised packet. Evidence is written as
    /// "started" before any item exists and rewritten with payloads, digest and "frozen" at the
    /// end.
    /// </summary>
    internal static string[] Freeze(Player player, ProphecyReservation reservation, Action<string> notice)
    {
        // One evidence file per packet, under the owner's rewards folder.
        string path = Path.Combine(ProphecyOwnerEvidence.Folder(player), "rewards", reservation.PacketId + ".json");
        // identity joins every reservation field that shapes the reward with a rules tag; it is
        // stored in the evidence and handed to the reader when replaying.
        string identity = reservation.EventId + "|" + reservation.Slot + "|" + reservation.RewardId + "|" + reservation.LensId
            + "|" + reservation.Floor + "|" + reservation.RewardTier + "|" + reservation.ItemCount
            + "|beyond-prophecies-4";
        // The saved payload is supplied by the exact written file. Never
        // return a prior-process cache: that version may be legacy or absent.
        if (File.Exists(path))
        {
            string[] existing = ProphecyRewardFreezeEvidence.Read(ProphecyOwnerEvidence.Read(path, 262144), player.GetPlayerID(), identity,
                reservation.PacketId, reservation.LensId, reservation.ItemCount);
            // Decode every payload before side effects. A cross-version reward
            // keeps the exact original packet.
            foreach (string payload in existing) Restore(payload);
            return existing;
        }
        // A retained backup/temp is unproven replay evidence.  Refuse to
        // regenerate (or inject) loot from incomplete material.
        if (File.Exists(path + ".bak") || File.Exists(path + ".tmp"))
            throw new InvalidDataException("Prophecy reward primary is missing; exact originals retained without reroll.");
        // Availability is checked before the early-Rift refusal, so an unavailable reward reports
        // its reason and keeps charges banked instead of throwing.
        string unavailable = Unavailable(player, reservation.RewardId, reservation.Floor);
        if (unavailable.Length != 0) { notice(unavailable + " Charges remain banked."); return null; }
        if (reservation.Source.EarlyRift) throw new InvalidOperationException("Early Rift credits cannot prepare additional Prophecy loot; existing charges remain banked.");
        // The atlas snapshot is captured once, written into the evidence and shared by every item
        // roll, so all items in the packet see the same atlas state.
        ProphecyAtlasRewards.Snapshot atlas = ProphecyAtlasRewards.Capture(player, reservation.RewardId);
        // The context's event id carries the packet id, keeping this packet's loot context
        // distinct from the availability probe's.
        var context = Context(player, reservation.Floor, "prophecy:" + reservation.PacketId);
        if (reservation.RewardId == "maps") ProphecyMapRewards.PrepareContext(context);
        // The evidence records the lens parameters, character, packet, identity and atlas snapshot
        // in force when generation began.
        JObject evidence = new()
        {
            ["schema"] = 3, ["rules"] = 4, ["tierBias"] = ProphecyLensRules.TierBias(reservation.LensId),
            ["uniqueMultiplier"] = ProphecyLensRules.UniqueMultiplier(reservation.LensId),
            ["luckyChance"] = ProphecyLensRules.LuckyChancePercent(reservation.LensId),
            ["luckyCandidates"] = ProphecyLensRules.LuckyCandidates(reservation.LensId),
            ["character"] = player.GetPlayerID(), ["packet"] = reservation.PacketId, ["identity"] = identity, ["state"] = "started",
            ["event"] = reservation.EventId, ["atlas"] = ProphecyAtlasRewards.Evidence(atlas),
        };
        // riftQuality records the rank, the lens and whether ascension applies at that rank.
        evidence["riftQuality"] = new JObject
        {
            ["policy"] = "rift-affix-1",
            ["rank"] = reservation.RewardTier,
            ["lens"] = reservation.LensId,
            ["ascension"] = ProphecyRiftQualityRules.ShouldAscend(reservation.RewardTier, reservation.LensId),
        };
        // Maps also record the world origin and an array that the map generator's callback appends
        // to, rewriting the file after each prepared entry.
        if (reservation.RewardId == "maps")
        {
            evidence["mapOrigin"] = new JObject { ["x"] = context.Pos.x, ["z"] = context.Pos.z, ["world"] = ZNet.instance.GetWorldUID(), ["level"] = context.Level };
            evidence["mapPrepared"] = new JArray();
        }
        // First write happens before any random draw, so a file exists even if generation then
        // throws.
        ProphecyOwnerEvidence.Write(path, evidence);
        // Context.Rarity carries the lens tier bias into native generation.
        context.Rarity = (float)ProphecyLensRules.TierBias(reservation.LensId);
        // Seeds System.Random from the first four bytes of a new GUID, so each fresh freeze rolls
        // independently; this one instance drives every choice below.
        var random = new System.Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0));
        var byteList = new List<string>(reservation.ItemCount);
        // Unity's global random state is saved, reseeded from the same stream for native code that
        // draws from it, and restored in the finally block even when generation throws.
        var savedState = UnityEngine.Random.state;
        try
        {
            UnityEngine.Random.InitState(random.Next());
            bool guaranteedUnique = GuaranteedUniqueCategory(reservation.RewardId);
            bool supply = Pov6SupplyRewards.IsCategory(reservation.RewardId);
            bool map = reservation.RewardId == "maps";
            // A gear pool is built only for ordinary equipment categories; the other families get
            // null and never reach the branch that indexes it.
            List<UnityEngine.GameObject> pool = guaranteedUnique || supply || map || reservation.RewardId is "runes" or "sigils" or "jewels" ? null : EquipmentPool(player, reservation.Floor, reservation.RewardId);
            // Runes and sigils get a weighted currency pool; every other category leaves
            // rewardPool null, which also turns off the optional unique roll below.
            List<LootCatalog.CurrencyDef> rewardPool = reservation.RewardId == "runes" ? RunePool(context) : reservation.RewardId == "sigils" ? SigilPool(context) : null;
            for (int i = 0; i < reservation.ItemCount; i++)
            {
                LootDrops.Reward reward;
                LootDrops.Reward transientReward;
                // transientReward holds a pre-chosen unique: none for supply and maps, a mandatory
                // one for guaranteed categories, and an optional lens-driven roll for equipment
                // and jewels.
                if (supply || map) transientReward = null;
                else if (guaranteedUnique)
                {
                    // An empty guaranteed pool at this point throws rather than falling back to
                    // another reward.
                    LootDrops.Reward forced = ProphecyRewardQuality.GuaranteedUnique(context, reservation.RewardId, random,
                        (item, prefab) => UniqueCategory(item, prefab, reservation.RewardId))
                        ?? throw new InvalidOperationException("The guaranteed native unique pool changed after preparation; exact evidence retained without a fallback.");
                    transientReward = forced;
                }
                else
                {
                    LootDrops.Reward forcedUnique = rewardPool != null ? null : ProphecyRewardQuality.TryUnique(context, reservation.RewardId,
                        reservation.LensId, random, (item, prefab) => UniqueCategory(item, prefab, reservation.RewardId),
                        ProphecyAtlasRewards.UniqueChance(atlas));
                    transientReward = forcedUnique;
                }
                // The map callback records each prepared draw, or null, into the evidence and
                // saves the file at once.
                if (map) reward = ProphecyMapRewards.Reward(context, random, prepared =>
                {
                    JArray prepareds = (JArray)evidence["mapPrepared"];
                    prepareds.Add(prepared == null ? null : new JObject
                    {
                        ["prefab"] = prepared.Prefab == null ? null : prepared.Prefab.name,
                        ["stack"] = prepared.Stack, ["gear"] = prepared.Gear,
                        ["jewel"] = prepared.Jewel, ["unique"] = prepared.Unique,
                        ["data"] = prepared.Data == null ? null : JObject.FromObject(prepared.Data),
                    });
                    ProphecyOwnerEvidence.Write(path, evidence);
                });
                else if (supply) reward = Pov6SupplyRewards.Reward(context, reservation.RewardId, random);
                else if (transientReward != null) reward = transientReward;
                else if (rewardPool != null)
                {
                    // Weighted pick: roll is uniform in [0, total), weights are subtracted in
                    // order, and the first currency that brings roll to zero or below wins. With
                    // weights 3 and 1 and roll 3.5, 3.5 - 3 = 0.5 stays positive and 0.5 - 1 =
                    // -0.5 picks the second. The last entry is the default if rounding leaves roll
                    // slightly positive.
                    double total = rewardPool.Sum(currency => currency.Weight);
                    double roll = random.NextDouble() * total;
                    LootCatalog.CurrencyDef value = rewardPool[rewardPool.Count - 1];
                    foreach (LootCatalog.CurrencyDef currency in rewardPool)
                    {
                        roll -= currency.Weight;
                        if (roll <= 0) { value = currency; break; }
                    }
                    reward = new() { Prefab = ObjectDB.instance.GetItemPrefab(value.Id), Stack = 1 };
                }
                else if (reservation.RewardId == "jewels")
                {
                    var bases = Jewels.Bases.Where(kind => !LootFilter.Blocked(kind.Id)).ToArray();
                    // A jewel base is drawn uniformly from unfiltered bases and always made rare.
                    reward = new() { Prefab = ObjectDB.instance.GetItemPrefab(bases[random.Next(bases.Length)].Id), Jewel = true, Rarity = ItemRarity.Rare };
                }
                else
                {
                    // An equipment base is drawn uniformly from the sorted pool, with rarity
                    // capped at Rare.
                    var prefab = pool[random.Next(pool.Count)];
                    var rarity = Rarity.Capped(prefab.GetComponent<ItemDrop>().m_itemData, ItemRarity.Rare);
                    reward = new() { Prefab = prefab, Gear = true, Rarity = rarity };
                }
                List<ItemDrop.ItemData> materialized;
                // Both scopes wrap only materialization, passing floor, atlas, tier and lens to
                // native code and closing right after.
                using (EquipmentLootScope.Context(reservation.Floor)) using (ProphecyAtlasQualityScope.Open(context, reward, random, atlas, reservation.RewardTier, reservation.LensId))
                    materialized = LootDrops.Materialize(context, new List<LootDrops.Reward> { reward }, random);
                // The packet must yield exactly one item with a drop prefab and a stack of one;
                // Save and Restore depend on that shape.
                if (materialized.Count != 1 || materialized[0]?.m_dropPrefab == null || materialized[0].m_stack != 1)
                    throw new InvalidOperationException("Native prophecy materialization changed the promised packet; exact evidence retained.");
                var item = materialized[0];
                // The cheated flag is captured here and put back before saving, so the later
                // passes cannot change it.
                bool cheated = item.m_cheated;
                // This is not an alternate reward switch.  Ordinary families
                // reapply only the deliberately opted-in native audit helpers
                // after creation, still using the same context and RNG stream.
                if (supply) Pov6SupplyRewards.ValidateMaterialized(item, reward, context);
                if (map) ProphecyMapRewards.ValidateMaterialized(item, reward, context);
                // A promised unique must come out unique, still match its category and be natively
                // initialized, or the freeze throws.
                if (reward.Unique && (Rarity.Of(item) != ItemRarity.Unique || !UniqueCategory(item, item.m_dropPrefab, reservation.RewardId)
                    || !NativeUniqueRewards.Initialized(item)))
                    throw new InvalidOperationException("Native unique initialization differs from its promised reward; exact evidence retained without a fallback.");
                // Post-creation passes run only for equipment, jewels and uniques. Ascension and
                // rift affixes touch only non-unique, non-jewel gear, while the atlas pass applies
                // to all of them.
                if (rewardPool == null && !supply && !map)
                {
                    if (reward.Gear && !reward.Unique && !reward.Jewel)
                    {
                        item = ProphecyRiftAscension.Apply(item, reservation.RewardTier, reservation.LensId);
                        RiftAffixRewards.ApplyProphecy(item, random, reservation.RewardTier, reservation.LensId, atlas.Allocation.Effects);
                    }
                    ProphecyAtlasRewards.Apply(item, reservation.RewardId, reservation.LensId, random, atlas, reservation.RewardTier);
                }
                // Tags the origin with the first 32 characters of the packet id; a shorter id
                // makes the slice throw.
                BeyondItemOrigin.Created(item, "loot", reservation.PacketId[..32]);
                // Persist the post-affix native item so replay cannot roll
                // a different prefix/suffix or bonus than the owner froze.
                item.m_cheated = cheated;
                byteList.Add(Save(item));
            }
        }
        finally { UnityEngine.Random.state = savedState; }
        // Final write stores the payloads, a digest of their joined text and the frozen state.
        evidence["payloads"] = new JArray(byteList);
        evidence["digest"] = ProphecyOwnerEvidence.Digest(string.Join("|", byteList));
        evidence["state"] = "frozen";
        ProphecyOwnerEvidence.Write(path, evidence);
        return byteList.ToArray();
    }

    /// <summary>
    /// Shared synthetic loot context: a boss source at the trader hub centre, biome and loot level
    /// from the floor, quantity one, no stars and every special flag off. Callers vary only player,
    /// floor and identity.
    /// </summary>
    private static LootDrops.Context Context(Player player, int floor, string identity) => new()
    {
        Source = "boss", EventId = identity, Creature = "BeyondProphecy", Gate = player,
        Pos = SharedTraderHubSpace.Center, Biome = FloorCatalog.Biome(floor),
        Level = FloorCatalog.LootLevel(floor), Stars = 0, Boss = false, Corrupted = false,
        NoGear = false, Monolith = false,
        Quantity = 1,
    };

    /// <summary>
    /// Private LootDrops.GearPool(Player), resolved once by reflection; EquipmentPool checks its
    /// return type before invoking it.
    /// </summary>
    private static readonly MethodInfo GearPool = AccessTools.Method(typeof(LootDrops), "GearPool", new[] { typeof(Player) });
    /// <summary>
    /// Builds the bases for an equipment category. It copies the native gear pool under a floor
    /// scope so the native list stays unchanged, and for rings adds biome ring bases that are not
    /// craftable or that drop everywhere. It then keeps named, iconed, rarity-capable, unfiltered,
    /// non-unique, non-enveloped items that match the category. Distinct and an ordinal name sort
    /// give a stable order for the random index.
    /// </summary>
    private static List<UnityEngine.GameObject> EquipmentPool(Player player, int floor, string category)
    {
        if (GearPool?.ReturnType != typeof(List<UnityEngine.GameObject>)) throw new MissingMethodException("Inspected native GearPool is unavailable.");
        List<UnityEngine.GameObject> pool;
        using (EquipmentLootScope.Context(floor))
        {
        pool = new List<UnityEngine.GameObject>((List<UnityEngine.GameObject>)GearPool.Invoke(null, new object[] { player }));
        if (category == "rings")
        {
            string biome = FloorCatalog.Biome(floor);
            foreach (UnityEngine.GameObject prefab in Rings.LootBases(biome))
            {
                if (prefab == null) continue;
                if (!RingRecipes.Craftable(prefab.name) || Rings.DropsEverywhere(prefab.name)) pool.Add(prefab);
            }
        }
        }
        return pool.Where(prefab =>
        {
            var item = prefab?.GetComponent<ItemDrop>()?.m_itemData;
            return item != null && !item.m_shared.m_questItem && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0
                && !string.IsNullOrWhiteSpace(item.m_shared.m_name) && Rarity.CanHave(item)
                && !LootFilter.Blocked(prefab.name) && !LootAffixes.HasUnique(prefab.name)
                && !GearEnvelope.Has(item)
                && Category(item, prefab, category);
        }).Distinct().OrderBy(prefab => prefab.name, StringComparer.Ordinal).ToList();
    }

    private static bool Category(ItemDrop.ItemData item, UnityEngine.GameObject prefab, string category)
    {
        // unique_gear accepts any rarity-capable item that is neither a jewel nor currency.
        if (category == "unique_gear") return Rarity.CanHave(item) && !Jewels.Is(item) && !Runes.IsCurrency(item);
        if (category == "unique_jewels")
        {
            var jewel = Jewels.Find(prefab.name);
            return jewel != null && jewel.Rarity == ItemRarity.Unique;
        }
        // Class targets compare the base's unique class with the category string itself.
        if (ProphecyUniqueRules.IsClassTarget(category)) return ProphecyRewards.UniqueClass(item, prefab) == category;
        var tags = ItemTags.Of(item);
        // IsKind accepts a "kind.X" tag or a matching tool profile; IsGrip accepts a weapon
        // carrying the grip tag, or a tool profile with that group bit.
        bool IsKind(WeaponKind kind) => tags.Has("kind." + kind) || ToolProfile(item, prefab).Kind == kind;
        bool IsGrip(string tag, WeaponGroup group) => tags.Has("weapon") && tags.Has(tag) || (ToolProfile(item, prefab).Groups & group) != 0;
        // Tag checks come first, with the tool profile as fallback for tool-type items. Combined
        // categories such as greatswords need both the kind and the grip, and any unknown category
        // is false.
        return category switch
        {
            "staves" => tags.Has("weapon") && (tags.Has("kind." + nameof(WeaponKind.ElementalMagic)) || tags.Has("kind." + nameof(WeaponKind.BloodMagic)) || tags.Has("kind.Scepters")),
            "blades" => tags.Has("kind." + nameof(WeaponKind.Swords)) || tags.Has("kind." + nameof(WeaponKind.Knives)),
            "bows" => tags.Has("kind." + nameof(WeaponKind.Bows)) || tags.Has("kind." + nameof(WeaponKind.Crossbows)),
            "armour" => tags.Has("armour"),
            "weapons" => tags.Has("weapon") || ToolProfile(item, prefab).Kind is not (WeaponKind.None or WeaponKind.Torches or WeaponKind.Tools),
            "one_handed" => IsGrip("one_handed", WeaponGroup.Hand),
            "two_handed" => IsGrip("two_handed", WeaponGroup.TwoHanded),
            "paired" => IsGrip("paired", WeaponGroup.Paired),
            "swords" => IsKind(WeaponKind.Swords),
            "knives" => IsKind(WeaponKind.Knives),
            "clubs" => IsKind(WeaponKind.Clubs),
            "polearms" => IsKind(WeaponKind.Polearms),
            "spears" => IsKind(WeaponKind.Spears),
            "axes" => IsKind(WeaponKind.Axes),
            "fist_weapons" => IsKind(WeaponKind.Fist),
            "bows_only" => IsKind(WeaponKind.Bows),
            "crossbows" => IsKind(WeaponKind.Crossbows),
            "elemental_staves" => IsKind(WeaponKind.ElementalMagic),
            "blood_staves" => IsKind(WeaponKind.BloodMagic),
            "sceptres" => IsKind(WeaponKind.Sceptres),
            // Newer tools use their native profile; the skill fallback
            // preserves the frozen semantics of already-older tool bases.
            "pickaxes" => IsKind(WeaponKind.Pickaxe) || item.m_shared.m_skillType == Skills.SkillType.Pickaxes,
            "bombs" => IsKind(WeaponKind.Bombs),
            "traps" => IsKind(WeaponKind.Traps),
            "torches" => false,
            "shields" => tags.Has("shield"),
            "bucklers" => tags.Has("shield") && tags.Has("shield.buckler"),
            "round_shields" => tags.Has("shield") && tags.Has("shield.round"),
            "tower_shields" => tags.Has("shield") && tags.Has("shield.tower"),
            "tools" => tags.Has("tool"),
            "helmets" => Equipment.Accepts("helmet", item),
            "chest_armour" => Equipment.Accepts("chest", item),
            "leg_armour" => Equipment.Accepts("legs", item),
            "capes" => Equipment.Accepts("cape", item),
            "trinkets" => CellAccepts(item, CellKind.Trinkets),
            "rings" => Equipment.IsRing(item),
            "belts" => Equipment.Accepts("belt", item),
            "quivers" => Equipment.Accepts("quiver", item),
            "utility" => CellAccepts(item, CellKind.Utility),
            "arming_swords" => IsKind(WeaponKind.Swords) && IsGrip("one_handed", WeaponGroup.Hand),
            "greatswords" => IsKind(WeaponKind.Swords) && IsGrip("two_handed", WeaponGroup.TwoHanded),
            "daggers" => IsKind(WeaponKind.Knives) && IsGrip("one_handed", WeaponGroup.Hand),
            "dual_knives" => IsKind(WeaponKind.Knives) && IsGrip("paired", WeaponGroup.Paired),
            "hand_axes" => IsKind(WeaponKind.Axes) && IsGrip("one_handed", WeaponGroup.Hand),
            "battleaxes" => IsKind(WeaponKind.Axes) && IsGrip("two_handed", WeaponGroup.TwoHanded),
            "dual_axes" => IsKind(WeaponKind.Axes) && IsGrip("paired", WeaponGroup.Paired),
            "dual_swords" => IsKind(WeaponKind.Swords) && IsGrip("paired", WeaponGroup.Paired),
            "hand_clubs" => IsKind(WeaponKind.Clubs) && IsGrip("one_handed", WeaponGroup.Hand),
            "sledgehammers" => IsKind(WeaponKind.Clubs) && IsGrip("two_handed", WeaponGroup.TwoHanded),
            _ => false,
        };
    }

    /// <summary>
    /// For the "jewels" category only unique jewels qualify; every other category uses the ordinary
    /// Category predicate.
    /// </summary>
    private static bool UniqueCategory(ItemDrop.ItemData item, UnityEngine.GameObject prefab, string category)
    {
        if (category == "jewels")
        {
            var jewel = Jewels.Find(prefab.name);
            return jewel != null && jewel.Rarity == ItemRarity.Unique;
        }
        return Category(item, prefab, category);
    }

    // Class is decided from the base itself (jewel tag first, then native
    // shared flags).
    private static string UniqueClass(ItemDrop.ItemData item, UnityEngine.GameObject prefab)
    {
        // A unique jewel is classed as a jewel; a non-unique jewel falls through and returns an
        // empty class on the next check.
        if (Jewels.Is(item))
        {
            var jewel = Jewels.Find(prefab.name);
            if (jewel != null && jewel.Rarity == ItemRarity.Unique) return ProphecyUniqueRules.Classify(false, false, false, true);
        }
        // Items that cannot have rarity, jewels and currency get an empty class and so match no
        // class target.
        if (!Rarity.CanHave(item) || Jewels.Is(item) || Runes.IsCurrency(item)) return "";
        var tags = ItemTags.Of(item);
        // The weapon, armour and accessory flags can overlap; Classify decides the resulting class
        // from the combination.
        bool weapon = tags.Has("weapon") || tags.Has("shield") || tags.Has("tool") || ToolProfile(item, prefab).Kind is not (WeaponKind.None or WeaponKind.Torches or WeaponKind.Tools);
        bool armour = Equipment.Accepts("helmet", item) || Equipment.Accepts("chest", item)
            || Equipment.Accepts("legs", item) || Equipment.Accepts("cape", item);
        bool accessory = Equipment.IsRing(item) || Equipment.Accepts("belt", item)
            || Equipment.Accepts("quiver", item) || CellAccepts(item, CellKind.Trinkets)
            || CellAccepts(item, CellKind.Utility);
        return ProphecyUniqueRules.Classify(weapon, armour, accessory, false);
    }

    // Category matching compares the live profile against a local clone whose
    // drop prefab is overridden instead of mutating native content.
    private static WeaponProfile ToolProfile(ItemDrop.ItemData item, UnityEngine.GameObject prefab)
    {
        // Non-tool items get a default profile, so IsKind and IsGrip rely on tags alone for them.
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool) return default;
        // The item is cloned only when its drop prefab differs from the prefab being tested, so
        // the lookup sees the right prefab without changing the original.
        var clone = item; if (item.m_dropPrefab != prefab) { clone = item.Clone(); clone.m_dropPrefab = prefab; } return WeaponAffixes.For(clone);
    }

    /// <summary>
    /// True when any equipment cell of the given kind accepts the item.
    /// </summary>
    private static bool CellAccepts(ItemDrop.ItemData item, Valheiman.Api.CellKind kind)
    {
        foreach (CellInfo cell in Valheiman.Api.Equipment.Cells) if (cell.Kind == kind && Valheiman.Api.Equipment.Accepts(cell.Id, item)) return true;
        return false;
    }

    /// <summary>
    /// Private LootDrops.CurrencyOpen, resolved once by reflection and expected to return bool.
    /// </summary>
    private static readonly MethodInfo CurrencyOpen = AccessTools.Method(typeof(LootDrops), "CurrencyOpen", new[] { typeof(LootDrops.Context), typeof(LootSystem.Gate), typeof(LootCatalog.CurrencyDef) });
    /// <summary>
    /// Runes must be sold as simple-rune offers, have a positive finite weight, be uncorrupted,
    /// unfiltered, at or above their minimum level and registered as an ItemDrop, and pass the
    /// native Rune-group gate. Results are sorted by id.
    /// </summary>
    private static List<LootCatalog.CurrencyDef> RunePool(LootDrops.Context context)
    {
        LootCatalog.Ensure();
        if (CurrencyOpen?.ReturnType != typeof(bool)) throw new MissingMethodException("Inspected native currency eligibility is unavailable.");
        var simpleRunes = new HashSet<string>(ShopCatalogue.Offers.Where(offer => offer.Product == ShopProduct.SimpleRune).Select(offer => offer.Prefab), StringComparer.Ordinal);
        return LootCatalog.Currency.Where(rune => simpleRunes.Contains(rune.Id) && rune.Weight > 0 && float.IsFinite(rune.Weight) && !rune.Corrupted && !LootFilter.Blocked(rune.Id) && context.Level >= rune.MinLevel)
            .Where(rune => ObjectDB.instance.GetItemPrefab(rune.Id)?.GetComponent<ItemDrop>() != null)
            .Where(rune => Equals(CurrencyOpen.Invoke(null, new object[] { context, LootSystem.GateOf(LootSystem.Group.Rune), rune }), true))
            .OrderBy(rune => rune.Id, StringComparer.Ordinal).ToList();
    }

    // Real elemental runes only: Essence resource -> native Sigil of...
    // recipe.
    private static readonly (string Sigil, string Essence)[] ElementalSigils =
    {
        ("PT_SigilOfFire", "PT_EssenceOfFire"), ("PT_SigilOfFrost", "PT_EssenceOfFrost"),
        ("PT_SigilOfLightning", "PT_EssenceOfLightning"), ("PT_SigilOfPoison", "PT_EssenceOfPoison"),
    };
    /// <summary>
    /// Each of the four sigils needs a slot rune with a recipe, a known boss sigil, an unfiltered
    /// valid item and an enabled recipe that consumes its essence. Each eligible essence entry then
    /// becomes a sigil entry.
    /// </summary>
    private static List<LootCatalog.CurrencyDef> SigilPool(LootDrops.Context context)
    {
        LootCatalog.Ensure();
        var currencyOpen = CurrencyOpen ?? throw new MissingMethodException("Inspected native currency eligibility is unavailable.");
        if (currencyOpen.ReturnType != typeof(bool)) throw new MissingMethodException("Inspected native currency eligibility is unavailable.");
        var result = new List<LootCatalog.CurrencyDef>();
        // A zero, negative or non-finite currency multiplier yields an empty pool.
        if (ObjectDB.instance == null || LootSystem.CurrencyMultiplier <= 0f || !float.IsFinite(LootSystem.CurrencyMultiplier)) return result;
        var gate = LootSystem.GateOf(LootSystem.Group.Rune);
        foreach (var pair in ElementalSigils)
        {
            var kind = Runes.All.Find(candidate => candidate.Id == pair.Sigil && candidate.Cat == Runes.RuneCat.Slot);
            if (kind == null || string.IsNullOrEmpty(kind.Recipe) || !BossSigils.Known(pair.Sigil) || LootFilter.Blocked(pair.Sigil)) continue;
            var item = ObjectDB.instance.GetItemPrefab(pair.Sigil)?.GetComponent<ItemDrop>()?.m_itemData;
            if (item?.m_shared == null || item.m_shared.m_questItem || item.m_shared.m_maxStackSize < 1) continue;
            bool hasRecipe = false;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_item.gameObject.name == pair.Sigil && recipe.m_resources != null
                    && recipe.m_resources.Any(resource => resource?.m_resItem != null && resource.m_amount > 0 && resource.m_resItem.gameObject.name == pair.Essence))
                    hasRecipe = true;
            if (!hasRecipe) continue;
            var candidates = LootCatalog.Currency.Where(entry => entry.Id == pair.Sigil).ToArray();
            foreach (LootCatalog.CurrencyDef essence in LootCatalog.Currency)
            {
                if (essence.Id != pair.Essence || !CurrencyEligible(essence, context) || LootFilter.Blocked(essence.Id)
                    || !Equals(currencyOpen.Invoke(null, new object[] { context, gate, essence }), true)) continue;
                if (candidates.Length == 0)
                {
                    Add(essence, null);
                    continue;
                }
                foreach (var sigil in candidates) if (CurrencyEligible(sigil, context)) Add(essence, sigil);
            }
            void Add(LootCatalog.CurrencyDef essence, LootCatalog.CurrencyDef explicitSigil)
            {
                // An explicit sigil entry supplies tier and weight, otherwise the essence does,
                // and the level range is the intersection: essence 3..10 with sigil 5..12 gives
                // 5..10. The stack is fixed at one, and the entry is rechecked against eligibility
                // and the native gate.
                var entry = new LootCatalog.CurrencyDef { Id = pair.Sigil, Family = "sigils", Tier = explicitSigil?.Tier ?? essence.Tier, Weight = explicitSigil?.Weight ?? essence.Weight, MinLevel = Math.Max(essence.MinLevel, explicitSigil?.MinLevel ?? essence.MinLevel), MaxLevel = Math.Min(essence.MaxLevel, explicitSigil?.MaxLevel ?? essence.MaxLevel), StackMin = 1, StackMax = 1 };
                if (CurrencyEligible(entry, context) && Equals(currencyOpen.Invoke(null, new object[] { context, gate, entry }), true)) result.Add(entry);
            }
        }
        // Ordinal sort keeps the weighted pick in Freeze stable across calls.
        return result.OrderBy(entry => entry.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Eligible entries have a positive finite weight, are uncorrupted, and have the context level
    /// within [MinLevel, MaxLevel].
    /// </summary>
    private static bool CurrencyEligible(LootCatalog.CurrencyDef entry, LootDrops.Context context) => entry.Weight > 0 && float.IsFinite(entry.Weight) && !entry.Corrupted && context.Level >= entry.MinLevel && !(context.Level > entry.MaxLevel);

    // A version byte names the exact deterministic schema. These bytes are
    // local and never sent to other clients.
    private const int ItemVersion = 110;
    /// <summary>
    /// Writes the prefab name, the version byte and the native item data, then base64-encodes the
    /// result; payloads over 6000 bytes throw.
    /// </summary>
    internal static string Save(ItemDrop.ItemData item)
    {
        var package = new ZPackage(); package.Write(item.m_dropPrefab.name); package.Write((byte)ItemVersion); item.Save(package);
        var bytes = package.GetArray();
        if (bytes.Length > 6000) throw new InvalidDataException("Native prophecy item exceeds its bounded payload.");
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Reverses Save. 8192 base64 characters decode to at most 6144 bytes, which covers Save's
    /// 6000-byte limit (8000 characters).
    /// </summary>
    internal static ItemDrop.ItemData Restore(string payload)
    {
        if (payload.Length > 8192) throw new InvalidDataException("Prophecy payload exceeds its bound.");
        var package = new ZPackage(Convert.FromBase64String(payload));
        string prefabName = package.ReadString();
        int version = package.ReadByte();
        // An empty or overlong prefab name, or any version byte other than ItemVersion, is
        // rejected before the item lookup.
        if (prefabName.Length == 0 || prefabName.Length > 128 || version != ItemVersion) throw new InvalidDataException("Unsupported prophecy saved-item payload.");
        var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
        var data = prefab?.GetComponent<ItemDrop>()?.m_itemData;
        if (data == null) throw new InvalidOperationException("A supplying mod or native item is missing. The exact prophecy reward is retained.");
        // Load fills an instance in place. Clone the native ItemData so we
        // never mutate the immutable prefab's blueprint.
        var item = data.Clone(); item.m_dropPrefab = prefab;
        // Load returns an identity that must equal the stable hash of the prefab name, so data
        // saved for another prefab is rejected.
        int observedIdentity = ItemDrop.ItemData.Load(package, item, (global::Version.Item)version);
        if (observedIdentity != prefabName.GetStableHashCode()) throw new InvalidDataException("Prophecy item identity differs from its frozen payload.");
        // The item must hold a single stack, finite durability and quality of at least one, and
        // every byte of the package must be consumed.
        if (item.m_stack != 1 || !float.IsFinite(item.m_durability) || item.m_quality < 1 || package.GetPos() != package.Size())
            throw new InvalidDataException("Invalid prophecy item evidence; no inventory mutation is authorized.");
        return item;
    }
}
