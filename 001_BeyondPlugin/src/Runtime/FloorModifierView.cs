/*
 * Shows an upper-right text panel with the floor name and enemy scaling while inside a trial. It
 * creates the text lazily through Jotunn's GUIManager, re-registers it as
 * CompactMapHudLayout.Modifiers on every update, and rebuilds the string only when the run, floor
 * or any scale changes.
 */
using Beyond.Core;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal sealed class FloorModifierView:System.IDisposable
{
 private Text _text;private string _cachedRun="";private int _cachedFloor=-1;private float _health,_named,_damage;
 public void Update(Transform parent,TrialState state,bool inside)
 {if(!inside||state==null){if(_text!=null)_text.gameObject.SetActive(false);return;}
  if(_text==null){GUIManager gui=GUIManager.Instance;_text=gui.CreateText("",parent,Vector2.one,Vector2.one,new Vector2(-24,-26),gui.AveriaSerifBold,22,Color.white,true,Color.black,370,230,false).GetComponent<Text>();_text.rectTransform.pivot=Vector2.one;_text.alignment=TextAnchor.UpperRight;_text.raycastTarget=false;_text.supportRichText=true;_cachedFloor=-1;}
  _text.gameObject.SetActive(true);
  // Position is reset each call so the compact layout starts from the default anchor.
  _text.rectTransform.anchoredPosition=new Vector2(-24,-26);CompactMapHudLayout.Modifiers=_text.rectTransform;
  // Cache check: text is left alone while run, floor and all three scales are unchanged.
  if(_cachedRun==state.run&&_cachedFloor==state.completedFloor&&_health==state.healthScale&&_named==state.namedHealthScale&&_damage==state.damageScale)return;
  _cachedRun=state.run;_cachedFloor=state.completedFloor;_health=state.healthScale;_named=state.namedHealthScale;_damage=state.damageScale;
  // The named-target line appears only after floor 0.
  _text.text="<color=#FFB347>"+L.Text(FloorCatalog.Name(state.completedFloor))+" ["+state.completedFloor+"]</color>\n\n"+L.Format("Enemy health {0}{1}\nEnemy damage {2}",Bonus(state.healthScale),state.completedFloor>0?L.Format("\nNamed targets {0}",Bonus(state.namedHealthScale)):"",Bonus(state.damageScale));
  _text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,_text.preferredHeight+4);
 }
 /// <summary>
 /// 1.25 gives "+25%", 0.9 gives "-10%", and 1 gives "+0%".
 /// </summary>
 private static string Bonus(float factor)=>(factor>=1f?"+":"")+((factor-1f)*100f).ToString("0.#",CultureInfo.InvariantCulture)+"%";
 /// <summary>
 /// Modifiers is cleared only while it still refers to this text.
 /// </summary>
 public void Dispose(){if(_text!=null){if(CompactMapHudLayout.Modifiers==_text.rectTransform)CompactMapHudLayout.Modifiers=null;Object.Destroy(_text.gameObject);}_text=null;}
}
