using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

// Each defeated boss's monument, its light and its hover plaque are shown on
// THIS character only, once the character's authoritative boss tier reaches
// that boss.
internal sealed class RefugeTrophyRing : MonoBehaviour
{
    /// <summary>
    /// Each entry records the tier at which its boss monument, light and plaque become visible.
    /// </summary>
    private readonly List<(int Tier, GameObject? Trophy, Light Light, RefugeTrophyMemorial Hover)> _stages = new();
    private float _next;
    private int _tier = -1;

    private static int CurrentTier
    {
        get
        {
            int raw = BeyondPlugin.Instance?.Runtime?.Client?.CharacterBossTier ?? 0;
            // A missing runtime counts as tier 0, and values are clamped to 0..8, the tiers the
            // plaques know.
            return Mathf.Clamp(raw, 0, 8);
        }
    }

    internal void Register(
        int tier,
        GameObject? trophy,
        Light light,
        RefugeTrophyMemorial hover)
    {
        _stages.Add((tier, trophy, light, hover));
        // Applied at once so a monument added after the last poll still shows the current state.
        Apply(CurrentTier);
    }

    // Polls the character's boss tier twice a second and reapplies on change.
    private void Update()
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }

        _next = Time.unscaledTime + 0.5f;
        int tier = CurrentTier;
        if (tier != _tier)
        {
            Apply(tier);
        }
    }

    private void Apply(int tier)
    {
        _tier = tier;
        foreach ((int risesAt, GameObject? trophy, Light light, RefugeTrophyMemorial hover)
                 in _stages)
        {
            bool reached = risesAt <= tier;
            if (trophy != null)
            {
                trophy.SetActive(reached);
            }

            light.enabled = reached;
            hover.SetReached(reached);
        }
    }
}

// Hover plaque for one boss monument: its boss, the floor gate it opens,
// and this character's earned status.
internal sealed class RefugeTrophyMemorial : MonoBehaviour, Hoverable
{
    private int _tier;
    private bool _reached;
    private string _name = "";
    private string _text = "";
    private int _languageRevision = -1;

    internal void Initialize(int tier)
    {
        _tier = tier;
        SetReached(false);
    }

    internal void SetReached(bool reached)
    {
        _reached = reached;
        // Resetting the revision forces RefreshText to rebuild even when the language has not
        // changed.
        _languageRevision = -1;
        RefreshText();
    }

    // Rebuilt only on state/language change: the hover feed is read by the
    // HUD every frame, and the name and gate rule are fixed per monument.
    private void RefreshText()
    {
        if (_languageRevision == L.Revision)
        {
            return;
        }

        _languageRevision = L.Revision;
        _name = _tier == 8
            ? L.Format(
                "{0} · victory relic",
                L.Text(ServerBossProgression.BossName(_tier)))
            : L.Text(ServerBossProgression.BossName(_tier));
        string gate = _tier == 8
            ? L.Text("Unlocks Floors 15–20 and combat Rifts")
            : L.Format("Unlocks Floors {0}–{1}", _tier * 2 - 1, _tier * 2);
        _text = _name + "\n" + gate + "\n" + (_reached
            ? L.Text("Defeated by this character")
            : L.Text("Not yet defeated by this character"));
    }

    public string GetHoverName()
    {
        RefreshText();
        return L.Format("{0} memorial", _name);
    }

    public string GetHoverText()
    {
        RefreshText();
        return _text;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }
}
