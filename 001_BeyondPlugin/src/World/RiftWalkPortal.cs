/*
 * Builds and tears down interactable rift portals in the world. All portals share one
 * reference-counted set of art assets. Each RiftWalkPortal or QuestArtLease takes a count on the
 * shared ArtLease and gives it back on Dispose. The art is disposed when the last holder leaves,
 * and quest art is also released once its own count reaches zero. The portal object's hover text,
 * interaction and visibility all depend on PresentationReady, so quest portals stay inert until
 * their art is prepared without failure.
 */
using System;
using Beyond.Core;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.World;

internal sealed class RiftWalkPortal : IDisposable
{
    /// <summary>
    /// Holds each asset family lazily, creating it on first Attach of a matching style.
    /// </summary>
    private sealed class ArtLease
    {
        private CosmicPortalAssets _cosmic;
        private RiftTearAssets _tear;
        private QuestPortalAssets _quest;
        private EmpoweredPortalAssets _empowered;
        /// <summary>
        /// Set once an empowered overlay fails, so later portals skip it and keep only the base
        /// tear.
        /// </summary>
        private bool _empoweredUnavailable;
        internal int References;
        internal int QuestReferences;
        internal QuestPortalAssets Quest => _quest ??= new QuestPortalAssets();
        internal void Attach(Transform root, RiftPortalStyle style)
        {
            if (style == RiftPortalStyle.CosmicTrader)
                (_cosmic ??= new CosmicPortalAssets()).Attach(root);
            else if (style == RiftPortalStyle.QuestMine)
                Quest.Attach(root);
            else
            {
                (_tear ??= new RiftTearAssets()).Attach(root, style);
                // A failing overlay is caught so the portal is still built; the warning call is
                // itself guarded so logging cannot break construction.
                if (!_empoweredUnavailable && EmpoweredPortalAssets.Kind(style) is { } kind)
                    try { (_empowered ??= new EmpoweredPortalAssets()).Attach(root, kind); }
                    catch (Exception error)
                    {
                        _empoweredUnavailable = true;
                        try { BeyondPlugin.Instance?.WarnForWorld(
                            "Empowered Rift fracture overlay unavailable; the base entrance remains usable: "
                            + error.GetBaseException().Message); } catch { }
                    }
            }
        }
        internal void ReleaseQuest() { _quest?.Dispose(); _quest = null; }
        internal void Dispose()
        {
            _cosmic?.Dispose(); _tear?.Dispose(); _quest?.Dispose(); _empowered?.Dispose();
        }
    }

    private static ArtLease _shared;
    private ArtLease _art;
    private GameObject _root;
    private readonly bool _quest;
    private static ArtLease AcquireArt(bool quest)
    {
        // Creates the shared lease on first use and counts every holder, plus quest holders
        // separately.
        var art = _shared ??= new ArtLease(); ++art.References; if (quest) ++art.QuestReferences; return art;
    }
    private static void ReleaseArt(ArtLease art, bool quest)
    {
        if (quest && --art.QuestReferences == 0) art.ReleaseQuest();
        // The shared slot is cleared only if it still holds this lease, so a newer lease is never
        // dropped.
        if (--art.References == 0) { art.Dispose(); if (ReferenceEquals(_shared, art)) _shared = null; }
    }

    /// <summary>Retains model + image resources without creating an interaction object.</summary>
    internal static QuestArtLease AcquireQuestArt() => new QuestArtLease();

    /// <summary>Reference counted quest portal art with bounded media warmup.</summary>
    internal sealed class QuestArtLease : IDisposable
    {
        /// <summary>
        /// The count is taken as soon as the lease is constructed.
        /// </summary>
        private ArtLease _art = AcquireArt(true);
        internal bool Ready => _art?.Quest.Ready == true;
        internal string FailureReason => _art?.Quest.FailureReason ?? "";
        /// <summary>
        /// Each call advances quest media preparation by one step; it throws after Dispose.
        /// </summary>
        internal void Step() { if (_art == null) throw new ObjectDisposedException(nameof(QuestArtLease)); _art.Quest.PrepareStep(); }
        public void Dispose()
        {
            // Clearing _art makes repeated Dispose calls a no-op instead of a second release.
            if (_art == null) return; ReleaseArt(_art, true); _art = null;
        }
    }

