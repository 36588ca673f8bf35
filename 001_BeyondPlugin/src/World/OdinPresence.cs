/*
 * Draws the boss's local-only visuals: darkened smoke, a mist particle system, and a glass shell
 * copied from the game's staff shield mesh. Start sets up the mist and makes a first attempt at
 * the glass. If no usable shield source is loaded, LateUpdate retries the glass every 2 seconds
 * while the boss is visible and still has defenses. LateUpdate runs at most every .05 seconds of
 * agent time and reads teleport and hit timestamps from the agent's data. With no graphics device,
 * nothing is built.
 */
using System;
using System.Linq;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;
internal sealed class OdinPresence:MonoBehaviour
{
    private OdinAgent _agent; private OdinDefenses _defenses;
    /// <summary>
    /// _next throttles LateUpdate, _mistAt paces the ambient mist, _glassRetry spaces out glass
    /// attempts, and _sourceScanAt limits the costly resource scan.
    /// </summary>
    private double _next,_mistAt,_glassRetry,_sourceScanAt; private bool _revealed,_glassWarned;
    private GameObject _glass; private MeshRenderer _glassRenderer; private Material _glassMaterial; private readonly MaterialPropertyBlock _glassProperties=new(); private Color _glassColor;
    private ParticleSystem _mist; private long _teleport;
    private void Start()
    {
        _agent=GetComponent<OdinAgent>(); _defenses=GetComponent<OdinDefenses>();
        // Disabling the component here stops LateUpdate from ever running, so nothing below needs
        // a renderer.
        if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null){enabled=false;return;}
        TryGlass();
        var smokeVisual = transform.Find("BeyondOdinVisual");
        if (smokeVisual != null) foreach (var renderer in smokeVisual.GetComponentsInChildren<Renderer>(true)) {
            var source = renderer.sharedMaterial;
            if (source != null && source.HasProperty("_Color")) {
                var tint=source.GetColor("_Color"); var properties=new MaterialPropertyBlock(); renderer.GetPropertyBlock(properties);
                // Darkens red, green and blue by 18, 16 and 12 percent through a property block,
                // so the shared material stays unchanged.
                properties.SetColor("_Color",new Color(tint.r*.82f,tint.g*.84f,tint.b*.88f,tint.a)); renderer.SetPropertyBlock(properties);
            }
        }
        // Kept inactive while configured, then activated at the end.
        var go=new GameObject("Beyond Allfather cloak mist"); go.SetActive(false); go.transform.SetParent(transform,false);
        // Uses world simulation space, so emitted particles stay where they spawned when the
        // emitter is moved between Emit calls.
        _mist=go.AddComponent<ParticleSystem>(); var main=_mist.main; main.playOnAwake=false; main.loop=false; main.maxParticles=32; main.startLifetime=2.4f; main.startSize=new ParticleSystem.MinMaxCurve(.55f,.95f); main.startSpeed=.14f; main.gravityModifier=-.015f; main.startColor=new ParticleSystem.MinMaxGradient(new Color(.085f,.10f,.13f,.20f)); main.simulationSpace=ParticleSystemSimulationSpace.World;
        // With emission and shape off, particles appear only through explicit Emit calls.
        var emission=_mist.emission; emission.enabled=false; var shape=_mist.shape; shape.enabled=false;
        // Alpha fades in over the first 20 percent of a particle's life and fades out by its end.
        var colour=_mist.colorOverLifetime; colour.enabled=true; var g=new Gradient(); g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.2f),new GradientAlphaKey(0,1)}); colour.color=g;
        var size=_mist.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.6f,1,1.25f));
        var mistRenderer=(Renderer)go.GetComponent<ParticleSystemRenderer>(); mistRenderer.sharedMaterial=VoidModels.Smoke; mistRenderer.shadowCastingMode=ShadowCastingMode.Off; go.SetActive(true);
    }
    private GameObject NativeShield()
    {
        // Tries three sources in order: the prefab registry, the Shield status effect's start
        // effects, then a scan of all loaded particle renderers.
        var shield = PrefabManager.Instance.GetPrefab("vfx_StaffShield");
        if(shield==null&&ObjectDB.instance!=null&&ObjectDB.instance.GetStatusEffect("Shield".GetStableHashCode()) is SE_Shield native)
            foreach(var effect in native.m_startEffects.m_effectPrefabs)if(effect.m_prefab!=null&&effect.m_prefab.name=="vfx_StaffShield"){shield=effect.m_prefab;break;}
        // The scan runs at most every 10 seconds. It walks up to an ancestor named vfx_StaffShield
        // and accepts it only outside any valid scene, meaning a prefab asset rather than a live
        // instance.
        if(shield==null&&Time.unscaledTimeAsDouble>=_sourceScanAt){_sourceScanAt=Time.unscaledTimeAsDouble+10;foreach(var renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>()){var component=renderer.transform;while(component.parent!=null&&component.name!="vfx_StaffShield")component=component.parent;if(component.name=="vfx_StaffShield"&&!component.gameObject.scene.IsValid()){shield=component.gameObject;break;}}
        }
        return shield;
    }
    private void TryGlass()
    {
        // Set before the attempt, so a failed try waits 2 seconds before the next one.
        _glassRetry=Time.unscaledTimeAsDouble+2;
        var native=NativeShield();
        // Prefabs with more than 64 transforms are skipped.
        if(native!=null&&native.GetComponentsInChildren<Transform>(true).Length<=64)
        foreach(var renderer in native.GetComponentsInChildren<MeshRenderer>(true)){
            var filter=renderer.GetComponent<MeshFilter>(); var material=renderer.sharedMaterial;
            if(filter==null||filter.sharedMesh==null||material==null||material.shader==null||!material.shader.isSupported||renderer.gameObject.name!="Sphere"||
               !material.name.StartsWith("staff_shield_shard",StringComparison.Ordinal)||!material.HasProperty("_Color")) continue;
            var source=native.transform.lossyScale; var shardScale=renderer.transform.lossyScale;
            // Skips a source whose root scale is near zero, because the shard scale below divides
            // by it.
            if(Mathf.Abs(source.x)<.0001f||Mathf.Abs(source.y)<.0001f||Mathf.Abs(source.z)<.0001f) continue;
            _glass=new GameObject("Beyond Allfather native blood-shield glass"); _glass.SetActive(false); _glass.layer=gameObject.layer; _glass.transform.SetParent(transform,false);
            var shard=new GameObject("Native glass mesh"); shard.layer=gameObject.layer; shard.transform.SetParent(_glass.transform,false);
            // Rebuilds the shard's placement relative to the native root, so the copy keeps the
            // shape it had inside the prefab.
            shard.transform.localPosition=native.transform.InverseTransformPoint(renderer.transform.position);
            shard.transform.localRotation=Quaternion.Inverse(native.transform.rotation)*renderer.transform.rotation;
            shard.transform.localScale=new Vector3(shardScale.x/source.x,shardScale.y/source.y,shardScale.z/source.z);
            shard.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;
            // Copies the material so that tinting never touches the shared asset, and clamps its
            // alpha to between .5 and .7.
            _glassMaterial=new Material(material){name="Beyond Allfather native blood-shield glass"}; _glassColor=_glassMaterial.GetColor("_Color"); _glassColor.a=Mathf.Clamp(_glassColor.a,.5f,.7f);
            _glassRenderer=shard.AddComponent<MeshRenderer>(); _glassRenderer.sharedMaterial=_glassMaterial; _glassRenderer.enabled=true; _glassRenderer.shadowCastingMode=ShadowCastingMode.Off; _glassRenderer.receiveShadows=false;
            _glass.transform.localPosition=Vector3.up*(1.55f); _glass.transform.localScale=new(1.15f,1.4f,1.15f);
            BeyondPlugin.Instance?.LoggerForWorld("Allfather blood-shield glass renderer ready; native mesh/material only, no effect networking or status scripts.");
            // Only the first matching shard is used.
            return;
        }
        // Logs the warning only once, no matter how many retries fail.
        if(!_glassWarned){_glassWarned=true;BeyondPlugin.Instance?.LoggerForWorld("Allfather native blood-shield glass is not loaded/supported yet; retrying local rendering, gameplay shield is unchanged.");}
    }
    private void LateUpdate()
    {
        if(!_agent.Valid||OdinAgent.Now<_next)return;_next=OdinAgent.Now+.05;
        long teleport=_agent.Data.GetLong("mellarel.beyond.odin.teleportAt",0);
        // Reacts once to each new teleport timestamp, and only within 1 second of it while the
        // local player is within 80 units of either end. The emitter moves between the two Emit
        // calls so that each end gets 10 puffs.
        if(teleport>0&&teleport!=_teleport&&_mist!=null){_teleport=teleport;Vector3 from=_agent.Data.GetVec3("mellarel.beyond.odin.teleportFrom",transform.position);if(OdinAgent.Now-OdinAgent.Seconds(teleport)<1&&Player.m_localPlayer!=null&&Mathf.Min((from-Player.m_localPlayer.transform.position).sqrMagnitude,(transform.position-Player.m_localPlayer.transform.position).sqrMagnitude)<80f*80f){_mist.transform.position=from+Vector3.up*.7f;_mist.Emit(10);_mist.transform.position=transform.position+Vector3.up*.7f;_mist.Emit(10);}}
        // Visible only after the storm wait, while the boss is not yielding or dead, and while the
        // local player is within 80 units.
        bool visible = !_agent.AwaitingStorm && !_agent.Yielding && _agent.DeathAge<0 && Player.m_localPlayer!=null && (Player.m_localPlayer.transform.position-transform.position).sqrMagnitude<80f*80f;
        if(visible && _defenses.Current>0 && _glass==null && Time.unscaledTimeAsDouble>=_glassRetry)TryGlass();
        // The glass follows the hover bob and the descent offset, and is shown only while the boss
        // is visible and defenses are above zero.
        if(_glass!=null){_glass.transform.localPosition=Vector3.up*(1.55f+_agent.HoverBob+(_agent.Descending?OdinChallengeRules.Descent(_agent.ArrivalAge):0f));_glass.SetActive(visible && _defenses.Current>0);
            if(_glassRenderer!=null&&visible&&_defenses.Current>0){
                // With no recorded hit, the age defaults to 1 second, so no impact flash shows.
                long hitAt=_agent.Data.GetLong("mellarel.beyond.odin.defenses.hit",0);float age=hitAt>0?(float)(OdinAgent.Now-OdinAgent.Seconds(hitAt)):1;
                // Impact falls from 1 to 0 over .22 seconds after a hit. For example, Current 3
                // with Maximum 6 gives a strength of .5.
                float impact=age>=0?Mathf.Clamp01(1-age/.22f):0,strength=Mathf.Clamp01(_defenses.Current/Mathf.Max(1,_defenses.Maximum));
                // Base alpha .6 at strength .5 gives .525. At impact .5, the value moves halfway
                // toward .8, giving .6625.
                Color colour=_glassColor;colour.a=Mathf.Lerp(_glassColor.a*(.75f+.25f*strength),.8f,impact);_glassProperties.SetColor("_Color",colour);_glassRenderer.SetPropertyBlock(_glassProperties);
            }
        }
        if(!visible||_agent.Descending||_mist==null)return;
        // Emits a one-time burst of 12 particles the first time the boss becomes visible outside
        // descent.
        if(!_revealed){_revealed=true;_mist.transform.position=transform.position+Vector3.up*.35f;_mist.Emit(12);}
        if(OdinAgent.Now<_mistAt)return;_mistAt=OdinAgent.Now+.4;
        // Every .4 seconds, emits one particle on a .6 radius circle, with the angle advancing 1.7
        // radians per second of agent time.
        float angle=(float)(OdinAgent.Now%100)*1.7f;_mist.transform.position=transform.position+new Vector3(Mathf.Cos(angle)*.6f,.25f,Mathf.Sin(angle)*.6f);_mist.Emit(1);
    }
    /// <summary>
    /// Only the copied material is destroyed; the shared mesh and source material are left alone.
    /// </summary>
    private void OnDestroy(){if(_glassMaterial!=null)Destroy(_glassMaterial);}
}
