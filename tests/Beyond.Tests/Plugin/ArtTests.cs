/*
 * Runs the shipped placeholder art through the plug-in's own loaders inside the shared host
 * collection. The test checks that each Odin actor has an idle clip with a positive duration and
 * that every Conclave roster entry has a Warp_In clip. It also checks that the Balrog and Hollow
 * Cantor objects get working animation data once art is attached.
 */
using Beyond.Core;
using Beyond.Plugin.World;
using UnityEngine;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The shipped blank art passes the plug-in's own loaders (headless, as in the host).</summary>
[Collection("host")]
public class ArtTests
{
    [Fact]
    public void PlaceholderArtPassesItsLoaders()
    {
        // Load must run before Get is called for each actor.
        OdinMotion.Load();
        foreach (var actor in new[] { OdinActor.Odin, OdinActor.Raven, OdinActor.Valkyrie })
            Assert.True(OdinMotion.Get(actor, OdinCombatRules.Clip(actor, OdinMove.Idle)).Duration > 0);
        ConclaveArt.Prepare(null);
        Assert.All(ConclaveRoster.All, d => Assert.True(ConclaveArt.For(d.Kind).Clips.ContainsKey("Warp_In")));
        // Each object is created inactive, and the cantor is given a Humanoid before its art is
        // attached.
        var balrog = new GameObject("Beyond_Balrog"); balrog.SetActive(false);
        BalrogArt.Attach(balrog, null);
        Assert.True(balrog.GetComponent<BalrogAnimation>().WalkSpeed > 0);
        var cantor = new GameObject("Beyond_HollowCantor"); cantor.SetActive(false); cantor.AddComponent<Humanoid>();
        VoidRevisionArt.Attach(cantor, "hollowcantor", null);
        Assert.NotNull(VoidRevisionArt.For("hollowcantor").Clips["Spirit_Bolts"]);
    }
}
