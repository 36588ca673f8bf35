/*
 * Shows a text panel near the top-right corner of the custom front GUI that describes where the
 * player is in the realm, and lets callers hide it or destroy it. Update builds the label on first
 * use and returns without doing anything until the front canvas exists. Dispose clears the
 * reference, so the next Update builds the label again.
 */
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal sealed class RealmHud
{
    private Text _label;

    public void Update(Vector3 local, string status, bool preview = false)
    {
        if (_label == null)
        {
            if (GUIManager.CustomGUIFront == null)
                return;
            var text = GUIManager.Instance.CreateText("", GUIManager.CustomGUIFront.transform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-210, -75),
                GUIManager.Instance.NorseBold, 28, new Color(.9f, .8f, .57f), true,
                Color.black, 380, 170, false);
            _label = text.GetComponent<Text>();
            _label.alignment = TextAnchor.UpperCenter;
            _label.raycastTarget = false;
        }
        // The district index comes from the local realm coordinates that were passed in.
        var district = SharedRealmLayout.DistrictAt(local.x, local.y, local.z);
        _label.gameObject.SetActive(true);
        // In preview mode the panel names the showcase section picked from local z. Otherwise it
        // names the district, and the exit line is replaced by the status whenever the status
        // starts with "Returning".
        _label.text = preview
            ? "THE OTHER SIDE\n" + LandscapePreviewLayout.SectionName(LandscapePreviewLayout.Section(local.z)) +
              "\n\nBiome showcase · scenery only\nExit: forest arrival path"
            : "THE OTHER SIDE\n" + SharedRealmLayout.Districts[district].Name + "\n\nShared realm · no floor-clear reward\n" +
              (status.StartsWith("Returning") ? status : "Exit: Lantern Shelf");
    }

    public void Hide()
    {
        if (_label != null)
            _label.gameObject.SetActive(false);
    }

    public void Dispose()
    {
        if (_label != null)
            Object.Destroy(_label.gameObject);
        _label = null;
    }
}
