/*
 * Builds a static priest from a source model and handles its interaction. Build clones the source
 * under an inactive group and strips its scripts, colliders, rigidbodies, audio and particles. It
 * then darkens the visible meshes, drops the body so its lowest visible point meets the ground,
 * and adds one capsule collider and this component. Using the priest as the local player calls the
 * runtime's InsultOdin.
 */
using System;
using UnityEngine;
namespace Beyond.Plugin.World;
internal sealed class OdinPriest:MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName()=>L.Text("Allfather's Priest");
    public string GetHoverText()=>Localization.instance.Localize(L.Text("Allfather's Priest\n[<color=yellow><b>$KEY_Use</b></color>] Insult Odin"));
    public float GetHoverOffset()=>0;
    public bool Interact(Humanoid user,bool hold,bool alt)
    {
        // Held input and any user other than the local player are refused.
        if(hold||user!=Player.m_localPlayer)return false;
        BeyondPlugin.Instance?.Runtime?.InsultOdin();
        // Reports the interaction as handled even when no plugin or runtime exists.
        return true;
    }
    public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
    internal static GameObject Build(GameObject source,Vector3 position,Quaternion rotation)
    {
        // The group starts inactive, so the clone's scripts never awaken before they are removed.
        var group=new GameObject("Beyond Allfather priest");group.SetActive(false);group.transform.SetPositionAndRotation(position,rotation);
        try{
            var body=UnityEngine.Object.Instantiate(source,group.transform,false);
            // DestroyImmediate removes the components at once, before the group is activated
            // below.
            foreach(var behaviour in body.GetComponentsInChildren<MonoBehaviour>(true))UnityEngine.Object.DestroyImmediate(behaviour);
            foreach(var collider in body.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(collider);
            foreach(var rigidbody in body.GetComponentsInChildren<Rigidbody>(true))UnityEngine.Object.DestroyImmediate(rigidbody);
            foreach(var audio in body.GetComponentsInChildren<AudioSource>(true))UnityEngine.Object.DestroyImmediate(audio);
            foreach(var particles in body.GetComponentsInChildren<ParticleSystem>(true))UnityEngine.Object.DestroyImmediate(particles);
            foreach(var animator in body.GetComponentsInChildren<Animator>(true))animator.applyRootMotion=false;
            body.transform.localPosition=Vector3.zero;body.transform.localRotation=Quaternion.Euler(0,180,0);body.SetActive(true);group.SetActive(true);
            float footBelow=float.PositiveInfinity;
            foreach(var renderer in body.GetComponentsInChildren<Renderer>(true))
                if((renderer is MeshRenderer||renderer is SkinnedMeshRenderer)){
                    // A renderer counts only if it is enabled and every ancestor up to the group
                    // is active itself.
                    bool active=renderer.enabled;for(var parent=renderer.transform;parent!=group.transform&&parent!=null;parent=parent.parent)active&=parent.gameObject.activeSelf;
                    if(!active)continue;
                    footBelow=Mathf.Min(footBelow,renderer.bounds.min.y-position.y);var material=renderer.sharedMaterial;
                    // Darkens red, green and blue by 45, 38 and 25 percent through a property
                    // block.
                    if(material!=null&&material.HasProperty("_Color")){var tint=material.GetColor("_Color");var properties=new MaterialPropertyBlock();renderer.GetPropertyBlock(properties);properties.SetColor("_Color",new Color(tint.r*.55f,tint.g*.62f,tint.b*.75f,tint.a));renderer.SetPropertyBlock(properties);}
                }
            // Throwing here reaches the catch below, which destroys the half-built group and
            // rethrows.
            if(float.IsInfinity(footBelow))throw new InvalidOperationException("Native priest has no visible mesh.");
            // Moves the lowest visible point to .035 below the group origin. For a footBelow of
            // -.2, the body rises by .165.
            body.transform.localPosition=Vector3.down*(footBelow+.035f);
            // The capsule is 1.8 high with its base at the group origin.
            var capsule=group.AddComponent<CapsuleCollider>();capsule.radius=.55f;capsule.height=1.8f;capsule.center=Vector3.up*.9f;
            group.AddComponent<OdinPriest>();
            return group;
        }catch{UnityEngine.Object.Destroy(group);throw;}
    }
}
