/*
 * Gives a trial object its hover label and prompt by Kind, and forwards local use to the plugin
 * runtime.
 */
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class TrialInteractable : MonoBehaviour, Hoverable, Interactable
{
    public InteractionKind Kind;

    public string GetHoverName() => Kind switch
    {
        InteractionKind.Stone => L.Text("Beyond stone"),
        InteractionKind.Gate => L.Text("Beyond gate"),
        InteractionKind.Trader => L.Text("Beyond trader"),
        InteractionKind.Exit => L.Text("Return to Midgard"),
        InteractionKind.ShopPortal => L.Text("Portal to the trader"),
        InteractionKind.RealmExit => L.Text("Leave The Other Side"),
        InteractionKind.Prophecy => L.Text("Völva, the Threadseer"),
        _ => L.Text("Dungeon exit")};
    /// <summary>
    /// Stone adds a preparing line while the client prepares; Gate prompts Enter and every other
    /// kind prompts Interact, with $KEY_Use resolved by the game's localization.
    /// </summary>
    public string GetHoverText() =>
        GetHoverName() +
            (Kind == InteractionKind.Stone && (BeyondPlugin.Instance?.Runtime?.Client?.Preparing ?? false)
                ? L.Text("\nPreparing Beyond...") : "") +
            global::Localization.instance.Localize(Kind == InteractionKind.Gate
                ? "\n" + L.Text("[<color=yellow><b>$KEY_Use</b></color>] Enter")
                : "\n" + L.Text("[<color=yellow><b>$KEY_Use</b></color>] Interact"));

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held use and use by anyone but the local player are ignored; true is returned even when
        // no runtime exists.
        if (hold || user != Player.m_localPlayer) return false;
        BeyondPlugin.Instance?.Runtime?.Interact(Kind);
        return true;
    }

    /// <summary>
    /// No item can be used on these objects.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
