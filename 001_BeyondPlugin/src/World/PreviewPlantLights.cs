/*
 * Holds up to 64 child point lights, created disabled by Add. At most every 0.25 s of unscaled
 * time, Update turns all of them off and re-enables the four nearest the local player. With no
 * player, every light stays off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Beyond.Plugin.World {
    /// <summary>Scene-local plant light pockets, bounded to the nearest lights around the player.</summary>
    internal sealed class PreviewPlantLights : MonoBehaviour { readonly List<Light> _lights=new List<Light>(); readonly Light[] _nearest=new Light[4]; readonly float[] _distance=new float[4]; float _next; public bool Soft {get;set;}
        /// <summary>
        /// Soft is read at creation. It moves the colour 38% toward its grey and gives range 10 and
        /// intensity 0.85 instead of 13 and 1.45, so changing it later leaves existing lights as
        /// they are.
        /// </summary>
        public void Add(Vector3 position,Color? color=null) { if(_lights.Count>=64) throw new InvalidOperationException("Landscape contextual-light budget exceeded."); GameObject go=new GameObject("Beyond luminous thistle pocket"); go.transform.SetParent(transform,false); go.transform.position=position; Light light=go.AddComponent<Light>(); light.type=LightType.Point; light.color=color??new Color(.34f,.78f,1f); if(Soft) light.color=Color.Lerp(light.color,new Color(light.color.grayscale,light.color.grayscale,light.color.grayscale),.38f); light.range=Soft?10f:13f; light.intensity=Soft?.85f:1.45f; light.shadows=LightShadows.None; light.enabled=false; _lights.Add(light); }
        /// <summary>
        /// Keeps a sorted top-four by insertion, shifting farther entries down. The starting
        /// squared distance of 900 means only lights within 30 m can be chosen.
        /// </summary>
        void Update() { if(Time.unscaledTime<_next)return; _next=Time.unscaledTime+.25f; for(int k=0;k<4;k++){_nearest[k]=null;_distance[k]=900f;} Player player=Player.m_localPlayer; foreach(var l in _lights){l.enabled=false;if(player==null)continue;float d=(player.transform.position-l.transform.position).sqrMagnitude;for(int k=0;k<4;k++)if(d<_distance[k]){for(int j=3;j>k;j--){_distance[j]=_distance[j-1];_nearest[j]=_nearest[j-1];}_distance[k]=d;_nearest[k]=l;break;}} for(int k=0;k<4;k++)if(_nearest[k]!=null)_nearest[k].enabled=true; } }
}
