/*
 * Sorts Rift packet kind strings into three sets using exact, case-sensitive matches, and a null
 * kind is in none of them. Checked member by member, Server and Client share no kind, and every
 * Control kind also appears in exactly one of those two.
 */
namespace Beyond.Core;

/// <summary>Owns Rift transport names.</summary>
public static class RiftPacketKinds
{
    /// <summary>
    /// Similar names are different kinds here: "return" and "questvictory" are Server kinds, while
    /// "returned" and "questvictoryack" are Client kinds.
    /// </summary>
    public static bool Server(string kind) => kind is "gatecheck" or "tiergrant" or "hubdenied" or "hubreturn" or "hubcancel" or
        "endcancel" or "gatewait" or "endstate" or "tablethazards" or "questresolved" or "mirrorrequest" or
        "tabletstate" or "shrinestate" or "questambush" or "tablecheststate" or "plan" or "gate" or "play" or "travel" or
        "return" or "notice" or "closed" or "retired" or "entered" or "opening" or "hubdone" or "enddrop" or "endplan" or
        "point" or "hub" or "endrelease" or "bloodstate" or "queststate" or "questgrant" or "questscene" or "questvictory";
    /// <summary>
    /// Any new client kind must be added here, and also to Control if it needs that treatment.
    /// </summary>
    public static bool Client(string kind) => kind is "questopen" or "questsync" or "questdone" or "pointdone" or "cancelrun" or
        "gateproof" or "shrineuse" or "enddropok" or "endtrader" or "tabletack" or "open" or "exit" or "died" or "endopen" or
        "arrived" or "death" or "enter" or "ready" or "tierdone" or "questuse" or "returned" or "endready" or
        "mirrorweapon" or "questrecover" or "questdismiss" or "questresolve" or "trader" or "cancel" or "bloodactivate" or "questclaim" or
        "endremoved" or "optsupport" or "tabletopen" or "tablechest" or "questescape" or "travelabort" or "questreject" or "tabletprobe" or
        "questvictoryack";
    /// <summary>
    /// Control mixes kinds from both directions, so a caller that wants direction as well must
    /// combine it with Server or Client.
    /// </summary>
    public static bool Control(string kind) => kind is "return" or "cancel" or "closed" or "returned" or "tierdone" or "exit" or "died" or
        "travelabort" or "questreject" or "cancelrun" or "hubcancel" or "endcancel" or "hubreturn" or "pointdone" or "enddropok" or
        "questdone" or "tabletack" or "retired" or "arrived" or "entered" or "endremoved" or "questresolve" or "questresolved" or
        "questvictoryack";
}
