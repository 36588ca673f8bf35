/*
 * Shows a top-right HUD label with the current floor's name and enemy scaling while the player is
 * inside a run, and hides it otherwise. The label is created on first use and its text is rebuilt
 * only when the cached run, floor or one of the scale values changes.
 */
using System;
using System.Globalization;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    /// <summary>Small always-current boundary aid; it never appears outside a run.</summary>
    internal sealed class FloorModifierView : IDisposable
    {
        private Text _text;
        private string _cachedRun = "";
        private int _cachedFloor = -1;
        private float _health;
        private float _named;
        private float _damage;

        public void Update(Transform parent, TrialState state, bool inside)
        {
            if (!inside || state == null) { if (_text != null) _text.gameObject.SetActive(false); return; }
            if (_text == null)
            {
                GUIManager gui = GUIManager.Instance;
                _text = gui.CreateText("", parent, Vector2.one, Vector2.one, new Vector2(-24, -26), gui.AveriaSerifBold, 22, Color.white, true, Color.black, 370, 230, false).GetComponent<Text>();
                // _cachedFloor is reset so a newly created label is filled on this call even when
                // the state matches the cached values.
                _text.rectTransform.pivot = Vector2.one; _text.alignment = TextAnchor.UpperRight; _text.raycastTarget = false; _text.supportRichText = true; _cachedFloor = -1;
            }
            _text.gameObject.SetActive(true);
            // Moved down to -442 while the map is visible and back to -26 otherwise; this runs on
            // every call, ahead of the cache check.
            _text.rectTransform.anchoredPosition = new Vector2(-24, BeyondPlugin.Instance?.Runtime?.MapVisible == true ? -442 : -26);
            if (_cachedRun == state.run && _cachedFloor == state.completedFloor && _health == state.healthScale && _named == state.namedHealthScale && _damage == state.damageScale) return;
            _cachedRun = state.run;
            _cachedFloor = state.completedFloor;
            _health = state.healthScale;
            _named = state.namedHealthScale;
            _damage = state.damageScale;
            _text.text = "<color=#FFB347>" + L.Text(FloorCatalog.Name(state.completedFloor)) + " [" + state.completedFloor + "]</color>\n\n" + L.Format("Enemy health {0}{1}\nEnemy damage {2}", Bonus(state.healthScale), state.completedFloor > 0 ? L.Format("\nNamed targets {0}", Bonus(state.namedHealthScale)) : "", Bonus(state.damageScale));
        }

        /// <summary>
        /// Shows the change from 1 as a signed percentage: 1.25 gives +25%, 1 gives +0%, 0.8 gives
        /// -20%.
        /// </summary>
        private static string Bonus(float factor) => (factor >= 1 ? "+" : "") + ((factor - 1) * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

        public void Dispose()
        {
            if (_text != null) UnityEngine.Object.Destroy(_text.gameObject);
            _text = null;
        }
    }
}
