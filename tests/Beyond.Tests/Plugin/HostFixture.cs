using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BeyondHost;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>One host world with the plug-in started, shared by the tests that drive it (the engine's state is global).</summary>
public sealed class HostFixture : IDisposable
{
    public HostFixture()
    {
        Folder = Path.Combine(Path.GetTempPath(), "beyond-tests-" + Guid.NewGuid().ToString("N"));
        UnityEngine.SystemInfo.SetHeadless(true); // the shared test world runs as with -nographics (no graphics device)
        Host = new LocalHost(Folder);
        Host.Start(typeof(PassiveTree.Plugin).Assembly, typeof(Beyond.Plugin.BeyondPlugin).Assembly);
    }

    public string Folder { get; }
    public LocalHost Host { get; }

    /// <summary>Types a line into the console; returns what the console printed and what the log gained.</summary>
    public List<string> Type(string line)
    {
        int before = Host.Log.Count;
        var text = Host.Run(line).ToList();
        text.AddRange(Host.Log.Skip(before));
        return text;
    }

    /// <summary>Clicks the open menu's trader travel at the price it shows (it follows the bosses this shared world has seen fall), then waits for the refuge.</summary>
    public void TravelToTrader()
    {
        Type("click " + Regex.Match(string.Join("\n", Type("ui")), @"Travel to trader · [\d,]+ coins").Value);
        Type("wait 15");
    }

    public void Dispose()
    {
        Host.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
