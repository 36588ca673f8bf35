/*
 * Shows up to ten shrine effects of the local player as a grid of round countdown icons beside the
 * game's own status-effect list. Tick runs every frame: it animates existing rows on the game
 * clock and, every 0.2 seconds of real time, re-queries each shrine kind's remaining time, then
 * lays out and shows the active ones. The view (root, ring sprite, rows) is built lazily next to
 * the native status root and rebuilt when that root changes. Any exception tears it down and
 * pauses polling for 3 seconds. Rows and Expiry are indexed by the shrine kind's numeric value.
 */
using System;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.World;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal static class RiftShrineHud
{
    private const float Side = 44f, Gap = 5f;

    /// <summary>
    /// The grid's rect is returned only while it is visible in the hierarchy; otherwise the result
    /// is null.
    /// </summary>
    internal static RectTransform VisibleRect => _root != null && _root.activeInHierarchy ? _rect : null;

    internal static void Tick()
    {
        try
        {
            Player player = Player.m_localPlayer; Hud hud = Hud.instance;
            // Losing the player, HUD or network, or death, teleport or a cutscene, hides the grid
            // and forgets all expiries. A different player object triggers the same reset before
            // it is adopted.
            if (player == null || hud == null || ZNet.instance == null || player.IsDead() || player.IsTeleporting() || player.InCutscene()) { Hide(true); return; }
            if (_owner != player) { Hide(true); _owner = player; }
            // A root that compares null while rows remain means the objects are gone, so the stale
            // references are cleared before any rebuild.
            if (_root == null && Rows[0] != null) DisposeView();
            if (_root != null && !_root.activeInHierarchy && _root.activeSelf) return;
            double now = ZNet.instance.GetTimeSeconds();
            for (int index = 0; index < Rows.Length; index++) if (Rows[index] != null) Rows[index].Animate(now);
            float real = Time.unscaledTime;
            // Polling waits on both the 0.2-second cadence and, after a failure, the 3-second
            // retry delay.
            if (real < _pollAt || real < _retryAt) return;
            _pollAt = real + 0.2f;
            int count = 0;
            for (int index = 0; index < Rows.Length; index++)
            {
                // Remaining seconds become absolute expiry times on the game clock, so Animate can
                // count down between polls without re-querying.
                if (Integration.RiftShrineBuffs.TryEffect(player, (RiftShrineKind)index, out double remaining) && remaining > 0) { Expiry[index] = now + remaining; count++; }
                else Expiry[index] = 0;
            }
            // With no active effects the grid hides but keeps its objects and owner.
            if (count == 0) { Hide(false); return; }
            RectTransform status = NativeStatusField?.GetValue(hud) as RectTransform;
            if (status == null || !(status.parent is RectTransform parent) || !parent.gameObject.activeInHierarchy) { Hide(false); return; }
            // A changed status root means the old grid hangs elsewhere, so it is destroyed and
            // rebuilt under the new parent on the status root's layer.
            if (_root == null || _status != status) { DisposeView();_status=status;Build(parent,status.gameObject.layer); }
            if (_povStrip == null && real >= _povFindAt)
            {
                // The buff strip lookup is retried at most every 3 seconds until found; once found
                // it is kept until the view is disposed.
                _povFindAt = real + 3f;
                _povStrip = NativeRootField?.GetValue(hud) is GameObject native && native != null ? native.transform.Find("PT_BuffStrip") as RectTransform : null;
            }
            Layout(parent,status,count);
            int slot = 0;
            for (int index = 0; index < Rows.Length; index++)
            {
                // Slots are handed out in kind order, so the active kinds pack into a gap-free
                // grid.
                Row row = Rows[index]; if (Expiry[index] <= now) { row.Hide(); continue; }
                row.Show(slot++, (RiftShrineKind)index, Expiry[index], now);
            }
            _root.SetActive(true);
        }
        catch (Exception error)
        {
            // Only the first failure is logged; later ones are silent but still cause teardown and
            // the retry delay.
            if (!_warned)
            {
                _warned = true;
                Debug.LogWarning("Beyond optional shrine HUD hidden: " + error.GetBaseException().Message);
            }
            DisposeView();
            _retryAt = Time.unscaledTime + 3f;
        }
    }

    /// <summary>
    /// Each build creates a new ring texture, since DisposeView destroys the previous one. The root
    /// ignores raycasts and starts inactive until Tick has laid it out.
    /// </summary>
    private static void Build(RectTransform parent,int layer)
    {
        MakeRing();_root=new GameObject("Beyond passive shrine statuses",typeof(RectTransform),typeof(CanvasGroup));
        _root.layer=layer;_root.SetActive(false);_root.transform.SetParent(parent,false);
        _rect=(RectTransform)_root.transform;_rect.pivot=_rect.anchorMin=_rect.anchorMax=new Vector2(0,1);
        CanvasGroup group=_root.GetComponent<CanvasGroup>();group.interactable=false;group.blocksRaycasts=false;
        for(int index=0;index<10;index++)Rows[index]=new Row(_rect,layer,_ring);
    }
    private static void Layout(RectTransform parent,RectTransform status,int count)
    {
        // Measures the status area in parent space. Left comes from the root alone, while right
        // and the variable named top come from the root and its active children. Top holds the
        // lowest y reached, which is where the grid hangs from.
        status.GetWorldCorners(Corners);float left=float.MaxValue,right=float.MinValue,top=float.MaxValue;
        for(int corner=0;corner<Corners.Length;corner++)
        {
            Vector3 local=parent.InverseTransformPoint(Corners[corner]);left=Mathf.Min(left,local.x);right=Mathf.Max(right,local.x);top=Mathf.Min(top,local.y);
        }
        for(int child=0;child<status.childCount;child++)if(status.GetChild(child) is RectTransform rect&&rect.gameObject.activeInHierarchy)
        {
            rect.GetWorldCorners(Corners);
            for(int corner=0;corner<Corners.Length;corner++)
            {
                Vector3 local=parent.InverseTransformPoint(Corners[corner]);right=Mathf.Max(right,local.x);top=Mathf.Min(top,local.y);
            }
        }
        // Each cell is 44 wide with a 5 gap, five per line; e.g. 7 effects give a width of 5*49-5
        // = 240 and a height of 2*49-5 = 93. The grid is right-aligned with the status area and
        // kept 8 units inside the parent's side edges.
        float width=Math.Min(5,count)*49-5,height=(count+4)/5*49-5,x=Mathf.Max(parent.rect.xMin+8,right-width),y=top-8;
        if(x+width>parent.rect.xMax-8)x=parent.rect.xMax-width-8;
        if(_povStrip!=null&&_povStrip.gameObject.activeInHierarchy)
        {
            _povStrip.GetWorldCorners(Corners);float floorLeft=float.MaxValue,floorRight=float.MinValue,floorBottom=float.MaxValue,floorTop=float.MinValue;
            for(int corner=0;corner<Corners.Length;corner++)
            {
                Vector3 local=parent.InverseTransformPoint(Corners[corner]);floorLeft=Mathf.Min(floorLeft,local.x);floorRight=Mathf.Max(floorRight,local.x);floorBottom=Mathf.Min(floorBottom,local.y);floorTop=Mathf.Max(floorTop,local.y);
            }
            // If the grid would overlap the buff strip within an 8-unit margin, it moves just
            // below the strip when that still fits above the parent's bottom margin, and otherwise
            // just above the strip.
            if(x<floorRight+8&&x+width>floorLeft-8&&y>floorBottom-8&&y-height<floorTop+8)
            {
                float above=floorBottom-8;
                y=above-height>=parent.rect.yMin+8?above:floorTop+height+8;
            }
        }
        // Throwing here sends Tick into its failure path, which disposes the view and retries
        // after 3 seconds.
        if(!float.IsFinite(x)||!float.IsFinite(y)||y-height<parent.rect.yMin+8||y>parent.rect.yMax-8||left>right)throw new InvalidOperationException("Native status region has no visible shrine row space.");
        _rect.localPosition=new Vector3(x,y,0);_rect.sizeDelta=new Vector2(width,height);
    }
    private static Image Picture(Transform parent,string name,Sprite sprite,Color color,int layer)
    {
        GameObject child=new GameObject(name,typeof(RectTransform),typeof(Image));child.layer=layer;child.transform.SetParent(parent,false);
        Image image=child.GetComponent<Image>();image.sprite=sprite;image.color=color;image.raycastTarget=false;image.maskable=false;return image;
    }
    private static void Place(RectTransform rect,float x,float y,float width,float height)
    {
        // Anchors and pivot sit at the top-left and y is measured downward, so a positive y moves
        // the child down.
        rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(0,1);rect.anchoredPosition=new Vector2(x,-y);rect.sizeDelta=new Vector2(width,height);
    }
    private static void MakeRing()
    {
        // Draws an antialiased ring in a 96x96 texture. Alpha reaches zero at radius 47 outside
        // and 42.5 inside, and is full about one pixel in from each edge; e.g. radius 44 gives
        // alpha 1.
        const int size=96;const float wall=6.5f;Color[] pixels=new Color[size*size];
        for(int y=0;y<size;y++)for(int x=0;x<size;x++)
        {
            float dx=x+.5f-size/2f,dy=y+.5f-size/2f,distance=Mathf.Sqrt(dx*dx+dy*dy),alpha=Mathf.Clamp01(size/2f-1-distance)*Mathf.Clamp01(distance-(size/2f-wall+1));
            pixels[y*size+x]=new Color(1,1,1,alpha);
        }
        _ringTexture=new Texture2D(size,size,TextureFormat.RGBA32,false){name="Beyond original circular shrine countdown bezel",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
        _ringTexture.SetPixels(pixels);_ringTexture.Apply(false,true);
        _ring=Sprite.Create(_ringTexture,new Rect(0,0,size,size),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect);
    }

    /// <summary>
    /// Hide(false) only hides the grid; Hide(true) also forgets the owner, clears the expiries and
    /// hides each row.
    /// </summary>
    private static void Hide(bool forget)
    { if(_root!=null)_root.SetActive(false); if(!forget)return;_owner=null;Array.Clear(Expiry,0,Expiry.Length);foreach(Row row in Rows)row?.Hide(); }

    private static void DisposeView()
    {
        // Clearing Rows lets Tick detect a missing view through Rows[0], and resetting the strip
        // timer makes the next build search for the strip at once.
        if(_root!=null)UnityEngine.Object.Destroy(_root);_root=null;_povStrip=null;_status=null;_rect=null;_povFindAt=0;if(_ring!=null)UnityEngine.Object.Destroy(_ring);if(_ringTexture!=null)UnityEngine.Object.Destroy(_ringTexture);
        _ring=null;_ringTexture=null;Array.Clear(Rows,0,Rows.Length);
    }
    /// <summary>
    /// Full teardown, including the shrine icons and poll timers, so the next Tick starts from
    /// scratch.
    /// </summary>
    internal static void Dispose(){Hide(true);DisposeView();Icons.Dispose();_pollAt=_retryAt=0;}

    private static float _pollAt,_retryAt,_povFindAt;
    private static readonly FieldInfo NativeStatusField=AccessTools.Field(typeof(Hud),nameof(Hud.m_statusEffectListRoot));
    private static readonly FieldInfo NativeRootField=AccessTools.Field(typeof(Hud),"m_rootObject");
    private static GameObject _root;private static RectTransform _rect,_status,_povStrip;private static Texture2D _ringTexture;private static Sprite _ring;private static Player _owner;private static bool _warned;
    private static readonly RiftShrineIcons Icons=new RiftShrineIcons();
    private static readonly Row[] Rows=new Row[10];private static readonly double[] Expiry=new double[10];
    private static readonly Vector3[] Corners=new Vector3[4];

    private sealed class Row
    {
        /// <summary>
        /// _kind starts at -1 so the first Show always loads an icon and colour.
        /// </summary>
        private readonly GameObject _root;private readonly RectTransform _rect;private readonly Image _icon,_arc;private double _expires;private RiftShrineKind _kind=(RiftShrineKind)(-1);
        internal Row(Transform parent,int layer,Sprite ring)
        {
            _root=new GameObject("Shrine status",typeof(RectTransform));_root.layer=layer;_root.transform.SetParent(parent,false);_rect=(RectTransform)_root.transform;
            // Layers, back to front: the medallion inset 3 units, a dark full ring, then a ring
            // filled clockwise from the top by the remaining fraction.
            _icon=Picture(_rect,"Original shrine medallion",null,Color.white,layer);_icon.preserveAspect=true;Place(_icon.rectTransform,3,3,Side-6,Side-6);
            Place(Picture(_rect,"Continuous dark duration bezel",ring,new Color(.17f,.13f,.065f,.95f),layer).rectTransform,0,0,Side,Side);
            _arc=Picture(_rect,"Remaining shrine duration",ring,Color.white,layer);Place(_arc.rectTransform,0,0,Side,Side);
            _arc.type=Image.Type.Filled;_arc.fillMethod=Image.FillMethod.Radial360;_arc.fillOrigin=(int)Image.Origin360.Top;_arc.fillClockwise=true;
            _root.SetActive(false);
        }
        internal void Show(int slot,RiftShrineKind kind,double expires,double clock)
        {
            // Slot to cell, five per line: slot 7 is column 2, row 1, at (98, 49).
            Place(_rect,slot%5*(Side+Gap),slot/5*(Side+Gap),Side,Side);
            if(_kind!=kind)
            {
                // Sprite, tint (22% toward white) and name change only when a different kind takes
                // this row.
                _kind=kind;_icon.sprite=RiftShrineHud.Icons.Get(kind);_arc.color=Color.Lerp(RiftShrineArt.ColorFor(kind),Color.white,.22f);_root.name=RiftShrineArt.Name(kind)+" status";
            }
            _expires=expires;Animate(clock);_root.SetActive(true);
        }
        internal void Animate(double clock)
        {
            if(_root==null||_arc==null)return;
            // A full ring means 120 seconds or more remain, and 60 seconds shows half. The row
            // hides itself once the game clock passes its expiry.
            _arc.fillAmount=Mathf.Clamp01((float)((_expires-clock)/120));if(_expires<=clock)_root.SetActive(false);
        }
        internal void Hide(){_expires=0;if(_root!=null)_root.SetActive(false);}
    }
}
