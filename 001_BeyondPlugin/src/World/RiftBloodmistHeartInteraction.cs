/*
 * Routes hover text and use-key presses on the heart object to the owning presentation, along with
 * the offer string given to Initialize. Before Initialize, or when the owner refuses the offer,
 * hovering shows only the name.
 */
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class RiftBloodmistHeartInteraction : MonoBehaviour, Hoverable, Interactable
{
    private RiftBloodmistPresentation _owner;
    private string _offer = "";

    internal void Initialize(
        RiftBloodmistPresentation owner,
        string offer)
    {
        _owner = owner;
        _offer = offer;
    }

    public string GetHoverName()
    {
        return L.Text("Bloodmist Heart");
    }

    public string GetHoverText()
    {
        // Comparing with != true treats a null owner the same as a refusal.
        if (_owner?.CanInteractOffer(_offer) != true)
            return L.Text("Bloodmist Heart");

        return Localization.instance.Localize(L.Format(
            "Bloodmist Heart\n{0}\n" +
            "[<color=yellow><b>$KEY_Use</b></color>] Awaken Bloodmist",
            L.Resolve(_owner.ActivationHint)));
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(
        Humanoid user,
        bool hold,
        bool alt)
    {
        // Held key presses never trigger awakening, and a null owner yields false.
        return !hold
            && _owner?.Interact(
                _offer,
                user) == true;
    }

    public bool UseItem(
        Humanoid user,
        ItemDrop.ItemData item)
    {
        return false;
    }
}
