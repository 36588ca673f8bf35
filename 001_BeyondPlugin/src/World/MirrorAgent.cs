/*
 * Drives a player-lookalike combatant in a networked encounter. It reads a JSON build descriptor
 * from the synchronized object data, equips copies of the described weapon and shield, and renders
 * itself as a translucent violet copy. Update loads the descriptor and refreshes the nameplate and
 * tint. On the owner, Update also despawns the object once the encounter is not hosted or ten
 * minutes have passed. Drive, given a frame time, runs the chase, wind-up and release cycle. The
 * static Adjust, Armour and AbsorbShield hooks rewrite hits to or from mirrors, and the Rune
 * Shield value lives in the shared object data so every peer reads the same number.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class MirrorAgent : MonoBehaviour
{
    /// <summary>
    /// Reflected delegate to BaseAI.MoveTo(dt, point, distance, run), invoked with the AI as first
    /// argument; Drive ignores its bool result.
    /// </summary>
    private static readonly MoveCall Move = AccessTools.MethodDelegate<MoveCall>(AccessTools.Method(typeof(BaseAI), "MoveTo", [typeof(float), typeof(Vector3), typeof(float), typeof(bool)]));
    /// <summary>
    /// Private MonsterAI target field, written in Drive so the native AI points at the player
    /// chosen here.
    /// </summary>
    private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly int FadeId = Shader.PropertyToID("unity_LODFade");
    private delegate bool MoveCall(BaseAI ai,float dt,Vector3 point,float distance,bool run);

    private Humanoid _body;
    private MonsterAI _ai;
    private ZNetView _view;
    private Player _target;
    /// <summary>
    /// _windup holds the time a wind-up began, or -1 when none is pending; _nextAttack is the
    /// earliest time a new wind-up may start; _lastMaterialScan is the next time Tint may run.
    /// </summary>
    private double _nextAttack,_lastMaterialScan,_windup = -1;
    private Vector3 _aim;
    private bool _equipped,_ranged;
    /// <summary>
    /// _displayedShield starts at -1 so the first Nameplate call rebuilds the name unless the
    /// stored shield is exactly -1.
    /// </summary>
    private float _interval,_range,_displayedShield = -1;
    private readonly List<Projectile> _projectiles = [];
    internal MirrorSnapshot Snapshot{get;private set;}
    /// <summary>
    /// A stored aim is a unit vector with squared length 1, so the 0.5 threshold falls back to
    /// facing forward only while no aim has been stored yet.
    /// </summary>
    internal Vector3 CommittedAim=>_aim.sqrMagnitude>.5f?_aim:transform.forward;
    /// <summary>
    /// True during a pending wind-up or a native attack, letting other code tell the mirror is
    /// locked into an attack.
    /// </summary>
    internal bool Committed=>_body!=null&&!_body.IsDead()&&(_windup>=0||_body.InAttack());
    private ZDO Data=>_view.GetZDO();

    private void Awake()
    {
        _body=GetComponent<Humanoid>();_ai=GetComponent<MonsterAI>();_view=GetComponent<ZNetView>();
    }

    private void Update()
    {
        if(_view==null||!_view.IsValid())return;
        // Prepare leaves Snapshot null while the descriptor is missing or oversized, so loading is
        // retried every frame.
        if(Snapshot is null)Prepare();
        if(Snapshot is null)return;
        Nameplate();
        // Materials are rescanned at most once per second, so renderers added later, such as newly
        // equipped items, also get tinted.
        if(!ServerPresentation.Headless&&Time.timeAsDouble>=_lastMaterialScan){_lastMaterialScan=Time.timeAsDouble+1;Tint();}
        // DateTime ticks are 100 ns, so 6,000,000,000 ticks is 600 seconds: the owner removes the
        // mirror ten minutes after the stored creation time, or at once when the encounter is not
        // hosted, clearing its projectiles first.
        if(_view.IsOwner()&&(!MirrorEncounter.Host||DateTime.UtcNow.Ticks-Data.GetLong("mellarel.beyond.mirror.created")>6000000000))
        {
            ClearProjectiles();
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    internal void Prepare()
    {
        // Prepare can run before Awake, so the components are fetched here when still missing.
        if(_view==null)Awake();
        if(_view==null||!_view.IsValid())return;
        if(Snapshot is null)
        {
            string json=Data.GetString("mellarel.beyond.mirror.build");
            // An empty string means no descriptor yet; anything over 10,000 characters is skipped
            // without parsing.
            if(json.Length==0||json.Length>10000)return;
            var descriptor=Runtime.ProtocolJson.Read<MirrorSnapshot>(json);
            // A descriptor that parses but fails Valid throws rather than being retried.
            if(descriptor?.Valid()!=true)throw new InvalidOperationException("Invalid native mirror combat descriptor.");
            Snapshot=descriptor;
            // Runs on every peer, so the ranged flag and attack interval exist even where this
            // peer is not the owner.
            _ranged=PrefabManager.Instance.GetPrefab(descriptor.weapon).GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackType==Attack.AttackType.Projectile;
            _interval=MirrorCombatRules.AttackInterval(descriptor.speed,_ranged);
        }
        // Equipment, health and shield setup run once, and only on the owner.
        if(!_view.IsOwner()||_equipped)return;
        var snapshot=Snapshot!;
        var weapon=MirrorCreatures.Item(snapshot.weapon,snapshot.quality,snapshot.variant);
        MirrorCreatures.ValidateWeapon(weapon);
        weapon.m_shared.m_attack=MirrorCreatures.CopyAttack(weapon.m_shared.m_attack);
        // Keep the weapon's native melee behaviour or launch its exact
        // original projectile prefab. Use a self-contained copy to avoid
        // disturbing the game's object-pool item data.
        if(!string.IsNullOrEmpty(snapshot.ammo))
        {
            var ammo=MirrorCreatures.Item(snapshot.ammo,1,0);
            // A described ammo item overrides the weapon's projectile prefab when the ammo has
            // one; otherwise the weapon's own projectile stays.
            if(ammo.m_shared.m_attack?.m_attackProjectile!=null)weapon.m_shared.m_attack.m_attackProjectile=ammo.m_shared.m_attack.m_attackProjectile;
        }
        if(_ranged)
        {if(weapon.m_shared.m_attack.m_attackProjectile?.GetComponent<Projectile>()==null)throw new InvalidOperationException("The copied ammunition has no supported native projectile.");}
        weapon.m_shared.m_ammoType="";
        // The secondary attack becomes a copy of the prepared primary, so both use the same attack
        // data.
        weapon.m_shared.m_secondaryAttack=MirrorCreatures.CopyAttack(weapon.m_shared.m_attack);
        weapon.m_shared.m_damages=snapshot.ScaledDamage();
        // Ranged mirrors engage from 22 m; melee reach is attack range plus ray width plus 0.5,
        // clamped to 1.5–4, e.g. 2 + 0.3 + 0.5 gives 2.8, while 4 + 1 + 0.5 is cut to 4.
        _range=_ranged?22:Mathf.Clamp(weapon.m_shared.m_attack.m_attackRange+weapon.m_shared.m_attack.m_attackRayWidth+.5f,1.5f,4);
        if(!_body.GetInventory().AddItem(weapon)||!_body.EquipItem(weapon,false))
            throw new InvalidOperationException("The mirror could not equip its copied weapon.");
        if(snapshot.shield.Length>0)
        {
            var shield=MirrorCreatures.Item(snapshot.shield,1,snapshot.shieldVariant);
            if(shield.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.Shield)throw new InvalidOperationException("Invalid mirror shield descriptor.");
            if(!_body.GetInventory().AddItem(shield)||!_body.EquipItem(shield,false))throw new InvalidOperationException("The mirror could not equip its copied shield.");
        }
        _body.SetLevel(1);_body.SetMaxHealth(MirrorCombatRules.Health(snapshot.health));_body.SetHealth(_body.GetMaxHealth());
        // The shieldReady flag lives in the object data, so a later Prepare by a new owner keeps
        // the current shield instead of refilling it.
        if(!Data.GetBool("mellarel.beyond.mirror.shieldReady"))
        {
            Data.Set("mellarel.beyond.mirror.shield",MirrorCombatRules.Shield(snapshot.energyShield));
            Data.Set("mellarel.beyond.mirror.shieldReady",true);
        }
        _equipped=true;
        // The first wind-up waits 3 seconds plus a quarter second per slot, e.g. slot 2 waits 3.5
        // seconds, so mirrors in different slots do not open together.
        _nextAttack=Time.timeAsDouble+3+Data.GetInt("mellarel.beyond.mirror.slot")*.25;
        Appearance(GetComponent<VisEquipment>());
        // The logged spacing is the attack interval plus the 1.2 s wind-up, and the DPS estimate
        // divides one hit's damage by that spacing.
        BeyondPlugin.Instance?.LoggerForWorld($"Mirror {snapshot.name}: weapon={snapshot.weapon}, aggregate hit estimate={snapshot.Total}, HP={_body.GetMaxHealth()}, separate Rune Shield={MirrorCombatRules.Shield(snapshot.energyShield)}, armour={snapshot.armour}, damage x{.3f}, release spacing>={_interval+1.2f}, one-contact DPS estimate={MirrorCombatRules.HitDamage(snapshot.Total)/(_interval+1.2f)}. No stat ceilings, shield recharge or player-only proc/summon execution.");
    }

    private void Nameplate()
    {
        var snapshot=Snapshot;if(snapshot is null)return;
        float value=Data.GetFloat("mellarel.beyond.mirror.shield");
        if(value==_displayedShield)return;
        _displayedShield=value;
        var name=L.Format("{0}'s Reflection",snapshot.name);
        // The second line with current and maximum Rune Shield appears only when the descriptor
        // has an energy shield.
        _body.m_name=snapshot.energyShield>0
            ? L.Format("{0}\nRune Shield {1}/{2}",name,value.ToString("0"),MirrorCombatRules.Shield(snapshot.energyShield).ToString("0"))
            : name;
    }

    internal void Appearance(VisEquipment? visual)
    {
        var snapshot=Snapshot;if(snapshot is null||visual==null)return;
        visual.SetModel(snapshot.model);
        visual.SetSkinColor(snapshot.skin);
        visual.SetHairColor(snapshot.hairColour);
        visual.SetChestItem(snapshot.chest);
        visual.SetLegItem(snapshot.legs);
        visual.SetHelmetItem(snapshot.helmet);
        visual.SetShoulderItem(snapshot.cape,snapshot.capeVariant);
        visual.SetHairItem(snapshot.hair);
        visual.SetBeardItem(snapshot.beard);
    }

    internal void Drive(float dt)
    {
        // Only the owner of a hosted encounter drives the AI, and only after Prepare has equipped
        // the mirror.
        if(_view==null||!_view.IsValid()||!_view.IsOwner()||!MirrorEncounter.Host||!_equipped||Snapshot is null)return;
        if(_body.IsDead()||_body.GetHealth()<=0){_ai.StopMoving();return;}
        var centre=Data.GetVec3("mellarel.beyond.mirror.centre");
        // 1296 is 36 squared: beyond 36 m from the centre any wind-up is dropped and the mirror
        // runs back until within 2 m of the centre.
        if((transform.position-centre).sqrMagnitude>1296){_windup=-1;Move(_ai,dt,centre,2,true);return;}
        // Once a native combat exchange is underway, do not start a new chase,
        // re-aim, strafe or release. While staggering, drop the prepared
        // release and let vanilla animation/movement lock run.
        if(_body.InAttack()){_ai.StopMoving();return;}
        if(_body.IsStaggering()){_windup=-1;_ai.StopMoving();return;}
        // Choose one player-only target for the whole committed attack.
        if(_target==null||!MirrorEncounter.Eligible(_target,Data)){_windup=-1;_target=FindTarget();}
        if(_target==null){_windup=-1;_ai.StopMoving();return;}
        var to=_target.GetCenterPoint()-_body.GetCenterPoint();var distance=to.magnitude;
        Target.SetValue(_ai,_target);_ai.Alert();
        // Once the wind-up starts, keep its aim until the release.
        if(_windup>=0)
        {
            _ai.StopMoving();_body.SetLookDir(_aim);
            // The release happens 1.2 seconds after the wind-up began.
            if(Time.timeAsDouble-_windup<1.2)return;
            // The cooldown restarts even when the release is skipped below, so a target that moved
            // out of range or behind cover costs a full interval; the extra 1 m of range tolerates
            // small movement during the wind-up.
            _windup=-1;_nextAttack=Time.timeAsDouble+_interval;
            if(distance>_range+1||!ClearShot(_target))return;
            _body.StartAttack(_target,false);return;
        }
        // Ranged copies back away from a close target while staying near the centre.
        if(_ranged&&distance<5)
        {
            // The retreat point is 3 m straight away from the target; 784 is 28 squared, so the
            // mirror backs off only while that point stays within 28 m of the centre, and
            // otherwise holds still.
            var retreat=transform.position-to.normalized*3;
            if((retreat-centre).sqrMagnitude<784)Move(_ai,dt,retreat,.5f,false);
            else _ai.StopMoving();return;
        }
        // Out of range or blocked: close in, stopping within 10 m for ranged copies and 1 m for
        // melee.
        if(distance>_range||!ClearShot(_target))
        {Move(_ai,dt,_target.transform.position,_ranged?10:1,true);return;}
        _ai.StopMoving();_body.SetLookDir(to);
        // Start a wind-up; the attack is released 1.2 seconds later.
        if(Time.timeAsDouble<_nextAttack||!MirrorEncounter.AttackSlot(this))return;
        _aim=to.normalized;_windup=Time.timeAsDouble;
    }

    private Player? FindTarget()
    {
        // The player whose ID matches the stored source is returned as soon as it is found
        // eligible; otherwise the nearest eligible player by squared distance wins, and null means
        // none qualified.
        var source=Data.GetLong("mellarel.beyond.mirror.source");
        Player? nearest=null;var best=float.PositiveInfinity;
        foreach(var player in Player.GetAllPlayers())
        {
            if(!MirrorEncounter.Eligible(player,Data))continue;
            if(player.GetPlayerID()==source)return player;
            var d=(player.transform.position-transform.position).sqrMagnitude;
            if(d<best){nearest=player;best=d;}
        }
        return nearest;
    }

    private bool ClearShot(Player player)
    {
        // True when the line between body centres hits nothing on the listed layers; trigger
        // colliders are ignored.
        return !Physics.Linecast(_body.GetCenterPoint(),player.GetCenterPoint(),LayerMask.GetMask("Default","static_solid","terrain","piece"),QueryTriggerInteraction.Ignore);
    }

    internal static HitData Adjust(Character victim,HitData hit)
    {
        // A non-player attacker reaches Eligible as a null Player.
        if(IsMirror(victim))
        {
            var agent=victim.GetComponent<MirrorAgent>();
            // Only damage from eligible players reaches a mirror; anything
            // else is neutralised.
            if(!MirrorEncounter.Eligible(hit.GetAttacker() as Player,agent.Data))
            {hit.m_damage=new();hit.m_statusEffectHash=0;}
            return hit;
        }
        // Hits from a mirror reach only eligible players and never carry a status effect.
        var attacker=hit.GetAttacker();if(!IsMirror(attacker))return hit;
        var mirror=attacker.GetComponent<MirrorAgent>();
        if(mirror.Snapshot is null||!MirrorEncounter.Eligible(victim as Player,mirror.Data))
        {hit.m_damage=new();hit.m_statusEffectHash=0;return hit;}
        // Remove attacker scaling only if that bounded operation stays valid.
        var rawTotal=hit.m_damage.GetTotalDamage();
        // Multiplying by 1/scale undoes a factor of player difficulty scale times enemy damage
        // rate, e.g. a scale of 1.5 turns 30 damage into 20.
        var scale=Game.instance.GetDifficultyDamageScalePlayer(victim.transform.position)*Game.m_enemyDamageRate;
        if(!MirrorCombatRules.Finite(rawTotal)||rawTotal<=0||!MirrorCombatRules.Finite(scale)||scale<=0)
        {hit.m_damage=new();hit.m_statusEffectHash=0;return hit;}
        hit.m_damage.Modify(1/scale);hit.m_statusEffectHash=0;return hit;
    }

    internal static void Armour(Character victim,HitData hit)
    {
        if(!IsMirror(victim))return;
        var mirror=victim.GetComponent<MirrorAgent>();
        // A mirror whose snapshot has not loaded takes the hit without this armour step.
        if(mirror.Snapshot is not null)hit.ApplyArmor(mirror.Snapshot.armour);
    }

    internal static void AbsorbShield(Character victim,HitData hit)
    {
        if(!IsMirror(victim))return;
        var mirror=victim.GetComponent<MirrorAgent>();
        // Native prefabs exist on headless clients too. Only the owner in a
        // host encounter may mutate the synchronized shield state.
        if(!mirror._view.IsOwner()||!MirrorEncounter.Host||mirror.Snapshot is null||victim.IsDead()||victim.GetHealth()<=0)return;
        // The enemy difficulty factor is divided out before the shield check, so it applies even
        // when the shield is empty.
        var body=Game.instance.GetDifficultyDamageScaleEnemy(victim.transform.position);
        if(!MirrorCombatRules.Finite(body)||body<=0)return;
        hit.m_damage.Modify(1/body);
        // Nothing is absorbed by an exhausted or invalid Rune Shield.
        float shield=mirror.Data.GetFloat("mellarel.beyond.mirror.shield");
        if(!MirrorCombatRules.Finite(shield)||shield<=0)return;
        // Project the non-Poison/Spirit damage with the player damage rate and
        // discard the hit if that projection is not finite.
        double playerScale = Game.instance.GetDifficultyDamageScaleEnemy(victim.transform.position) * Game.m_playerDamageRate;
        float poison=hit.m_damage.m_poison,spirit=hit.m_damage.m_spirit;
        // Example: total 50 with 10 Poison and no Spirit at playerScale 1 projects 40.
        double projected=(hit.m_damage.GetTotalDamage()-(double)poison-spirit)*playerScale;
        if(projected<=0)return;
        if(double.IsNaN(projected)||double.IsInfinity(projected)||projected>float.MaxValue||playerScale<=0)
        {hit.m_damage=new();return;}
        // Absorb updates shield in place and returns an amount; continuing the example, a return
        // of 10 against 40 scales the other damage types by 0.25.
        float absorbed=MirrorCombatRules.Absorb(ref shield,(float)projected);
        // Scale only the non-Poison/Spirit portion by the absorbed share;
        // Poison and Spirit pass through unchanged.
        hit.m_damage.m_poison=hit.m_damage.m_spirit=0;
        hit.m_damage.Modify((float)(absorbed/projected));
        hit.m_damage.m_poison=poison;hit.m_damage.m_spirit=spirit;
        // Writing the new shield to the object data shares it, and Nameplate refreshes this peer's
        // name at once.
        mirror.Data.Set("mellarel.beyond.mirror.shield",shield);mirror.Nameplate();
    }

    private static bool IsMirror(Character character)=>MirrorCreatures.Is(character);

    internal void Track(Projectile projectile)
    {
        // Destroyed projectiles compare equal to null in Unity and are pruned first, so the cap
        // counts live ones only.
        _projectiles.RemoveAll(p=>p==null);
        // At most 24 projectiles are tracked; one more is destroyed at once instead.
        if(_projectiles.Count>=24){ZNetScene.instance.Destroy(projectile.gameObject);return;}
        _projectiles.Add(projectile);
    }

    internal void ClearProjectiles()
    {
        // A ranged mirror can otherwise leave its copied arrows flying or body-
        // mounted for their whole TTL after the source creature has despawned.
        foreach(var projectile in _projectiles)
            if(projectile!=null&&ZNetScene.instance!=null)
            {
                var view=projectile.GetComponent<ZNetView>();
                if(view!=null&&view.IsValid()&&view.IsOwner())ZNetScene.instance.Destroy(projectile.gameObject);
            }
        _projectiles.Clear();
    }

    private readonly Dictionary<Renderer,Material[]> _materials=[];
    private readonly MaterialPropertyBlock _fade=new();
    private void Tint()
    {
        // Keep only the LOD group's highest-fidelity mesh visible so this one
        // NPC is not drawn at several LOD levels at once.
        foreach(var lod in GetComponentsInChildren<LODGroup>(true))
        {
            if(!lod.enabled)continue;
            var levels=lod.GetLODs();
            if(levels.Length==0)continue;
            // Renderers that also belong to LOD 0 stay visible even when listed at lower levels.
            var primary=new HashSet<Renderer>(levels[0].renderers);
            for(int level=1;level<levels.Length;level++)
                foreach(var renderer in levels[level].renderers)
                    if(renderer!=null&&!primary.Contains(renderer))renderer.forceRenderingOff=true;
            lod.enabled=false;
        }

        foreach(var renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Only skinned and plain mesh renderers are tinted, each once, as recorded in
            // _materials.
            if(renderer is not (SkinnedMeshRenderer or MeshRenderer)||_materials.ContainsKey(renderer))continue;
            // Never hide the corpse or shine through solid geometry. Keep a
            // native, non-instanced material copy so unrelated pool prefabs are
            // untouched while the model remains visually unmistakable.
            var original=renderer.sharedMaterials;var copy=new Material[original.Length];
            for(int i=0;i<original.Length;i++)
            {
                copy[i]=new Material(original[i]);var m=copy[i];
                // The violet colour and a dim emission are set only where the shader has those
                // properties.
                var violet=new Color(.62f,.28f,.9f,.72f);
                if(m.HasProperty("_Color"))m.SetColor("_Color",violet);
                if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",new Color(.1f,.025f,.15f));
                m.enableInstancing=false;
                m.EnableKeyword("LOD_FADE_CROSSFADE");
            }
            renderer.sharedMaterials=copy;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            _materials.Add(renderer,copy);
        }
    }
    private void LateUpdate()
    {
        if(ServerPresentation.Headless)return;
        foreach(var pair in _materials)
        {
            if(pair.Key==null)continue;
            pair.Key.GetPropertyBlock(_fade);
            // Keep this violet reflection visibly translucent.
            _fade.SetVector(FadeId,new Vector4(.72f,.72f,0,0));
            pair.Key.SetPropertyBlock(_fade);
        }
    }
    private void OnDestroy()
    {
        ClearProjectiles();
        // The copied materials were created by Tint, so they are destroyed with the mirror.
        foreach(var group in _materials.Values)foreach(var material in group)if(material!=null)Destroy(material);
        _materials.Clear();
    }
}
