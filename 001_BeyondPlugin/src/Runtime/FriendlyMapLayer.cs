/*
 * Draws up to 15 teammate markers on a map panel on each call. RevivalService fills the reused
 * point buffer and returns how many entries are valid, and each marker is placed by projecting
 * that point's offset from origin. Markers past the count are hidden rather than destroyed, so
 * later calls reuse them.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    /// <summary>Marks teammates on the local copy of the current map.</summary>
    internal sealed class FriendlyMapLayer
    {
        private readonly FriendlyMapPoint[] _points = new FriendlyMapPoint[15];
        private readonly Image[] _icons = new Image[15];
        private readonly Text[] _heights = new Text[15];

        internal void Draw(string run, Transform parent, Sprite dot, Sprite ring, Vector3 origin, Beyond.Core.VisitMapProjection view, float localY)
        {
            int count = RevivalService.CopyMapFriends(run, _points);
            int materialized = 0;
            for (int i = 0; i < _icons.Length; i++)
            {
                // No more than two new markers are built per Draw, so with five teammates the
                // first call shows two, the second four and the third all five; slots with no
                // marker yet are skipped.
                if (i < count && _icons[i] == null && materialized < 2)
                {
                    GameObject icon = new GameObject("Teammate map marker", typeof(RectTransform), typeof(Image));
                    icon.layer = 5;
                    icon.transform.SetParent(parent, false);
                    Image image = icon.GetComponent<Image>();
                    image.raycastTarget = false;
                    RectTransform rect = image.rectTransform;
                    rect.pivot = new Vector2(.5f, .5f);
                    rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f);
                    Text height = GUIManager.Instance.CreateText("", icon.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 12), GUIManager.Instance.AveriaSerif, 14, Color.white, false, Color.black, 18, 18, false).GetComponent<Text>();
                    height.raycastTarget = false;
                    height.alignment = TextAnchor.MiddleCenter;
                    _icons[i] = image;
                    _heights[i] = height;
                    materialized++;
                }
                Image icon2 = _icons[i];
                if (icon2 == null) continue;
                icon2.gameObject.SetActive(i < count);
                if (i >= count) continue;
                FriendlyMapPoint point = _points[i];
                // Only the horizontal offset from origin goes through the projection; height is
                // shown separately by the label.
                Vector3 offset = point.Position - origin;
                var (x, z) = view.Project(offset.x, offset.z);
                icon2.rectTransform.anchoredPosition = new Vector2(x, z);
                icon2.sprite = point.Downed ? ring : dot;
                icon2.color = point.Downed ? new Color(.78f, .08f, .14f) : new Color(.35f, .85f, 1f);
                icon2.rectTransform.sizeDelta = Vector2.one * (point.Downed ? 17 : 14);
                // The label shows ^ when the teammate is more than 2 units above localY, v when
                // more than 2 below, and nothing in between.
                _heights[i].text = point.Position.y - localY > 2 ? "^" : point.Position.y - localY < -2 ? "v" : "";
                // Moving each active marker to the end of the parent's children draws it over
                // earlier siblings.
                icon2.transform.SetAsLastSibling();
            }
        }
    }
}
