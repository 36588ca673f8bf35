/*
 * Defines the 124 creatures of the "basin6" catalogue from BasinEncounterCatalog slots, and
 * prepares their cloned prefabs: swim depth, tint or crimson skin, a boss flag, the troll loadout
 * and spawn power. BasinSerpentAgent steers owned serpents over water, and BasinSerpentProjectile
 * builds a stripped copy of the native Gjall spit and fires it on a ballistic path. Register must
 * succeed while ZNetScene exists before Launch, because Require throws otherwise. Each fired shot
 * is bound to its source and removes itself once that source or run no longer holds. BasinSky
 * swaps a camera's skybox for a copy and restores it, while BasinWaterShape and a Harmony postfix
 * replace water surface heights for bound volumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>
    /// Definitions is built once, when the class is first used; Is and Prepare look entries up by
    /// Hash with a linear scan.
    /// </summary>
    internal static class BasinRealmCreatures
    {
        public const string Catalogue = "basin6";

        /// <summary>
        /// Builds one definition per slot. Helper slots take their source from HelperSource,
        /// falling back to "Skeleton" when that is empty. They get a HelperLevel, zero modifiers,
        /// no name, health 0.8, no loot alias and are never corrupted. The seventh argument checks
        /// spec.Source, not the helper source: a helper slot whose spec is Lox but not aquatic gets
        /// 0.8, an aquatic helper gets 0.45, slot 40 gets 1.3 and every other slot gets 1.
        /// </summary>
        private static IReadOnlyList<BossCreature> Build()
        {
            var result = new List<BossCreature>();
            // The list index is the slot number, and Prepare and BirthPower both depend on
            // Definitions[slot] matching it, so entries must stay in slot order.
            for (int index = 0; index < 124; index++)
            {
                BasinEncounter spec = BasinEncounterCatalog.ForSlot(index);
                bool helper = BasinEncounterCatalog.Helper(index);
                string helperSource = helper ? BasinEncounterCatalog.HelperSource(index) : null;
                string definitionSource = helper
                    ? (string.IsNullOrEmpty(helperSource) ? "Skeleton" : helperSource)
                    : spec.Source;
                // The id is the catalogue plus the slot, so slot 7 becomes
                // "mellarel.beyond.basin6_7". Changing Catalogue renames every creature.
                result.Add(new BossCreature(
                    "mellarel.beyond." + Catalogue + "_" + index,
                    definitionSource,
                    helper ? BasinEncounterCatalog.HelperLevel(definitionSource) : spec.Level,
                    helper ? 0 : spec.Modifiers,
                    helper ? null : spec.Name,
                    helper ? 0.8f : spec.Health,
                    (helper && spec.Aquatic) ? 0.45f
                        : (spec.Source == "Lox" ? 0.8f : (index == 40 ? 1.3f : 1f)),
                    null)
                {
                    // Floor comes from the encounter spec even on helper slots, so helpers share
                    // their slot's floor.
                    Floor = spec.Floor,
                    LootAlias = helper ? null : spec.Alias,
                    Corrupted = !helper && spec.Corrupted,
                });
            }
            // Returned read-only, so callers cannot add or remove entries and break the
            // slot-to-index mapping.
            return result.AsReadOnly();
        }

        /// <summary>
        /// Initialised at type load; an exception in Build surfaces as a type initialisation
        /// failure on first use of the class.
        /// </summary>
        public static readonly IReadOnlyList<BossCreature> Definitions = Build();

        /// <summary>
        /// Returns true only when some definition's Hash equals the given value; it scans all 124
        /// entries and returns false when none match.
        /// </summary>
        public static bool Is(int hash)
        {
            foreach (BossCreature creature in Definitions)
            {
                if (creature.Hash == hash)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the definition's slot by hash and leaves the clone untouched when the hash is
        /// unknown. Serpents swim at depth 0.65 on slot 0 and 0.35 elsewhere. Any Bjorn gets the
        /// red tint, and only slot 40 becomes a boss with the crimson skin.
        /// </summary>
        internal static void Prepare(GameObject clone, BossCreature definition)
        {
            int slot = -1;
            for (int index = 0; index < Definitions.Count; index++)
            {
                if (Definitions[index].Hash == definition.Hash)
                {
                    slot = index;
                    break;
                }
            }
            if (slot < 0)
            {
                return;
            }

            Character character = clone.GetComponent<Character>();
            if (definition.Source == "Serpent")
            {
                character.m_swimDepth = slot == 0 ? 0.65f : 0.35f;
            }
            if (definition.Source == "Bjorn")
            {
                clone.AddComponent<BasinRedBearAppearance>();
            }
            // Every slot except 40 stops here.
            if (slot != 40)
            {
                return;
            }

            character.m_boss = true;
            clone.AddComponent<BasinCrimsonAppearance>();
        }

        /// <summary>
        /// Only troll definitions are changed: their default items become the three native troll
        /// attacks, and all random weapon, set and item pools are emptied so each spawn carries
        /// exactly those attacks.
        /// </summary>
        internal static void PrepareLoadout(GameObject clone, BossCreature definition)
        {
            if (definition.Source != "Troll")
            {
                return;
            }

            Humanoid humanoid = clone.GetComponent<Humanoid>();
            // The whole array is built before assignment, so if any weapon lookup throws,
            // m_defaultItems keeps its previous value.
            humanoid.m_defaultItems = new[] { RequiredWeapon("troll_log_swing_h"), RequiredWeapon("troll_log_swing_v"), RequiredWeapon("troll_groundslam") };
            humanoid.m_randomWeapon = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
        }

        /// <summary>
        /// Throws an exception naming the missing prefab instead of placing null in the loadout.
        /// </summary>
        private static GameObject RequiredWeapon(string name) =>
            PrefabManager.Instance.GetPrefab(name)
                ?? throw new InvalidOperationException("Missing native quarry troll weapon: " + name);

        /// <summary>
        /// Copies damage modifiers from the PT_Morgrim prefab, then matches each non-particle
        /// renderer in the clone to the same relative path in that prefab. A renderer at the root
        /// maps to the prefab root. Materials are copied only when the matched object holds a
        /// component of exactly the same renderer type. If nothing matched it throws, although the
        /// damage modifiers have already been replaced by then.
        /// </summary>
        internal static void ApplyCrimsonSkin(GameObject clone)
        {
            GameObject source = PrefabManager.Instance.GetPrefab("PT_Morgrim")
                ?? throw new InvalidOperationException("PoV red warden skin is unavailable.");
            clone.GetComponent<Character>().m_damageModifiers = source.GetComponent<Character>().m_damageModifiers;
            int applied = 0;
            foreach (Renderer target in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (target is ParticleSystemRenderer)
                {
                    continue;
                }
                string relative = RelativePath(target.transform, clone.transform);
                Transform match = relative.Length == 0 ? source.transform : source.transform.Find(relative);
                if (match != null && match.GetComponent(target.GetType()) is Renderer skin)
                {
                    target.sharedMaterials = skin.sharedMaterials;
                    applied++;
                }
            }
            if (applied == 0)
            {
                throw new InvalidOperationException("PoV red warden skin does not match the native golem mesh.");
            }
        }

        /// <summary>
        /// Scales the configured damage by the slot's Damage factor and passes it to
        /// RealmCombatRules.Power, with !helper as the last flag. It then normalises against the
        /// native prefab's health with a multiplier chosen from the definition's source: 4 for
        /// Neck, Greydwarf and Tick; 2 for Wolf, Skeleton, Blob, Draugr and Draugr_Ranged; 1.5 for
        /// Bjorn; and 1 otherwise.
        /// </summary>
        internal static CreaturePower BirthPower(int slot, CreaturePower configured, float health, float damage, GameObject prefab)
        {
            BasinEncounter spec = BasinEncounterCatalog.ForSlot(slot);
            bool helper = BasinEncounterCatalog.Helper(slot);
            CreaturePower tuned = RealmCombatRules.Power(spec.Floor, configured, health, damage * spec.Damage, !helper);
            float nativeHealth = prefab.GetComponent<Character>().m_health;
            // The source comes from Definitions, so for helper slots it is the helper source, and
            // slot must lie in 0..123 for this index.
            string source = Definitions[slot].Source;
            float health2 = source == "Neck" || source == "Greydwarf" || source == "Tick" ? 4f
                : source == "Wolf" || source == "Skeleton" || source == "Blob" || source == "Draugr" || source == "Draugr_Ranged" ? 2f
                : source == "Bjorn" ? 1.5f : 1f;
            return RealmCombatRules.NormalizeBody(tuned, nativeHealth, helper, health2);
        }

        /// <summary>
        /// Builds the slash-separated path from root down to child; child must lie under root. With
        /// root/Body/Mesh, the loop yields "Mesh", then "Body/Mesh", and stops at root; the result
        /// is empty when child is root.
        /// </summary>
        private static string RelativePath(Transform child, Transform root)
        {
            string value = "";
            while (child != root)
            {
                value = value.Length == 0 ? child.name : child.name + "/" + value;
                child = child.parent;
            }
            return value;
        }
    }

    /// <summary>
    /// Waits one frame, then tints every non-particle renderer red through a property block,
    /// leaving its shared materials unchanged.
    /// </summary>
    internal sealed class BasinRedBearAppearance : MonoBehaviour
    {
        private System.Collections.IEnumerator Start()
        {
            yield return null;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                // Reads the renderer's current block first so its other properties survive; Clear
                // at the end stops values carrying over to the next renderer.
                renderer.GetPropertyBlock(block);
                block.SetColor("_Color", new Color(1f, 0.16f, 0.12f, 1f));
                block.SetFloat("_Hue", 0f);
                block.SetFloat("_Saturation", 0.75f);
                renderer.SetPropertyBlock(block);
                block.Clear();
            }
        }
    }

    /// <summary>
    /// Applies the crimson skin on Start; any failure is logged as a warning with its message, and
    /// the creature keeps whatever ApplyCrimsonSkin had set before it threw.
    /// </summary>
    internal sealed class BasinCrimsonAppearance : MonoBehaviour
    {
        void Start()
        {
            try { BasinRealmCreatures.ApplyCrimsonSkin(gameObject); }
            catch (Exception error) { Jotunn.Logger.LogWarning("Beyond crimson warden appearance unavailable: " + error.Message); }
        }
    }

    /// <summary>
    /// Steers a serpent on the owning client only, and only when its ZDO belongs to this catalogue.
    /// It chases the nearest eligible player or patrols around its home point, choosing a heading
    /// whose probe point has enough water depth.
    /// </summary>
    internal sealed class BasinSerpentAgent : MonoBehaviour
    {
        private Character _character;
        private ZNetView _view;
        private MonsterAI _ai;
        /// <summary>
        /// Time before which LateUpdate returns at once; it is set 0.12 s ahead, so steering runs
        /// about eight times a second.
        /// </summary>
        private float _next;

        void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
        }

        void LateUpdate()
        {
            if (Time.time < _next || _view == null || !_view.IsValid() || !_view.IsOwner() || _character.IsDead())
            {
                return;
            }
            _next = Time.time + 0.12f;
            ZDO zdo = _view.GetZDO();
            if (zdo.GetString("mellarel.beyond.realmCatalogue", "") != BasinRealmCreatures.Catalogue)
            {
                return;
            }
            // Falls back to the current position when no home is stored.
            Vector3 home = zdo.GetVec3("mellarel.beyond.home", transform.position);

            Vector3 target = home;
            // The starting value doubles as the chase range: only players closer than 85 m to the
            // serpent can become the target.
            float bestDistance = 85f;
            // Players within 48 m of this point are ignored; BasinSerpentShot uses the same offset
            // from PreviewOrigin.
            Vector3 emergenceCenter = SharedRealmWorld.PreviewOrigin + new Vector3(-96f, 14f, -140f);
            bool hasTarget = false;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || !SharedRealmWorld.ContainsCurrentBasin(player.transform.position)
                    || Vector3.Distance(player.transform.position, home) >= 108f
                    || Vector3.Distance(player.transform.position, emergenceCenter) < 48f)
                {
                    continue;
                }
                float distance = Vector3.Distance(player.transform.position, transform.position);
                if (distance >= bestDistance)
                {
                    continue;
                }
                bestDistance = distance;
                target = player.transform.position;
                hasTarget = true;
            }

            if (!hasTarget)
            {
                // Without a player to pressure, patrol around the home point.
                float patrol = Time.time * 0.075f;
                // The angle grows 0.075 rad per second, so one lap of the 9 by 7 m ellipse takes
                // about 84 s.
                target += new Vector3(Mathf.Cos(patrol) * 9f, 0f, Mathf.Sin(patrol) * 7f);
            }

            Vector3 offset = target - transform.position;
            offset.y = 0f;
            if (hasTarget)
            {
                _character.SetLookDir(offset, 0f);
            }
            // Within 4.2 m horizontally of the target, the serpent stops.
            if (offset.magnitude < 4.2f)
            {
                _character.SetMoveDir(Vector3.zero);
                return;
            }
            offset.Normalize();
            for (int index = 0; index < 9; index++)
            {
                // Fans the headings out from straight ahead: index 0 gives 0°, 1 gives +25°, 2
                // gives -25°, 3 gives +50°, up to 8 at -100°.
                float direction = index == 0 ? 0f : ((index + 1) / 2) * (index % 2 == 0 ? -25f : 25f);
                Vector3 candidate = Quaternion.Euler(0f, direction, 0f) * offset;
                // Probes 4 m along the candidate heading, in layout-local coordinates relative to
                // PreviewOrigin.
                Vector3 probeLocal = transform.position + candidate * 4f - SharedRealmWorld.PreviewOrigin;
                float surfaceLocal = FracturedBasinLayout.WaterAt(probeLocal.x, probeLocal.z);
                // The slot 0 serpent needs 1.2 m between the terrain and the water surface, the
                // others 0.65 m. A heading is skipped where there is no water or where the terrain
                // is too high.
                float draft = zdo.GetInt("mellarel.beyond.realmSlot", -1) == 0 ? 1.2f : 0.65f;
                if (!float.IsFinite(surfaceLocal) || FracturedBasinLayout.CollisionHeight(probeLocal.x, probeLocal.z) > surfaceLocal - draft)
                {
                    continue;
                }
                _ai.MoveTowards(candidate, false);
                return;
            }
            // All nine headings were blocked, so the serpent stays still.
            _character.SetMoveDir(Vector3.zero);
        }
    }

    /// <summary>
    /// Builds and registers one network prefab from the native Gjall spit projectile and fires it.
    /// </summary>
    internal static class BasinSerpentProjectile
    {
        private const string Name = "mellarel.beyond.projectile.basin_serpent_gjall";

        /// <summary>
        /// Can be called more than once: if the prefab already exists it only revalidates network
        /// registration.
        /// </summary>
        public static void Register()
        {
            if (PrefabManager.Instance.GetPrefab(Name) != null)
            {
                Require();
                return;
            }
            GameObject native = PrefabManager.Instance.GetPrefab("gjall_attack_spit")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_attack.m_attackProjectile;
            if (native == null || native.GetComponent<Projectile>() == null)
            {
                throw new InvalidOperationException("Native Gjall spit projectile is unavailable.");
            }
            // From here on, any exception removes the name and destroys the clone before it is
            // rethrown.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(Name, native);
            try
            {
                Projectile projectile = clone.GetComponent<Projectile>();
                projectile.m_spawnOnHit = null;
                projectile.m_randomSpawnOnHit = new List<GameObject>();
                projectile.m_spawnOnTtl = false;
                projectile.m_respawnItemOnHit = false;
                projectile.m_onlySpawnedProjectilesDealDamage = false;
                projectile.m_projectileReturn = false;
                projectile.m_onHit = null;
                projectile.m_ttl = 6f;
                projectile.m_drag = 0f;
                // Gravity is limited to 0..10; Launch relies on this value and on the zero drag
                // set above for its arc.
                projectile.m_gravity = Mathf.Clamp(projectile.m_gravity, 0f, 10f);
                projectile.m_hitMidFlight = false;
                projectile.m_aoe = 3.5f;
                projectile.m_aoeMaxHitOnce = true;
                projectile.m_aoeSkipWearNTear = true;
                projectile.m_canHitWater = true;
                projectile.m_hitOwner = false;
                projectile.m_hitFriendly = false;
                projectile.m_noDamageFriendly = true;
                projectile.m_staticHitOnly = false;
                projectile.m_groundHitOnly = false;
                projectile.m_statusEffect = "";
                // Effect lists are filtered into new lists, so the native projectile's effects are
                // left as they are.
                projectile.m_hitEffects = VisualOnly(projectile.m_hitEffects);
                projectile.m_hitWaterEffects = VisualOnly(projectile.m_hitWaterEffects);
                projectile.m_spawnOnHitEffects = new EffectList();
                // Includes inactive children; the last three types are matched by name only.
                // DestroyImmediate removes them before the prefab is registered.
                foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    bool remove =
                        behaviour is Aoe
                        || behaviour is SpawnAbility
                        || behaviour is Character
                        || behaviour is TerrainModifier;
                    if (!remove)
                    {
                        string typeName = behaviour.GetType().Name;
                        remove = typeName == "SpawnOnDamaged"
                            || typeName == "SpawnOnDeath"
                            || typeName == "CreatureSpawner";
                    }
                    if (remove)
                    {
                        UnityEngine.Object.DestroyImmediate(behaviour);
                    }
                }
                clone.AddComponent<BasinSerpentShot>();
                PrefabManager.Instance.AddPrefab(clone);
                // Another prefab already held this name, so the clone was not the one registered.
                if (PrefabManager.Instance.GetPrefab(Name) != clone)
                {
                    throw new InvalidOperationException("Serpent projectile registration conflict.");
                }
                // If ZNetScene does not exist yet, Require below throws and the registration is
                // rolled back.
                if (ZNetScene.instance != null)
                {
                    PrefabManager.Instance.RegisterToZNetScene(clone);
                }
                Require();
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Serpent uses native Gjall projectile " + native.name + "; finite flight, impact visuals and explicit damage, no summon/ground-field chain.");
            }
            catch
            {
                PrefabManager.Instance.DestroyPrefab(Name);
                if (clone != null)
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                }
                throw;
            }
        }

        /// <summary>
        /// Keeps an effect entry when its prefab is null or carries none of the listed behaviours
        /// in any child, including inactive ones. A null array counts as empty.
        /// </summary>
        private static EffectList VisualOnly(EffectList source) => new EffectList
        {
            m_effectPrefabs = (source.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                .Where(e => e.m_prefab == null || !e.m_prefab.GetComponentsInChildren<MonoBehaviour>(true).Any(s =>
                    s is Aoe || s is SpawnAbility || s is Character || s is Projectile || s is TerrainModifier)).ToArray()
        };

        /// <summary>
        /// Succeeds only when PrefabManager and ZNetScene resolve Name's stable hash to the same
        /// object.
        /// </summary>
        private static GameObject Require()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Name);
            if (prefab == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(Name.GetStableHashCode()) != prefab)
            {
                throw new InvalidOperationException("Beyond serpent projectile is not network-ready.");
            }
            return prefab;
        }

        /// <summary>
        /// Starts at the head point and adjusts its height with MuzzleHeight against the world
        /// water height there, or negative infinity where there is no water.
        /// </summary>
        public static Vector3 Origin(Character owner)
        {
            Vector3 origin = owner.GetHeadPoint();
            Vector3 local = origin - SharedRealmWorld.PreviewOrigin;
            float surfaceLocal = FracturedBasinLayout.WaterAt(local.x, local.z);

            origin.y = BasinSerpentRules.MuzzleHeight(
                origin.y,
                float.IsFinite(surfaceLocal) ? SharedRealmWorld.PreviewOrigin.y + surfaceLocal : float.NegativeInfinity);
            return origin;
        }

        /// <summary>
        /// Flight time is distance divided by 28, clamped to 0.5..3.2 s: 14 m gives 0.5 s, 56 m
        /// gives 2 s and 140 m gives 3.2 s.
        /// </summary>
        public static float FlightSeconds(Vector3 origin, Vector3 mark) =>
            Mathf.Clamp(Vector3.Distance(origin, mark) / 28f, 0.5f, 3.2f);

        /// <summary>
        /// Fires one shot toward mark and returns its flight time. Because the shot also travels
        /// down by g·t²/2 under gravity, the start velocity is displacement over time plus g·t/2
        /// upward. With g 10 and 2 s this adds 10 m/s upward, so the shot reaches the aimed point
        /// after 2 s.
        /// </summary>
        public static float Launch(Character owner, Vector3 mark)
        {
            Vector3 origin = Origin(owner);
            GameObject prefab = Require();
            Projectile projectile = prefab.GetComponent<Projectile>();
            float seconds = FlightSeconds(origin, mark);
            Vector3 aimed = mark;
            Vector3 markLocal = mark - SharedRealmWorld.PreviewOrigin;
            float surfaceLocal = FracturedBasinLayout.WaterAt(markLocal.x, markLocal.z);
            aimed.y = BasinSerpentRules.AimHeight(
                mark.y, float.IsFinite(surfaceLocal) ? SharedRealmWorld.PreviewOrigin.y + surfaceLocal : float.NegativeInfinity);
            Vector3 velocity = (aimed - origin) / seconds + Vector3.up * (projectile.m_gravity * seconds * 0.5f);
            GameObject spear = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(velocity));
            HitData hit = new HitData
            {
                m_point = mark,
                m_dir = velocity.normalized,
                m_blockable = true,
                m_dodgeable = true,
                m_pushForce = 6f,
                m_backstabBonus = 1f,
                m_hitType = HitData.HitType.EnemyHit,
            };
            // Base damage 65 is scaled by the owner's level and split 65% blunt and 35% fire; a
            // multiplier of 1 gives 42.25 blunt and 22.75 fire.
            float damage = 65f * PovAdapter.VoidLevelDamage(owner);
            hit.m_damage.m_blunt = damage * 0.65f;
            hit.m_damage.m_fire = damage * 0.35f;
            hit.SetAttacker(owner);
            // Binding happens before Setup so the shot knows its source and run from the start.
            spear.GetComponent<BasinSerpentShot>().Bind(owner);
            spear.GetComponent<Projectile>().Setup(owner, velocity, -1f, hit, null, null);
            return seconds;
        }
    }

    /// <summary>
    /// Removes a fired shot on its owning client as soon as its source is gone, dead, no longer
    /// owned here, no longer owned per SharedRealmCreatures, or in a different run. It is also
    /// removed once the shot leaves the current basin or comes within 53 m of the shared outer
    /// point.
    /// </summary>
    internal sealed class BasinSerpentShot : MonoBehaviour
    {
        private Character _source;
        /// <summary>
        /// The source's run value at bind time; when it changes, the shot ends. An unbound shot has
        /// no source and is destroyed on its first owned tick.
        /// </summary>
        private string _run = "";

        public void Bind(Character source)
        {
            _source = source;
            _run = source.GetComponent<ZNetView>().GetZDO().GetString("mellarel.beyond.run", "");
        }

        void FixedUpdate()
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZNetView sourceView = _source == null ? null : _source.GetComponent<ZNetView>();
            Vector3 outer = SharedRealmWorld.PreviewOrigin + new Vector3(-96f, 14f, -140f);
            if (_source == null || _source.IsDead() || sourceView == null || !sourceView.IsValid()
                || !sourceView.IsOwner() || !SharedRealmCreatures.Owned(sourceView.GetZDO())
                || sourceView.GetZDO().GetString("mellarel.beyond.run", "") != _run
                || !SharedRealmWorld.ContainsCurrentBasin(transform.position)
                || Vector3.Distance(transform.position, outer) < 53f)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Gives one camera at a time its own copy of the active sky material, and puts the camera's
    /// skybox back when the camera changes or on Dispose.
    /// </summary>
    internal sealed class BasinSky : IDisposable
    {
        private Camera _camera;
        private Skybox _sky;
        private Material _original;
        private Material _copy;
        private bool _enabled;
        private bool _created;
        private bool _warned;

        /// <summary>
        /// The source material is the camera's enabled skybox material, otherwise
        /// RenderSettings.skybox. When neither exists, _camera is already set, so later calls with
        /// the same camera return early and nothing is retried. The warning is logged at most once
        /// per instance.
        /// </summary>
        public void Update(Camera camera)
        {
            if (camera == _camera)
            {
                return;
            }
            Restore();
            if (camera == null)
            {
                return;
            }

            _camera = camera;
            _sky = camera.GetComponent<Skybox>();
            // True when the camera had no Skybox, so Restore removes only a component added here.
            _created = _sky == null;
            Material active = _sky != null && _sky.enabled && _sky.material != null
                ? _sky.material
                : UnityEngine.RenderSettings.skybox;
            if (active == null)
            {
                if (!_warned)
                {
                    BeyondPlugin.Instance?.LoggerForWorld("Fractured Basin: native sky material unavailable; celestial visual acceptance remains open.");
                    _warned = true;
                }
                return;
            }
            if (_created)
            {
                _sky = camera.gameObject.AddComponent<Skybox>();
            }
            // Original material and enabled state are kept for Restore.
            _original = _sky.material;
            _enabled = _sky.enabled;
            _copy = new Material(active) { name = "Beyond camera-local native celestial sky" };
            _sky.material = _copy;
            _sky.enabled = true;
        }

        /// <summary>
        /// Puts the original back only if the copy is still assigned, so a material set elsewhere
        /// stays in place. An added Skybox is destroyed only when it no longer holds a foreign
        /// material. _warned is not reset.
        /// </summary>
        private void Restore()
        {
            if (_sky != null)
            {
                if (_sky.material == _copy)
                {
                    _sky.material = _original;
                    _sky.enabled = _enabled;
                }
                if (_created && (_sky.material == null || _sky.material == _original))
                {
                    UnityEngine.Object.Destroy(_sky);
                }
            }
            if (_copy != null)
            {
                UnityEngine.Object.Destroy(_copy);
            }
            _sky = null;
            _copy = null;
            _original = null;
            _camera = null;
            _created = false;
        }

        public void Dispose()
        {
            Restore();
        }
    }

    /// <summary>
    /// Records which water volumes follow a basin layout, so the patched GetWaterSurface can return
    /// layout heights for them.
    /// </summary>
    internal sealed class BasinWaterShape : MonoBehaviour
    {
        private WaterVolume _water;
        private Vector3 _origin;
        private int _revision;
        private static readonly Dictionary<WaterVolume, BasinWaterShape> Owned = new();

        /// <summary>
        /// Dictionary.Add throws if the same volume is bound twice. Revisions 2 to 5 pick their own
        /// layouts; 6 and any other value use FracturedBasinLayout.
        /// </summary>
        public void Bind(WaterVolume water, Vector3 origin, int revision = 6)
        {
            _water = water;
            _origin = origin;
            _revision = revision;
            Owned.Add(water, this);
        }

        /// <summary>
        /// Returns false for unbound volumes, so their native height is kept. Otherwise the height
        /// is origin.y plus the layout water level, or -10000 where the layout has no water.
        /// </summary>
        public static bool TryHeight(WaterVolume water, Vector3 point, out float height)
        {
            height = 0f;
            if (!Owned.TryGetValue(water, out BasinWaterShape shape))
            {
                return false;
            }
            Vector3 local = point - shape._origin;
            float lake = shape._revision == 2
                ? BasinRevision2Layout.WaterAt(local.x, local.z)
                : shape._revision == 3
                    ? BasinRevision3Layout.WaterAt(local.x, local.z)
                    : shape._revision == 4
                        ? BasinRevision4Layout.WaterAt(local.x, local.z)
                        : shape._revision == 5
                            ? BasinRevision5Layout.WaterAt(local.x, local.z)
                            : FracturedBasinLayout.WaterAt(local.x, local.z);
            height = float.IsNegativeInfinity(lake) ? -10000f : shape._origin.y + lake;
            return true;
        }

        /// <summary>
        /// Removes the entry so the static map does not hold destroyed volumes; an unbound shape
        /// has no entry to remove.
        /// </summary>
        void OnDestroy()
        {
            if (_water is not null)
            {
                Owned.Remove(_water);
            }
        }
    }

    /// <summary>
    /// Postfix on WaterVolume.GetWaterSurface: for bound volumes the native result is replaced with
    /// the layout height, and all others are left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    internal static class BasinWaterSurfacePatch
    {
        static void Postfix(WaterVolume __instance, Vector3 point, ref float __result)
        {
            if (BasinWaterShape.TryHeight(__instance, point, out float height))
            {
                __result = height;
            }
        }
    }
}
