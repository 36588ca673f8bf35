using System.IO;
using System.Linq;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The Allfather's challenge, from the priest at the start temple to its credit, on a client with a graphics device.</summary>
[Collection("host")]
public class OdinChallengeTests
{
    // On a fresh world the priest stands among the start temple's boss stones; insulting him brings the Allfather,
    // whom the player brings to his surrender: the receipt records the victory and the menu the Floor 14 credit.
    [Fact]
    public void InsultingThePriestBringsTheAllfatherWhoseSurrenderCreditsFloorFourteen()
    {
        string folder = Directory.CreateTempSubdirectory("beyond-odin-").FullName;
        // His first strike, some 35 s after the insult, would kill the player: the player brings him down before it.
        string shown = RestartTests.Start(folder, true, "wait 5", "use Beyond Allfather priest", "wait 30", "killall", "wait 25", "key F8", "ui");
        string receipt = File.ReadAllText(Directory.GetFiles(folder, "odin-challenge.json", SearchOption.AllDirectories).Single());
        Directory.Delete(folder, true);
        Assert.Contains("Allfather close hovering arrival selected site", shown);
        Assert.DoesNotContain("NullReferenceException", shown); // the Allfather made mid-frame is started before his first LateUpdate
        Assert.DoesNotContain("ArgumentOutOfRangeException", shown); // his strikes on the player read his (unmanaged) Story difficulty as x1
        Assert.Contains("Highest clear\n  The Silent Aurora [14]", shown);
        Assert.Contains("\"result\": \"victory\"", receipt);
    }
}
