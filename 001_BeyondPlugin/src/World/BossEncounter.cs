/*
 * Defines the creatures and six numbered floors of a boss encounter and steers those creatures' AI
 * toward players. BossCreature holds per-creature spawn data, and BossFloorDefinition holds the
 * static tables. During type initialisation, BossFloorDefinition builds a combined creature list
 * and its hash and prefab lookups, then its static constructor stamps floor numbers and the boss
 * loot alias onto the shared creature instances. Lookups by hash or prefab name return null or 0
 * for unknown creatures rather than throwing. BossEnemyAgent runs on each spawned creature; on the
 * owning client it keeps floor-7-and-up creatures inside their arena and, about once a second,
 * writes a chosen player into MonsterAI's private target field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// Holds spawn data for one managed creature, keyed by a stable hash of its prefab name. Floor and
/// LootAlias start unset and are filled in by BossFloorDefinition's static constructor for the
/// creatures it places on floors.
/// </summary>
internal sealed class BossCreature
{
    public BossCreature(string prefab, string source, int level, int modifiers, string name = null,
        float health = 1f, float size = 1f, string nativeDropSource = null)
    { Prefab = prefab; Source = source; Level = level; Modifiers = modifiers; Name = name; Health = health; Size = size;
      NativeDropSource = nativeDropSource; Hash = prefab.GetStableHashCode(); }
    public string Prefab { get; }
    public string Source { get; }
    public int Level { get; }
    public int Modifiers { get; }
    public string Name { get; }
    public float Health { get; }
    public float Size { get; }
    public int Floor { get; set; }
    public int Hash { get; }
    public string LootAlias { get; set; }
    public string NativeDropSource { get; }
    public bool Corrupted { get; set; }
}

internal sealed class BossFloorDefinition
{
    static readonly BossCreature Skeleton = new("mellarel.beyond.canyon_guard", "Skeleton", 2, 0);
    static readonly BossCreature Archer = new("mellarel.beyond.canyon_archer", "Skeleton", 2, 1);
    static readonly BossCreature King = new("mellarel.beyond.canyon_king", "Charred_Melee", 4, 4, "Undead King",
        health: 3, size: 1.3f, nativeDropSource: "Skeleton");
    static readonly BossCreature Grey = new("mellarel.beyond.forest_greydwarf", "Greydwarf", 2, 0);
    static readonly BossCreature Brute = new("mellarel.beyond.forest_brute", "Greydwarf_Elite", 3, 1);
    static readonly BossCreature Shaman = new("mellarel.beyond.forest_shaman", "Greydwarf_Shaman", 2, 2);
    static readonly BossCreature Abomination = new("mellarel.beyond.forest_abomination", "Abomination", 4, 4,
        "Rootbound Abomination", health: 3, nativeDropSource: "Greydwarf_Elite");
    static readonly BossCreature Draugr = new("mellarel.beyond.swamp_draugr", "Draugr", 3, 0);
    static readonly BossCreature DraugrArcher = new("mellarel.beyond.swamp_archer", "Draugr_Ranged", 3, 1);
    static readonly BossCreature DraugrElite = new("mellarel.beyond.swamp_elite", "Draugr_Elite", 4, 2);
    static readonly BossCreature SwampBlob = new("mellarel.beyond.swamp_blob", "Blob", 3, 0);
    static readonly BossCreature Jarl = new("mellarel.beyond.swamp_jarl", "Draugr_Elite", 5, 5,
        "The Drowned Jarl", health: 8, size: 1.2f);
    static readonly BossCreature VigilDraugr = new("mellarel.beyond.vigil_draugr", "Draugr", 3, 0);
    static readonly BossCreature VigilArcher = new("mellarel.beyond.vigil_archer", "Draugr_Ranged", 3, 0);
    static readonly BossCreature Blob = new("mellarel.beyond.vigil_blob", "Blob", 3, 0);
    static readonly BossCreature Wraith = new("mellarel.beyond.vigil_wraith", "Wraith", 4, 1);
    static readonly BossCreature Shade = new("mellarel.beyond.vigil_shade", "Wraith", 5, 3,
        "The Mourning Shade", health: 10, size: 1.3f);
    static readonly BossCreature Wolf = new("mellarel.beyond.cirque_wolf", "Wolf", 4, 0);
    static readonly BossCreature Fenring = new("mellarel.beyond.cirque_fenring", "Fenring", 3, 1);
    static readonly BossCreature Warden = new("mellarel.beyond.cirque_warden", "StoneGolem", 5, 3,
        "Rime Warden", health: 6, size: 1.1f);
    static readonly BossCreature Ulv = new("mellarel.beyond.sanctum_ulv", "Ulv", 4, 1);
    static readonly BossCreature Cultist = new("mellarel.beyond.sanctum_cultist", "Fenring_Cultist", 3, 2);
    static readonly BossCreature Emberfang = new("mellarel.beyond.sanctum_emberfang", "Fenring_Cultist", 6, 4,
        "Emberfang", health: 5, size: 1.2f);
    /// <summary>
    /// Lists every managed creature, including those from the other encounter lists. ByHash and
    /// ByName are built from it, so two entries sharing a prefab name or hash make ToDictionary
    /// throw and the type fails to initialise.
    /// </summary>
    public static readonly IReadOnlyList<BossCreature> Creatures = System.Array.AsReadOnly(new[]{
        Skeleton,Archer,King,Grey,Brute,Shaman,Abomination,Draugr,DraugrArcher,DraugrElite,SwampBlob,Jarl,
        VigilDraugr,VigilArcher,Blob,Wraith,Shade,Wolf,Fenring,Warden,Ulv,Cultist,Emberfang}
        .Concat(ExpansionEncounters.Creatures)
        .Concat(SharedRealmCreatures.Definitions)
        .Concat(BasinRealmCreatures.Definitions).ToArray());

    /// <summary>
    /// The arguments are guard count, guard pattern, boss, and the boss's loot alias, then optional
    /// flags. A pattern may list the same shared creature instance several times.
    /// </summary>
    static readonly BossFloorDefinition Canyon = new(60, new[]{Skeleton, Skeleton, Archer}, King,
        "Eikthyr");
    static readonly BossFloorDefinition Forest = new(72, new[]{Grey, Grey, Grey, Grey, Grey, Grey, Grey,
        Brute, Brute, Brute, Shaman, Shaman}, Abomination, "Eikthyr");
    static readonly BossFloorDefinition Swamp = new(24, new[]{Draugr, Draugr, DraugrArcher, SwampBlob},
        Jarl, null, reinforcement: DraugrElite);
    static readonly BossFloorDefinition Vigil = new(48, new[]{VigilDraugr, VigilDraugr, VigilDraugr,
        VigilDraugr, VigilArcher, VigilArcher, Blob, Wraith}, Shade, "gd_king",
        sequentialWaves: true);
    static readonly BossFloorDefinition Cirque = new(48, new[]{Wolf, Wolf, Wolf, Fenring}, Warden, null);
    static readonly BossFloorDefinition Sanctum = new(48, new[]{Ulv, Ulv, Ulv, Cultist},
        Emberfang, "Bonemass");
    static readonly BossFloorDefinition[] Floors = new[]{
        Canyon,Forest,Swamp,Vigil,Cirque,Sanctum
    };
    static readonly Dictionary<int,BossCreature> ByHash = Creatures.ToDictionary(c => c.Hash);
    static readonly Dictionary<string,BossCreature> ByName = Creatures.ToDictionary(c => c.Prefab, StringComparer.Ordinal);

    /// <summary>
    /// Numbers the floors from 1 in array order and stamps that number on each guard, boss and
    /// reinforcement. Only the boss receives the floor's loot alias, and creatures outside the six
    /// floors keep Floor 0 here.
    /// </summary>
    static BossFloorDefinition()
    {
        for (int i = 0; i < Floors.Length; i++)
        {
            foreach (var guard in Floors[i].Guards) guard.Floor = i + 1;
            Floors[i].Boss.Floor = i + 1;
            Floors[i].Boss.LootAlias = Floors[i].LootAlias;
            var reinforcement = Floors[i].Reinforcement;
            if (reinforcement != null) reinforcement.Floor = i + 1;
        }
    }

    BossFloorDefinition(int count, BossCreature[] pattern, BossCreature boss,
        string lootAlias, bool sequentialWaves = false, BossCreature reinforcement = null)
    { GuardCount = count; Guards = Array.AsReadOnly(pattern); Boss = boss; LootAlias = lootAlias; SequentialWaves = sequentialWaves; Reinforcement = reinforcement; }
    public int GuardCount { get; }
    public IReadOnlyList<BossCreature> Guards { get; }
    public BossCreature Boss { get; }
    string LootAlias { get; }
    public bool SequentialWaves { get; }
    public BossCreature Reinforcement { get; }
    /// <summary>
    /// Floors are numbered from 1: floor 1 is Canyon and floor 6 is Sanctum, while 0 or 7 throws.
    /// </summary>
    public static BossFloorDefinition ForFloor(int floor)
    {
        if (floor < 1 || floor > Floors.Length) throw new ArgumentOutOfRangeException(nameof(floor));
        return Floors[floor - 1];
    }
    public static bool IsManagedPrefab(int hash) => ByHash.ContainsKey(hash);
    /// <summary>
    /// Returns null for an unknown prefab, for guards and reinforcements, which are never given an
    /// alias, and for bosses on floors whose alias is null, such as Swamp and Cirque.
    /// </summary>
    public static string LootAliasFor(string prefab) => CreatureFor(prefab)?.LootAlias;
    public static BossCreature CreatureFor(string prefab) =>
        prefab == null || !ByName.TryGetValue(prefab, out var creature) ? null : creature;
    public static BossCreature CreatureFor(int hash) => ByHash.TryGetValue(hash, out var creature) ? creature : null;
    /// <summary>
    /// Returns 0 both for unknown prefabs and for known creatures whose Floor was never set.
    /// </summary>
    public static int FloorForPrefab(string prefab) => CreatureFor(prefab)?.Floor ?? 0;
}

internal sealed class BossEnemyAgent : MonoBehaviour
{
    /// <summary>
    /// This private MonsterAI field is read and written by reflection to replace the AI's current
    /// target.
    /// </summary>
    static readonly System.Reflection.FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    MonsterAI _ai;
    Character _character;
    /// <summary>
    /// Holds the Time.time before which Update does nothing, throttling it to once a second.
    /// </summary>
    float _next;
    public int Floor;
    public float HuntRange = 30f;

    void Awake() { _ai = GetComponent<MonsterAI>(); _character = GetComponent<Character>(); }
    void Update()
    {
        // Only the client that owns the creature steers it, so its target is decided in one place.
        if (Time.time < _next || _character == null || _character.IsDead() || !_character.IsOwner() || _ai == null) return;
        _next = Time.time + 1f;
        if (BeyondEnemyAttention.Committed(_character)) return;
        // Arena containment applies only from floor 7 up and only while the ZDO carries a
        // non-empty run value. A creature more than 46 from the arena centre on x, more than 101
        // on z, or outside -3 to 36 vertically is moved back to its stored home and its rigidbody
        // is stopped; an offset of (50, 0, 0), for example, triggers the reset.
        if (Floor >= 7)
        {
            ZDO zdo = GetComponent<ZNetView>().GetZDO();
            if (zdo.GetString("mellarel.beyond.run", "").Length > 0)
            {
                var center = zdo.GetVec3("mellarel.beyond.arena", Vector3.zero);
                var offset = transform.position - center;
                if (Math.Abs(offset.x) > 46f || Math.Abs(offset.z) > 101f ||
                    offset.y < -3f || offset.y > 36f)
                {
                    var home = zdo.GetVec3("mellarel.beyond.home", transform.position);
                    // The transform and the ZDO are both written, so the stored network position
                    // matches the local one.
                    transform.position = home; zdo.SetPosition(home);
                    var rb = GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = home; rb.linearVelocity = Vector3.zero; }
                }
            }
        }
        // A provoker wins. Otherwise the nearest living player inside HuntRange is chosen,
        // compared by squared distance (900 for the default range of 30).
        Player p = BeyondEnemyAttention.Provoker(_character) ?? Player.GetAllPlayers()
            .Where(player => player != null && !player.IsDead() &&
            (player.transform.position - transform.position).sqrMagnitude < HuntRange * HuntRange)
            .OrderBy(player => (player.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        // If that choice is not eligible, this falls back to the AI's current target, which
        // becomes null when that target is not a Player.
        if (!BeyondEnemyPursuit.Eligible(_character, p)) p = (Target.GetValue(_ai) as Player);
        // When Retain rejects the candidate, the AI's target is left as it was rather than
        // cleared.
        if (!BeyondEnemyPursuit.Retain(_character, p, HuntRange)) return;
        Target.SetValue(_ai, p);
        _ai.Alert();
    }
}
