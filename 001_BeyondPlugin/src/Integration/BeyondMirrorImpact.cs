/*
 * Routes several game behaviours through the plugin's own rules, mostly by Harmony patches. A
 * projectile component hands its spawned object to run-effect tracking, and a static path helper
 * resolves local storage and archives legacy data files. Difficulty presets are stored on network
 * objects, and a transpiler sends every durability write in chosen game methods through a single
 * check. Loot patches suppress drops from the game and from another plugin. Equipment reward
 * patches widen that plugin's gear candidate list by floor, and a per-call lease keeps the pool
 * floor valid only for the patched call.
 */
using Beyond.Plugin;
using Beyond.Plugin.World;
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Jotunn.Managers;
using Beyond.Core;
using Beyond.Plugin.Integration;
namespace Beyond.Plugin.Integration;
internal sealed class BeyondMirrorImpact : MonoBehaviour, IProjectile
{
    /// <summary>
    /// Only the owner is used; velocity, hit data, item and ammo are ignored, and the spawned
    /// object is registered with run-effect tracking for that owner.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) =>
        BeyondCombatEffects.TrackRunEffect(gameObject, owner);
    public string GetTooltipString(int itemQuality) => "";
}
internal static class BeyondDataPaths
{
    /// <summary>
    /// Stays null until Initialize finishes, so any path built before then throws from Root.
    /// </summary>
    private static string? _root;
    /// <summary>
    /// When set and it returns a non-null authority for a character id, Character resolves through
    /// the server character store instead of the local characters folder.
    /// </summary>
    internal static Func<long, string?>? CharacterAuthority;
    public static string Root => _root ?? throw new InvalidOperationException("Beyond local storage is not initialized.");
    public static string ConfigBackups => Path.Combine(Root, "config-backups"); public static string CombatLogs => Path.Combine(Root, "combat-log");
    public static string RetainedBalance => Path.Combine(Root, "data", "retained-balance.json");
    /// <summary>
    /// The order matters: the storage base is chosen first, then the guard is configured, and only
    /// then does migration run, so the guard is active during migration. _root is assigned only
    /// after Migrate returns, so a failed call leaves earlier state in place.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            bool dedicated = LinuxStoragePaths.DedicatedServer(Paths.BepInExRootPath);
            string selected = StorageBaseSelection.Select(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetEnvironmentVariable("BEYOND_LOCAL_DATA"), Paths.BepInExRootPath, dedicated), runSource = ProfileDataStore.Location(selected, Paths.BepInExRootPath, dedicated);
            StoragePathGuard.Configure(selected, Paths.BepInExRootPath, runSource, configRoot: Paths.ConfigPath, requireConfigOutside: dedicated);
            _root = ProfileDataStore.Migrate(selected, Paths.BepInExRootPath, Paths.ConfigPath, null, null, dedicated);
        }
        catch { StoragePathGuard.Clear(); throw; }
    }
    /// <summary>
    /// Invariant culture keeps folder names stable across locales; world -5 maps to
    /// "data/worlds/-5".
    /// </summary>
    public static string World(long world) => Path.Combine(Root, "data", "worlds", world.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public static string Character(long character)
    {
        string? authority = CharacterAuthority?.Invoke(character);
        if (authority is null) return Path.Combine(Root, "data", "characters", character.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A non-null authority that fails the digest check throws rather than falling back to the
        // local folder.
        if (!ServerCharacterCheckpointState.Digest(authority)) throw new InvalidDataException("Invalid server character recovery authority.");
        return ServerCharactersStore.CharacterFolder(authority);
    }
    public static string LegacyWorld(long world) => Path.Combine(Root, "legacy-config", "worlds", world.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json");
    /// <summary>
    /// If the original is missing, the source is copied there. If it exists with the same SHA-256
    /// content, nothing happens. Differing content throws. The source file is never removed here.
    /// </summary>
    public static void PreserveSource(string source, string original)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
        if (!File.Exists(original)) File.Copy(source, original);
        else if (Hash(source) != Hash(original)) throw new InvalidDataException("Conflicting Beyond legacy world data; both originals retained. Manual recovery required.");
    }
    private static string Hash(string path)
    { using var stream = File.OpenRead(path); using var sha = System.Security.Cryptography.SHA256.Create(); return Convert.ToBase64String(sha.ComputeHash(stream)); }
    /// <summary>
    /// Moves the source file and each sidecar variant that exists into the folder, keeping file
    /// names. A file missing for any suffix is skipped.
    /// </summary>
    public static void ArchiveFamily(string source, string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (string suffix in new[] { "", ".bak", ".tmp", ".legacy.bak", ".pre-bank.bak" })
        {
            string path = source + suffix; if (!File.Exists(path)) continue;
            string target = Path.Combine(folder, Path.GetFileName(path));
            // On a name clash, n increments inside the name, trying ".retained-1" up to
            // ".retained-100". For example, "12.json" already present becomes
            // "12.json.retained-1".
            for (int n = 0; File.Exists(target) && n < 100; ) target = Path.Combine(folder, Path.GetFileName(path) + ".retained-" + ++n);
            // All 100 slots taken throws; variants moved earlier in the loop stay moved.
            if (File.Exists(target)) throw new IOException("Beyond legacy archive is full; original retained.");
            File.Move(path, target);
        }
    }
    /// <summary>
    /// Collects the distinct world ids from intent file names, then archives each world's family
    /// once into that world's legacy folder under the character id.
    /// </summary>
    public static void ArchiveCharacterIntents(long character)
    {
        string source = Path.Combine(Root, "legacy-config", "bank-intents", character.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!Directory.Exists(source)) return;
        var worlds = new HashSet<long>();
        foreach (string path in Directory.GetFiles(source))
        {
            string name = Path.GetFileName(path); int dot = name.IndexOf(".json", StringComparison.Ordinal);
            // IndexOf gives -1 when ".json" is absent and 0 when the name starts with it; neither
            // has a world number before it.
            if (dot < 1) continue;
            string suffix = name[dot..];
            // Only "N.json", "N.json.bak" and "N.json.tmp" count, and N must parse as a long. For
            // example, "42.json.bak" yields world 42.
            if (suffix is not (".json" or ".json.bak" or ".json.tmp") || !long.TryParse(name[..dot], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long world)) continue;
            worlds.Add(world);
        }
        // The set stops a world being archived once per variant, because ArchiveFamily already
        // moves every suffix of "N.json".
        foreach (long world in worlds)
        {
            ArchiveFamily(Path.Combine(source, world.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json"), Path.Combine(World(world), "legacy", "bank-intents",
                character.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
internal static class BeyondDifficulty
{
    internal const string Key = "mellarel.beyond.difficulty";
    internal static void Stamp(ZDO native, BeyondDifficultyPreset preset)
    {
        // Both checks must pass before writing. Stamping a non-managed creature or an unsupported
        // preset value throws and leaves the ZDO unchanged.
        if (!PovAdapter.IsManagedCreature(native) || !BeyondDifficultyRules.Valid((int)preset))
            throw new InvalidOperationException("Beyond difficulty requires a new managed encounter actor and a supported preset.");
        native.Set(Key, (int)preset);
    }
    internal static BeyondDifficultyPreset Preset(ZDO native)
    {
        int value = native.GetInt(Key);
        // Non-managed creatures, and stored values that fail Valid, read as Story. An unset key
        // reads as GetInt's default.
        return PovAdapter.IsManagedCreature(native) && BeyondDifficultyRules.Valid(value) ? (BeyondDifficultyPreset)value : BeyondDifficultyPreset.Story;
    }
    internal static float Health(ZDO native) => BeyondDifficultyRules.Health(Preset(native));
    internal static float Damage(ZDO native) => BeyondDifficultyRules.Damage(Preset(native));
    /// <summary>
    /// Scales a base maximum by the preset's health multiplier; a baseline of 200 with a multiplier
    /// of 1.5 gives 300.
    /// </summary>
    internal static float Maximum(ZDO native, float baseline) => baseline * Health(native);
}
[HarmonyPatch]
internal static class BeyondDurability
{
    /// <summary>
    /// Count is the exact number of m_durability field writes the transpiler must find in that
    /// method; UpdatePlacement has two.
    /// </summary>
    private static readonly (Type Type, string Name, int Count)[] Targets = [(typeof(Attack), "ProjectileAttackTriggered", 1), (typeof(Attack), "DoNonAttack", 1), (typeof(Attack), "DoAreaAttack", 1), (typeof(Attack), "DoMeleeAttack", 1), (typeof(Humanoid), "BlockAttack", 1), (typeof(Humanoid), "DrainEquipedItemDurability", 1), (typeof(Player), "DamageArmorDurability", 1), (typeof(Player), "UpdatePlacement", 2), (typeof(Player), "Repair", 1)];
    private static IEnumerable<MethodBase> TargetMethods()
    { foreach (var target in Targets) yield return AccessTools.DeclaredMethod(target.Type, target.Name) ?? throw new MissingMethodException(target.Type.FullName, target.Name); }
    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        FieldInfo durability = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_durability));
        FieldInfo attackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        var wrapper = AccessTools.Method(typeof(BeyondDurability), nameof(Store));
        var emitted = new List<CodeInstruction>(); int matches = 0;
        foreach (var instruction in instructions)
        {
            // Before the stfld, the stack holds the item and the new value. The stfld instruction
            // object is reused as ldarg.0 so any labels on it stay attached.
            if (instruction.opcode != OpCodes.Stfld || !durability.Equals(instruction.operand)) { emitted.Add(instruction); continue; }
            instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null; emitted.Add(instruction);
            // In Attack methods, `this` is replaced by its m_character field. In Humanoid and
            // Player methods, `this` is already the owner. Either way, Store receives item, value
            // and owner.
            if (original.DeclaringType == typeof(Attack)) emitted.Add(new CodeInstruction(OpCodes.Ldfld, attackCharacter));
            emitted.Add(new CodeInstruction(OpCodes.Call, wrapper));
            matches++;
        }
        // Targets not in the table give 0. Either that or a count mismatch throws, so a changed
        // game method fails loudly instead of being partly rewritten.
        int expected = Targets.Where(target => target.Type == original.DeclaringType && target.Name == original.Name).Select(target => target.Count).FirstOrDefault();
        if (expected == 0 || matches != expected)
            throw new InvalidOperationException($"Beyond durability hook unsupported: {original.DeclaringType?.Name}.{original.Name}, expected {expected} writes, found {matches}.");
        return emitted;
    }
    private static void Store(ItemDrop.ItemData item, float value, Humanoid owner)
    {
        var runtime = BeyondPlugin.Instance?.Runtime?.Client;
        // Only writes that lower durability are dropped, and only when the owner is a live Player,
        // the client runtime has NoDurabilityLoss set, and the player is confined. Repairs and
        // other increases always store.
        if (value < item.m_durability && owner is Player player && player && runtime?.NoDurabilityLoss == true && runtime.IsConfined(player)) return;
        item.m_durability = value;
    }
}
internal static class BeyondEnemyLoot
{
    /// <summary>
    /// Stable hashes of these names are matched against the ZDO prefab hash.
    /// </summary>
    private static readonly HashSet<int> TrialPrefabs = ["mellarel.beyond.trial_greydwarf".GetStableHashCode(), "mellarel.beyond.trial_troll".GetStableHashCode(), "mellarel.beyond.trial_bear".GetStableHashCode(), "mellarel.beyond.trial_goblin".GetStableHashCode()];
    private static bool Suppressed(CharacterDrop drops, bool pov = false)
    {
        // A missing component, invalid view or null ZDO means no suppression.
        if (!drops) return false;
        ZNetView view = drops.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return false; ZDO zdo = view.GetZDO(); if (zdo is null) return false;
        if (Beyond.Plugin.World.RiftCreatures.Owned(zdo))
        {
            // For native drops (pov false), rift-owned creatures are always suppressed. For the
            // other plugin's callbacks, they are suppressed unless a profile is found and its
            // actor is named or elite.
            return !pov || !RiftLootBridge.TryProfile(zdo, out var profile) || (!profile.Actor.Named && !profile.Actor.Elite);
        }
        if (OdinCreatures.Is(drops.GetComponent<Character>())) return true;
        int prefab = zdo.GetPrefab();
        if (ConclavePrefabs.IsPrefab(prefab) || BalrogCreatures.IsPrefab(prefab) || MirrorCreatures.IsPrefab(prefab)) return true;
        var floorBoss = BossFloorDefinition.CreatureFor(prefab);
        // The remaining cases go to the policy with three inputs: whether the prefab is a floor
        // boss or trial creature, whether the floor boss has a non-blank name, and the ZDO's run
        // string.
        return EnemyLootPolicy.Suppress(floorBoss is not null || TrialPrefabs.Contains(prefab), !string.IsNullOrWhiteSpace(floorBoss?.Name), zdo.GetString("mellarel.beyond.run"));
    }
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static class NativeDropList
    {
        [HarmonyPriority(Priority.First), HarmonyPrefix]
        private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>>? __result, out bool __state)
        {
            // __state carries the decision to the postfix; a suppressed creature gets an empty
            // list and the original is skipped.
            __state = Suppressed(__instance); if (!__state) return true;
            __result = []; return false;
        }
        [HarmonyPriority(Priority.Last), HarmonyPostfix]
        private static void Postfix(bool __state, ref List<KeyValuePair<GameObject, int>>? __result)
        { if (__state && (__result is null || __result.Count != 0)) __result = []; }
    }
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    private static class NativeItems
    { [HarmonyPriority(Priority.First), HarmonyPrefix] private static void Prefix(CharacterDrop __instance) { if (Suppressed(__instance)) __instance.SetDropsEnabled(false); } }
    [HarmonyPatch]
    private static class PovItems
    {
        private static MethodBase TargetMethod()
        {
            // The plugin key and the nested type must exist; the dictionary indexer and GetType(…,
            // true) throw otherwise, which fails this patch.
            var owner = BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly;
            var type = owner.GetType("PassiveTree.Loot.LootDrops", true)!;
            var death = type.GetNestedType("OnDeath", BindingFlags.NonPublic) ?? throw new MissingMemberException(type.FullName, "OnDeath");
            var postfix = death.GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic, null, [typeof(CharacterDrop)], null)
                ?? throw new MissingMethodException(death.FullName, "Postfix(CharacterDrop)");
            if (postfix.ReturnType != typeof(void)) throw new InvalidOperationException("Unsupported PoV item-death callback signature.");
            return postfix;
        }
        /// <summary>
        /// Returning false skips the other plugin's death loot callback for suppressed creatures,
        /// using the rift named/elite exception.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(CharacterDrop __0) => !Suppressed(__0, true);
    }
    [HarmonyPatch]
    private static class PovPersonalScrolls
    {
        private static MethodBase TargetMethod()
        {
            var owner = BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly;
            var type = owner.GetType("PassiveTree.RunicCraft.EnchantLoot", true)!;
            var death = type.GetNestedType("Death", BindingFlags.NonPublic) ?? throw new MissingMemberException(type.FullName, "Death");
            return Pov6Compatibility.StaticMethod(death, "Postfix", typeof(void), [typeof(CharacterDrop)]);
        }
        [HarmonyPriority(Priority.First), HarmonyPrefix] private static bool Prefix(CharacterDrop __0) => !Suppressed(__0, true);
    }
}
internal static class BeyondEquipmentGate
{
    /// <summary>
    /// These item ids join the reward pool only while no recipe produces them.
    /// </summary>
    private static readonly string[] NativeRecipeFreeBases = ["BeltStrength", "HelmetDverger"];
    /// <summary>
    /// Set during patch target resolution and thrown by RequireRemoteRewardPool until resolution
    /// succeeds.
    /// </summary>
    private static string _remotePoolFailure = "Remote Rift equipment reward support has not initialized.";
    private static bool _remotePoolReady;
    /// <summary>
    /// -1 never equals a real count, so the first call always builds the set.
    /// </summary>
    private static int _recipeCount = -1;
    private static readonly HashSet<string> RecipeIds = new(StringComparer.Ordinal);
    internal static void RequireRemoteRewardPool()
    { if (!_remotePoolReady) throw new InvalidOperationException(_remotePoolFailure); }
    private static void ReadRecipeIds()
    {
        ObjectDB db = ObjectDB.instance;
        // The cache is reused only for the same ObjectDB instance with an unchanged recipe count.
        if (ReferenceEquals(db, _recipeDatabase) && db.m_recipes.Count == _recipeCount) return;
        RecipeIds.Clear();
        foreach (Recipe recipe in db.m_recipes) if (recipe?.m_item != null) RecipeIds.Add(recipe.m_item.gameObject.name);
        _recipeDatabase = db; _recipeCount = db.m_recipes.Count;
    }
    private static ObjectDB? _recipeDatabase;
    [HarmonyPatch]
    private static class EquipmentKnowledgeGate
    {
        private static MethodBase TargetMethod()
        {
            var method = AccessTools.Method(typeof(PassiveTree.Loot.LootSystem), nameof(PassiveTree.Loot.LootSystem.GateOf), [typeof(PassiveTree.Loot.LootSystem.Group)]);
            if (method is null || method.ReturnType != typeof(PassiveTree.Loot.LootSystem.Gate)) throw new MissingMethodException("Unsupported PoV LootSystem.GateOf(Group).");
            return method;
        }
        [HarmonyPrefix]
        private static bool Prefix(PassiveTree.Loot.LootSystem.Group __0, ref PassiveTree.Loot.LootSystem.Gate __result)
        { if (!EquipmentLootScope.Bypass(__0 == PassiveTree.Loot.LootSystem.Group.Equip)) return true; __result = PassiveTree.Loot.LootSystem.Gate.Open; return false; }
    }
    [HarmonyPatch]
    private static class EquipmentCandidates
    {
        private static MethodBase TargetMethod()
        {
            // Readiness resets on every resolution. It becomes true only when the signature checks
            // pass, including an optional bool parameter that defaults to false.
            _remotePoolReady = false;
            try
            {
                Pov6Compatibility.Require("Beyond equipment rewards");
                var method = Pov6Compatibility.StaticMethod(typeof(PassiveTree.Loot.LootDrops), nameof(PassiveTree.Loot.LootDrops.GearCandidates),
                    typeof(List<GameObject>), [typeof(Player), typeof(bool)]);
                var anyone = method.GetParameters()[1];
                if (!anyone.IsOptional || !Equals(anyone.DefaultValue, false))
                    throw new MissingMethodException("Unsupported PoV LootDrops.GearCandidates(Player, bool anyone=false) contract.");
                _remotePoolReady = true;
                _remotePoolFailure = "";
                return method;
            }
            catch (Exception error)
            {
                // The base exception's message is kept for RequireRemoteRewardPool, and rethrowing
                // fails the patch.
                _remotePoolFailure = "Remote Rift equipment reward support is unavailable: " + error.GetBaseException().Message;
                throw;
            }
        }
        [HarmonyPrefix]
        private static void Prefix(ref bool __1, out EquipmentLootScope.Lease __state)
        { __state = EquipmentLootScope.Pool(); if (EquipmentLootScope.PoolFloor > 0) __1 = true; }
        [HarmonyPostfix]
        private static void Postfix(ref List<GameObject>? __result)
        { int floor = EquipmentLootScope.PoolFloor; if (floor > 0 && __result != null && ObjectDB.instance != null) __result = EquipmentPool(__result, floor); }
        [HarmonyFinalizer]
        private static Exception? Finalizer(EquipmentLootScope.Lease __state, Exception? __exception)
        { __state.Dispose(); return __exception; }
    }
    /// <summary>
    /// Original candidates come first in their order, then non-unique belts without recipes, then
    /// recipe-free native bases. Each one must pass both filters, and the first prefab with a given
    /// name wins.
    /// </summary>
    private static List<GameObject> EquipmentPool(List<GameObject> original, int floor)
    {
        var result = new List<GameObject>(original.Count + 16);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void add(GameObject? prefab)
        { if (prefab != null && PlayerBase(prefab) && MatchesBiome(prefab, floor) && seen.Add(prefab.name)) result.Add(prefab); }
        foreach (GameObject prefab in original) add(prefab);
        ReadRecipeIds();
        foreach (var belt in PassiveTree.Belts.All) if (!belt.Unique && !RecipeIds.Contains(belt.Id)) add(ObjectDB.instance.GetItemPrefab(belt.Id));
        foreach (string id in NativeRecipeFreeBases) if (!RecipeIds.Contains(id)) add(ObjectDB.instance.GetItemPrefab(id));
        return result;
    }
    private static bool PlayerBase(GameObject prefab)
    {
        ItemDrop.ItemData? item = prefab?.GetComponent<ItemDrop>()?.m_itemData;
        // Items without shared data, icons or a name are rejected, along with quest items,
        // torches, jewels, rune currency and items that cannot take rarity.
        if (item?.m_shared == null || item.m_shared.m_questItem || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0
            || string.IsNullOrWhiteSpace(item.m_shared.m_name) || !PassiveTree.Rarity.CanHave(item)
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || PassiveTree.Jewels.Is(item)
            || PassiveTree.Runes.IsCurrency(item)) return false;
        string id = prefab!.name;
        // Items from this plugin, whether by id prefix or by registered source GUID, and ids with
        // a unique affix are kept out.
        if (id.StartsWith("mellarel.beyond.", StringComparison.Ordinal)
            || Jotunn.Managers.ItemManager.Instance.GetItem(id)?.SourceMod?.GUID == "mellarel.beyond"
            || PassiveTree.LootAffixes.HasUnique(id)) return false;
        if (!PassiveTree.Loot.LootSystem.SpecialItems && PassiveTree.Loot.LootCatalog.Exclude.Contains(id)) return false;
        // DLC items pass only when the DLC manager exists and reports that DLC as installed.
        if (!string.IsNullOrEmpty(item.m_shared.m_dlc) && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc))) return false;
        return true;
    }
    private static bool MatchesBiome(GameObject prefab, int floor)
    {
        // Above floor 14 no biome is derived; floor 15, for example, calls AllowsBiome(15, null).
        if (floor > 14) return EquipmentLootPolicy.AllowsBiome(floor, null);
        PassiveTree.Rings.Kind? ring = PassiveTree.Rings.Find(prefab.name);
        PassiveTree.Belts.Kind? belt = PassiveTree.Belts.Find(prefab.name);
        // The biome comes from the ring entry first, then from the belt level's biome, then from
        // the item's ascension base biome.
        string value = ring?.Biome.ToString() ?? (belt != null ? PassiveTree.BiomeLevels.BiomeAt(belt.Level).ToString()
            : PassiveTree.Loot.ItemAscension.BaseBiome(prefab.name).ToString());
        return EquipmentLootPolicy.AllowsBiome(floor, value);
    }
    [HarmonyPatch(typeof(PassiveTree.Rings), nameof(PassiveTree.Rings.LootBases), [typeof(string)])]
    private static class RingBases
    {
        [HarmonyPostfix]
        private static void Postfix(ref IEnumerable<GameObject> __result)
        {
            // A floor below 1 leaves the original result untouched. Otherwise the string argument
            // is ignored and every ring passing both filters is returned.
            int floor = EquipmentLootScope.RewardFloor;
            if (floor < 1 || ObjectDB.instance == null) return;
            var bases = new List<GameObject>();
            foreach (var ring in PassiveTree.Rings.All)
            { GameObject? prefab = ObjectDB.instance.GetItemPrefab(ring.Id); if (prefab != null && PlayerBase(prefab) && MatchesBiome(prefab, floor)) bases.Add(prefab); }
            __result = bases;
        }
    }
}
