/*
 * Moves the compact map, its modifier text and nearby HUD elements into a non-overlapping layout,
 * and undoes those moves before each new pass. Tick first restores everything moved last time,
 * measures the map root in screen space and asks HudPlacement for a pinned stack slot for the map
 * and optional text. It then pushes each collected target down or left around the reserved area.
 * Boxes use a top-left screen origin (Screen.height minus y). Every moved RectTransform is
 * bracketed by Capture and Seal so that Restore can return it. Any exception restores all moves,
 * releases PovCompactHud and logs one warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;
/// <summary>
/// Corners is one four-slot buffer that GetWorldCorners refills on every TryBounds call.
/// </summary>
internal static class CompactMapHudLayout{private static readonly FieldInfo StatusField=AccessTools.Field(typeof(Hud),"m_statusEffectListRoot"),RootField=AccessTools.Field(typeof(Hud),"m_rootObject"),SmallMapField=AccessTools.Field(typeof(Minimap),"m_smallRoot");private static readonly Vector3[] Corners=new Vector3[4];
 /// <summary>
 /// After a successful Tick, Obstacles[0] is always the reserved map-and-text union, which
 /// TryProphecy relies on; Modifiers is assigned by FloorModifierView.
 /// </summary>
 private static readonly List<HudBox> Obstacles=new List<HudBox>(12);private static readonly List<RectTransform> Targets=new List<RectTransform>(8);private static bool _warned;internal static RectTransform Modifiers;internal static HudBox? MapBounds{get;private set;}
 /// <summary>Begins a frame by restoring the exact displaced rectangles and their identities.</summary>
 internal static void BeginFrame(){Restore();}
 /// <summary>
 /// Restoring before measuring means every bound below is taken from original, unmoved positions
 /// rather than last frame's placement.
 /// </summary>
 internal static void Tick(){Restore();MapBounds=null;Obstacles.Clear();Targets.Clear();try{RectTransform map=(BeyondPlugin.Instance?.RiftWalk?.CompactHudRoot??BeyondPlugin.Instance?.Runtime?.CompactHudRoot);
 // With no map, no RectTransform parent or unmeasurable bounds, the integration is released and
 // the HUD stays in its restored state.
 if(map==null){Plugin.Integration.PovCompactHud.Release();return;}RectTransform layer=map.parent as RectTransform;if(layer==null||!TryBounds(map,out HudBox old)){Plugin.Integration.PovCompactHud.Release();return;}
 // Anchor point 24 units left of and 36 below the parent's top-right corner, in the parent's local
 // units, converted to screen pixels.
 Vector2 edge=RectTransformUtility.WorldToScreenPoint(CameraFor(map),layer.TransformPoint(new Vector3(layer.rect.xMax-24f,layer.rect.yMax-36f,0f)));
 // The map box's right edge sits on that point, e.g. edge.x 1896 with width 200 gives Left 1696;
 // the active Modifiers text is preferred over asking RiftWalk to reflow its HUD.
 HudBox mapBox=new HudBox(edge.x-old.Width,Screen.height-edge.y,old.Width,old.Height);RectTransform empowered=Modifiers!=null&&Modifiers.gameObject.activeInHierarchy?Modifiers:BeyondPlugin.Instance?.RiftWalk?.ReflowEmpoweredHud(true);HudBox stack=new HudBox();HudBox? text=null;float mapScale=0f,textScale=0f,stackScale=1f,width=0f,height=0f;
 // Font size is converted to on-screen pixels using the on-screen to local width ratio; stackScale
 // caps it at 16 px, so a 22 px font at 1:1 gives 16/22 ≈ 0.73 and anything at or under 16 gives
 // 1.
 if(empowered!=null&&TryBounds(empowered,out HudBox current)){width=current.Width;height=current.Height;Text label=empowered.GetComponent<Text>();float font=label==null?16f:label.fontSize*current.Width/empowered.rect.width;stackScale=Math.Min(1f,16f/Math.Max(1f,font));}
 if(!HudPlacement.TryPinnedStack(Screen.width,Screen.height,mapBox,width,height,stackScale,out stack,out text,out mapScale,out textScale)){Plugin.Integration.PovCompactHud.Release();return;}
 // Capture precedes scaling so the lease keeps the original values; bounds are re-measured after
 // scaling because the box shrinks before Move aligns its top-left to the stack slot.
 Capture(map);map.localScale*=mapScale;if(TryBounds(map,out old))Move(map,old,stack);Seal(map);MapBounds=stack;HudBox reserved=stack;if(empowered!=null&&text.HasValue){Capture(empowered);empowered.localScale*=textScale;if(TryBounds(empowered,out old))Move(empowered,old,text.Value);Seal(empowered);reserved=Union(reserved,text.Value);}Obstacles.Add(reserved);
 // If PovCompactHud.Collect returns false, the buff strip under the HUD root is targeted instead.
 Hud hud=Hud.instance;if(hud!=null){object small=SmallMapField?.GetValue(Minimap.instance);if(small is GameObject field){Target(field.transform.Find("PT_XpPenalty")as RectTransform);Target(field.transform.Find("PT_AreaLevel")as RectTransform);} if(!Plugin.Integration.PovCompactHud.Collect(Target))Target((RootField?.GetValue(hud)as GameObject)?.transform.Find("PT_BuffStrip")as RectTransform);Target(StatusField?.GetValue(hud)as RectTransform);}
 Target(RiftShrineHud.VisibleRect);RectTransform range=null,goal=null;BeyondPlugin.Instance?.RiftWalk?.EmpoweredHudObjective(out range,out goal);Target(range);Target(goal);
 // Each target is measured together with its children; one that fits becomes an obstacle at its
 // new place, and one that cannot move is kept as an obstacle where it is while fewer than 12
 // exist.
 HudBox placed=default;foreach(RectTransform rect in Targets)if(TryRegion(rect,out old))if(HudPlacement.TryPlaceDownOrLeft(Screen.width,Screen.height,old,Obstacles,out placed)){Capture(rect);Move(rect,old,placed);Seal(rect);Obstacles.Add(placed);}else if(Obstacles.Count<12)Obstacles.Add(old);
 }catch(Exception exception){Restore();Plugin.Integration.PovCompactHud.Release();MapBounds=null;Obstacles.Clear();if(!_warned){_warned=true;Debug.LogWarning("Beyond optional compact HUD placement unavailable: "+exception.Message);}}}
 /// <summary>
 /// Proposes a box right-aligned with the map and 12 px below the reserved area, then lets TryPlace
 /// resolve overlaps; it fails until a Tick has succeeded.
 /// </summary>
 internal static bool TryProphecy(float width,float height,out HudBox placed){placed=default;if(!MapBounds.HasValue||Obstacles.Count==0)return false;HudBox map=MapBounds.Value;return HudPlacement.TryPlace(Screen.width,Screen.height,new HudBox(map.Right-width,Obstacles[0].Bottom+12f,width,height),Obstacles,out placed);}
 /// <summary>
 /// Skips null, inactive, duplicate or descendant rects once 8 are held, and drops held descendants
 /// of a new rect so a child never gets its parent's offset twice.
 /// </summary>
 private static void Target(RectTransform rect){if(rect==null||!rect.gameObject.activeInHierarchy||Targets.Count>=8||Targets.Contains(rect))return;foreach(RectTransform existing in Targets)if(rect.IsChildOf(existing))return;for(int i=Targets.Count-1;i>=0;i--)if(Targets[i].IsChildOf(rect))Targets.RemoveAt(i);Targets.Add(rect);}
 /// <summary>
 /// Unions the rect with up to 32 active direct children, so it can succeed from children alone
 /// when the rect itself measures empty.
 /// </summary>
 private static bool TryRegion(RectTransform rect,out HudBox region)
 {bool any=TryBounds(rect,out region);for(int i=0;i<Math.Min(32,rect.childCount);i++)if(rect.GetChild(i)is RectTransform child&&child.gameObject.activeInHierarchy&&TryBounds(child,out HudBox childRegion)){region=any?Union(region,childRegion):childRegion;any=true;}return any;}
 private static HudBox Union(HudBox a,HudBox b){float left=Math.Min(a.Left,b.Left),top=Math.Min(a.Top,b.Top);return new HudBox(left,top,Math.Max(a.Right,b.Right)-left,Math.Max(a.Bottom,b.Bottom)-top);}
 /// <summary>
 /// Fails on any non-finite projected corner or on zero width or height; Top is flipped to the
 /// top-left origin.
 /// </summary>
 internal static bool TryBounds(RectTransform rect,out HudBox bounds)
 {bounds=default;rect.GetWorldCorners(Corners);Camera camera=CameraFor(rect);float left=float.MaxValue,right=float.MinValue,bottom=float.MaxValue,top=float.MinValue;
  foreach(Vector3 world in Corners){Vector2 screen=RectTransformUtility.WorldToScreenPoint(camera,world);if(!float.IsFinite(screen.x)||!float.IsFinite(screen.y))return false;left=Math.Min(left,screen.x);right=Math.Max(right,screen.x);bottom=Math.Min(bottom,screen.y);top=Math.Max(top,screen.y);}
  if(right<=left||top<=bottom)return false;bounds=new HudBox(left,Screen.height-top,right-left,top-bottom);return true;}
 /// <summary>
 /// Overlay canvases project with a null camera; other canvases use the root canvas's worldCamera.
 /// </summary>
 private static Camera CameraFor(RectTransform rect){Canvas canvas=rect.GetComponentInParent<Canvas>()?.rootCanvas;return canvas==null||canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;}
 /// <summary>
 /// Converts both top-left corners back to bottom-left screen points, maps them into the parent's
 /// local space and shifts anchoredPosition by the difference; size is untouched, and nothing moves
 /// if either conversion fails.
 /// </summary>
 private static void Move(RectTransform rect,HudBox current,HudBox placed)
 {RectTransform parent=rect.parent as RectTransform;if(parent==null)return;Camera camera=CameraFor(rect);if(RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,new Vector2(current.Left,Screen.height-current.Top),camera,out Vector2 oldPoint)&&RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,new Vector2(placed.Left,Screen.height-placed.Top),camera,out Vector2 newPoint))rect.anchoredPosition+=newPoint-oldPoint;}
 private sealed class Lease{internal readonly RectTransform Rect;internal readonly Vector2 Position;internal readonly Vector3 Scale;internal Vector2 AppliedPosition;internal Vector3 AppliedScale;internal Lease(RectTransform rect){Rect=rect;Position=rect.anchoredPosition;Scale=rect.localScale;}}private static readonly List<Lease> Leases=new List<Lease>(10);
 /// <summary>
 /// Seal writes to the most recent lease, so every Capture must be followed by Seal on the same
 /// rect before another Capture.
 /// </summary>
 private static void Capture(RectTransform rect){Leases.Add(new Lease(rect));}private static void Seal(RectTransform rect){Lease lease=Leases[Leases.Count-1];lease.AppliedPosition=rect.anchoredPosition;lease.AppliedScale=rect.localScale;}
 /// <summary>
 /// Leases unwind in reverse; destroyed rects are skipped, and HudPositionRestore.Coordinate
 /// decides each component from its current, original and applied value.
 /// </summary>
 private static void Restore(){for(int i=Leases.Count-1;i>=0;i--){Lease lease=Leases[i];RectTransform rect=lease.Rect;if(rect==null)continue;Vector2 currentPosition=rect.anchoredPosition;Vector3 currentScale=rect.localScale;rect.anchoredPosition=new Vector2(HudPositionRestore.Coordinate(currentPosition.x,lease.Position.x,lease.AppliedPosition.x),HudPositionRestore.Coordinate(currentPosition.y,lease.Position.y,lease.AppliedPosition.y));rect.localScale=new Vector3(HudPositionRestore.Coordinate(currentScale.x,lease.Scale.x,lease.AppliedScale.x),HudPositionRestore.Coordinate(currentScale.y,lease.Scale.y,lease.AppliedScale.y),HudPositionRestore.Coordinate(currentScale.z,lease.Scale.z,lease.AppliedScale.z));}Leases.Clear();}
 /// <summary>
 /// Also resets _warned, so a later failure can log again.
 /// </summary>
 internal static void Dispose(){Restore();Plugin.Integration.PovCompactHud.Release();MapBounds=null;Modifiers=null;Obstacles.Clear();Targets.Clear();_warned=false;}}