    internal Vector3 Position => _root != null ? _root.transform.position : Vector3.zero;
    /// <summary>
    /// Quest portals also need their art ready and an empty failure reason; other styles are ready
    /// once built.
    /// </summary>
    internal bool PresentationReady => _root != null && _art != null
        && (!_quest || (_art.Quest.Ready && _art.Quest.FailureReason.Length == 0));
    internal string FailureReason => _quest ? (_art?.Quest.FailureReason ?? "") : "";

    internal RiftWalkPortal(Transform parent, Vector3 position, float yaw, string title, Action interact,
        RiftPortalStyle style = RiftPortalStyle.Tear)
    {
        try {
        // The art is acquired first so that the catch block's Dispose gives the count back if a
        // later step throws.
        _quest = style == RiftPortalStyle.QuestMine; _art = AcquireArt(_quest);
        // The trader style uses a primitive cube for its collider; its renderer is removed below.
        _root = style == RiftPortalStyle.CosmicTrader
            ? GameObject.CreatePrimitive(PrimitiveType.Cube)
            : new GameObject();
        // The root stays inactive while being assembled and is only activated once the art is
        // attached.
        _root.SetActive(false);
        _root.name = style == RiftPortalStyle.QuestMine ? "Beyond quest portal" : "Beyond Astral Rift portal";
        _root.transform.SetParent(parent, false);
        // The portal centre is raised 1.7 units above the given position.
        _root.transform.position = position + Vector3.up * 1.7f;
        _root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        _root.transform.localScale = style == RiftPortalStyle.CosmicTrader
            ? new Vector3(2.5f, 3.4f, .5f) : Vector3.one;
        int layer = LayerMask.NameToLayer("piece");
        _root.layer = layer;
        if (style == RiftPortalStyle.CosmicTrader)
        {
            UnityEngine.Object.DestroyImmediate(_root.GetComponent<MeshRenderer>());
            _root.GetComponent<Collider>().contactOffset = .005f;
        }
        // The readiness check is a lambda, so hover and interaction follow the current state, not
        // the state at construction.
        _root.AddComponent<RiftWalkPortalInteraction>().Initialize(title, interact, () => PresentationReady);
        _art.Attach(_root.transform, style);
        _root.SetActive(true);
        } catch { Dispose(); throw; }
    }

    internal void SetVisible(bool visible)
    {
        // Asking for visibility still hides the portal until it is presentation ready.
        if (_root != null) _root.SetActive(visible && PresentationReady);
    }

    public void Dispose()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        // Nulling _art means a second Dispose cannot release the shared count twice.
        _root = null; if (_art != null) ReleaseArt(_art, _quest); _art = null;
    }
}

internal sealed class RiftWalkPortalInteraction : MonoBehaviour, Hoverable, Interactable
{
    private string _title = "Astral Rift";
    private Action _interact;
    private Func<bool> _ready;

    internal void Initialize(string title, Action interact, Func<bool> ready = null)
    {
        _title = title;
        _interact = interact;
        _ready = ready;
    }

    public string GetHoverName() => L.Resolve(_title);
    /// <summary>
    /// An unready portal shows no prompt; a null readiness check counts as ready.
    /// </summary>
    public string GetHoverText() => _ready?.Invoke() == false ? ""
        : Localization.instance.Localize(L.Format(
            "{0}\n[<color=yellow><b>$KEY_Use</b></color>] Enter / return", L.Resolve(_title)));
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key, another character, or an unready portal all refuse the interaction.
        if (
            hold
            || user != Player.m_localPlayer
            || _ready?.Invoke() == false
        )
            return false;

        _interact?.Invoke();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
