using System.Diagnostics;
using System.IO;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The host program quit and started again on the same data, as a user does.</summary>
[Collection("host")]
public class RestartTests
{
    // Runs the host program (BeyondHost.dll beside the tests) in the folder, with the user's lines on its standard input;
    // without a graphics device, the engine's -nographics, unless graphics is asked for.
    internal static string Start(string folder, bool graphics, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string argument in new[] { typeof(BeyondHost.LocalHost).Assembly.Location, "-beyond-test-savedir", folder })
            start.ArgumentList.Add(argument);
        if (!graphics) start.ArgumentList.Add("-nographics");
        using var host = Process.Start(start);
        host.StandardInput.Write(string.Join("\n", lines) + "\n");
        host.StandardInput.Close();
        string shown = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return shown;
    }

    // The trip's paid entry stays in the world's journal beside its admission, so the next start
    // passes the journal's checks: Beyond is ready and the bank is as the trip left it. The world keeps
    // the refuge's objects, so a second trip finds Ragn and opens his shop.
    [Fact]
    public void AfterATraderTripTheNextStartIsReadyWithTheBankKept()
    {
        string folder = Directory.CreateTempSubdirectory("beyond-restart-").FullName;
        Start(folder, false, "wait 5", "beyond_unlockall", "spawn Eikthyr", "killall", "beyond_bank_add 2000", "wait 5", "key F8",
            "click Travel to trader · 100 coins", "wait 15", "use mellarel.beyond.portal interaction", "wait 10");
        string shown = Start(folder, false, "wait 5", "beyond_bank_add 10", "key F8", "click Travel to trader · 100 coins", "wait 15", "use PoV_Ragn", "ui");
        Directory.Delete(folder, true);
        Assert.Contains("Added 10 coins. Beyond bank: 1,910.", shown);
        Assert.Contains("[HallMapShop]", shown);
    }
}
