/*
 * Holds serializable snapshots of a Rift run (actors, players and run progress) and a full-screen
 * viewer that shows one room of a RiftNativeScene through an off-screen camera. The viewer builds
 * its overlay and render texture, blocks game input, then selects a room. Each room yields preset
 * views, and each view is turned into orbit parameters (yaw, pitch, distance, height, pan) that
 * UpdateCamera converts back into a camera pose. Drags, wheel, buttons and arrow keys edit those
 * parameters, and Tick asks the scene to render the chosen room each frame until Dispose tears
 * everything down.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.World;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

[Serializable]
internal sealed class RiftActorState
{
    public int slot;
    public int room;
    public bool named;
    public bool elite;
    public bool alive;
    public bool present;
    public Vector3 position;
    public string name = "";
}

[Serializable]
internal sealed class RiftPlayState
{
    public bool paid;
    public bool cleared;
    public bool traderReady;
    public long leader;
    public Vector3 traderPosition;
    public int @required;
    public int remaining;
    public int living;
    public int bounty;
    public int elitesDefeated;
    public int bossesDefeated;
    public string leaderName = "";
    public int traderRoom = -1;
    public string objective = "";
    public string density = "";
    public RiftActorState[] actors = Array.Empty<RiftActorState>();
    public RiftPlayerState[] players = Array.Empty<RiftPlayerState>();
}

[Serializable]
internal sealed class RiftPlayerState
{
    public long character;
    public Vector3 position;
    public bool alive;
}

internal sealed class RiftRoomViewer : IDisposable
{
    private readonly RiftNativeScene _scene;
    private readonly InputBlockLease _input = new InputBlockLease(Jotunn.Managers.GUIManager.BlockInput);
    private readonly Action _close;
    private GameObject _root;
    private GameObject _rig;
    private Camera _camera;
    private RenderTexture _target;
    private Text _title;
    private int _room;
    private float _yaw;
    private float _pitch = 4f;
    private float _distance = 10f;
    private float _height = 1.8f;
    private bool _cutaway;
    private Vector3 _pan;
    private IReadOnlyList<RiftRoomReviewView> _views = Array.Empty<RiftRoomReviewView>();
    private int _view;
    private string _viewName = "";

    /// <summary>
    /// Construction is all-or-nothing: if building, input blocking or the first selection throws,
    /// Dispose releases whatever was already created before the exception propagates.
    /// </summary>
    internal RiftRoomViewer(RiftNativeScene scene, Action close)
    {
        _scene = scene; _close = close;
        try
        {
            Build();
            _input.Acquire();
            // Starts on room 0, except in catalogue mode, where the first room whose name ends in
            // "BroadRamp" (ordinal match) is shown instead if one exists.
            int first = 0;
            if (scene.IsCatalogue)
                for (int index = 0; index < scene.RoomCount; index++)
                    if (scene.RoomName(index).EndsWith("BroadRamp", StringComparison.Ordinal)) { first = index; break; }
            Select(first);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Build()
    {
        _root = new GameObject("Beyond live Rift room viewer", typeof(RectTransform), typeof(Image));
        RectTransform rect=(RectTransform)_root.transform; rect.SetParent(Jotunn.Managers.GUIManager.CustomGUIFront.transform, false);
        AtlasTreeView.Stretch(rect,0,0,0,0);
        _root.GetComponent<Image>().color = new Color(.025f,.035f,.050f,.99f);
        RectTransform viewport = AtlasTreeView.Rect(rect,"Room viewport"); AtlasTreeView.Stretch(viewport, 16,16,92,104);
        RawImage image=AtlasTreeView.Rect(viewport,"Native room camera").gameObject.AddComponent<RawImage>();
        AtlasTreeView.Stretch(image.rectTransform,0,0,0,0);
        AspectRatioFitter fitter = image.gameObject.AddComponent<AspectRatioFitter>();
        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent; fitter.aspectRatio = 16f/9f;
        // The image must be a raycast target so RiftRoomCameraInput receives drag and scroll
        // events over the picture.
        image.color=Color.white; image.raycastTarget=true; image.gameObject.AddComponent<RiftRoomCameraInput>().Bind(Drag,Zoom);
        _target=new RenderTexture(1280,720,24) { name="Beyond Rift live review" }; _target.Create(); image.texture=_target;
        _rig = new GameObject("Beyond Rift live review camera"); _camera = _rig.AddComponent<Camera>();
        // The camera stays disabled so it never renders on its own; frames come only from the
        // scene's RenderReview call in Tick.
        _camera.targetTexture=_target; _camera.enabled=false; _camera.fieldOfView=54f; _camera.nearClipPlane=.08f; _camera.farClipPlane=210f;
        _camera.cullingMask=LayerMask.GetMask("static_solid"); _camera.clearFlags=CameraClearFlags.SolidColor; _camera.backgroundColor=new Color(.025f,.035f,.050f);
        _title = Label(rect, "", new Vector2(.5f,1), new Vector2(0,-50), new Vector2(1350,92), 20);
        Label(rect, "Left drag: orbit · Right drag: pan · Wheel: distance · Arrow keys: change room · Esc: close", new Vector2(.5f,0), new Vector2(0,64), new Vector2(1350,28), 17);
        Button(rect,"Previous",new Vector2(0,0),new Vector2(92,28),()=>Select(_room-1)); Button(rect,"Next",new Vector2(0,0),new Vector2(258,28),()=>Select(_room+1));
        Button(rect,"Previous view",new Vector2(.5f,0),new Vector2(-176,28),()=>SelectView(_view-1));
        Button(rect,"Next view",new Vector2(.5f,0),new Vector2(0,28),()=>SelectView(_view+1));
        // Cutaway switches to a steep 48-degree overhead pose, and the title then reports the roof
        // as removed. Distance scales with room height but never drops below 88, e.g. a room
        // height of 40 gives max(88, 104) = 104.
        Button(rect,"Cutaway",new Vector2(.5f,0),new Vector2(176,28),()=>{ _cutaway=true;_viewName="Cutaway (supplemental)";_pitch=48f;_distance=Math.Max(88f,_scene.RoomHeight(_room)*2.6f);_height=2f;_pan=Vector3.zero;UpdateTitle();UpdateCamera(); });
        Button(rect,"Close",new Vector2(1,0),new Vector2(-92,28),()=>_close());
    }
    private static Text Label(Transform root,string text,Vector2 anchor,Vector2 pos,Vector2 size,int font){
        Jotunn.Managers.GUIManager ui=Jotunn.Managers.GUIManager.Instance; Text value=ui.CreateText(text,root,anchor,anchor,pos,ui.AveriaSerifBold,font,new Color(.9f,.84f,.7f),false,Color.black,size.x,size.y,false).GetComponent<Text>();
        AtlasTreeView.Place(value.rectTransform,anchor,pos,size); value.alignment=TextAnchor.MiddleCenter;value.raycastTarget=false;return value;}
    private static void Button(Transform root,string text,Vector2 anchor,Vector2 pos,Action click){RectTransform rect=AtlasTreeView.Rect(root,text);AtlasTreeView.Place(rect,anchor,pos,new Vector2(150,38));
        Image background=rect.gameObject.AddComponent<Image>();background.color=new Color(.2f,.23f,.22f);Button button=rect.gameObject.AddComponent<Button>();
        button.targetGraphic=background;button.onClick.AddListener(()=>click());Label(rect,text,new Vector2(.5f,.5f),Vector2.zero,new Vector2(148,36),18);}
    /// <summary>
    /// Indices wrap both ways: with 5 rooms, Select(-1) lands on room 4 and Select(5) on room 0.
    /// Picking a room resets pan, rebuilds the preset views from the room blueprint and jumps to
    /// the first one.
    /// </summary>
    private void Select(int index){_room=(index+_scene.RoomCount)%_scene.RoomCount;_pan=Vector3.zero;_scene.SelectReviewRoom(_room);
        _views=RiftRoomReviewViews.Build(_scene.RoomBlueprint(_room));SelectView(0);}
    /// <summary>
    /// Converts a preset view, with eye and target in room coordinates, into orbit parameters:
    /// distance is the eye-to-target length, yaw the horizontal heading and pitch the downward
    /// angle. Pan is chosen so that room centre + up*height + pan equals the target, which makes
    /// UpdateCamera put the eye back at the preset position.
    /// </summary>
    private void SelectView(int index){_view=(index+_views.Count)%_views.Count;RiftRoomReviewView view=_views[_view];_cutaway=false;_viewName=view.Name;
        Vector3 eye=_scene.RoomPoint(_room,new Vector3(view.X,view.Y,view.Z));Vector3 target=_scene.RoomPoint(_room,new Vector3(view.TargetX,view.TargetY,view.TargetZ));
        Vector3 direction=target-eye;_distance=direction.magnitude;_yaw=Mathf.Atan2(direction.x,direction.z)*Mathf.Rad2Deg;
        _pitch=-Mathf.Atan2(direction.y,new Vector2(direction.x,direction.z).magnitude)*Mathf.Rad2Deg;_height=view.TargetY;_pan=target-_scene.RoomCentre(_room)-Vector3.up*_height;
        UpdateTitle();UpdateCamera();
    }
    private void UpdateTitle(){_title.text="Astral Rift room "+(_room+1)+" / "+_scene.RoomCount+"\nPrefab: "+_scene.RoomName(_room)+" · Sockets: "+_scene.RoomBlueprint(_room).Openings+"\nView: "+_viewName+(_cutaway?" · roof removed":" · roof on");}
    /// <summary>
    /// Right-button drags pan across the horizontal plane relative to the current heading, at 0.035
    /// units per pixel, and stay within 35 units of the orbit centre. Other drags orbit at 0.3
    /// degrees of yaw and 0.25 degrees of pitch per pixel, with pitch held between -15 and 85. Any
    /// manual change relabels the view as free camera.
    /// </summary>
    private void Drag(Vector2 delta,bool pan)
    {
        if(pan)
        {
            Vector3 right = Quaternion.Euler(0,_yaw,0)*Vector3.right;Vector3 forward = Quaternion.Euler(0,_yaw,0)*Vector3.forward;
            _pan -= right*delta.x*.035f + forward*delta.y*.035f; _pan = Vector3.ClampMagnitude(_pan,35f);
        }
        else { _yaw += delta.x*.3f; _pitch = Mathf.Clamp(_pitch - delta.y*.25f,-15f,85f); }
        _viewName="Free camera";UpdateTitle();UpdateCamera();
    }
    /// <summary>
    /// Normalises scroll input to wheel notches: values of 40 or more count as raw 120-per-notch
    /// deltas, values under 0.4 as one notch of their sign, and anything between as notches
    /// already. Each notch divides distance by 1.25, e.g. one notch in from 10 gives 8. Each event
    /// is capped at 5 notches, and distance is kept between 2 and 110.
    /// </summary>
    private void Zoom(float delta)
    {
        if(Mathf.Abs(delta)<.01f) return;float steps=Mathf.Abs(delta)>=40f ? delta/120f : Mathf.Abs(delta)<.4f ? Mathf.Sign(delta) : delta;
        _distance=Mathf.Clamp(_distance*Mathf.Pow(1.25f,-Mathf.Clamp(steps,-5f,5f)),2f,110f);_viewName="Free camera";UpdateTitle();UpdateCamera();
    }
    private void UpdateCamera()
    {
        // The camera faces the orbit target at the current pitch and yaw and sits distance units
        // behind it along its forward axis.
        if(!_camera)return;Vector3 target=_scene.RoomCentre(_room)+Vector3.up*_height+_pan;
        _camera.transform.rotation=Quaternion.Euler(_pitch,_yaw,0);_camera.transform.position=target-_camera.transform.forward*_distance;
    }
    internal void Tick()
    {
        // Input is ignored while the console or chat has focus, so typing there neither closes the
        // viewer nor changes rooms.
        if(Console.IsVisible()||(Chat.instance?.HasFocus()??false))return;
        if(UnityInput.Current.GetKeyDown(KeyCode.Escape)||ZInput.GetButtonDown("JoyButtonB")){Integration.MenuInput.ClosingWithEscape();_close();return;}
        if(UnityInput.Current.GetKeyDown(KeyCode.LeftArrow))Select(_room-1);if(UnityInput.Current.GetKeyDown(KeyCode.RightArrow))Select(_room+1);
        if(_camera)_scene.RenderReview(_camera,_room,_cutaway);
    }
    /// <summary>
    /// Input blocking and the scene's review end before the overlay, camera rig and render texture
    /// are destroyed. The fields are nulled so the Unity null checks skip those objects on a later
    /// call.
    /// </summary>
    public void Dispose()
    {
        _input.Dispose();_scene.EndReview();if(_camera)_camera.enabled=false;if(_root)UnityEngine.Object.Destroy(_root);
        if(_rig)UnityEngine.Object.Destroy(_rig);if(_target){_target.Release();UnityEngine.Object.Destroy(_target);}
        _target=null;_root=null;_rig=null;_camera=null;
    }
}

/// <summary>
/// Forwards pointer events from the room image to the viewer: a right-button drag becomes a pan,
/// any other drag an orbit, and the vertical scroll delta a zoom. Bind must run before any event
/// arrives.
/// </summary>
internal sealed class RiftRoomCameraInput:MonoBehaviour,IDragHandler,IScrollHandler
{
    private Action<Vector2,bool> _drag;private Action<float> _zoom;
    internal void Bind(Action<Vector2,bool> drag,Action<float> zoom){_drag=drag;_zoom=zoom;}
    public void OnDrag(PointerEventData e){_drag(e.delta,e.button==PointerEventData.InputButton.Right);}
    public void OnScroll(PointerEventData e){_zoom(e.scrollDelta.y);}
}
