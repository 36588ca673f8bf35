/*
 * Tracks spawns and defeats of one to ten targets by index and renders a status text. A target can
 * be defeated only after it has spawned, and only once. Stop freezes all further spawns and
 * defeats.
 */
namespace Beyond.Core;

using System;

public sealed class HuntProgress
{
    readonly bool[] _spawned;
    readonly bool[] _defeated;
    const int TargetLimit=10;
    public HuntProgress(int targets)
    {
        if (targets < 1 || targets > TargetLimit) throw new ArgumentOutOfRangeException(nameof(targets));
        _spawned=new bool[targets]; _defeated=new bool[targets];
    }
    public int Total => _spawned.Length;
    public int Defeated { get; private set; }
    public bool Complete => Defeated == Total;
    public bool Stopped { get; private set; }

    /// <summary>
    /// Indices are not range-checked here, so an index outside 0 to Total - 1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public bool IsSpawned(int index) => _spawned[index];
    public bool IsDefeated(int index) => _defeated[index];
    public string Describe(Func<int,string> name)
    {
        if (Complete) return "FLOOR COMPLETE";
        var remaining = "";
        for (var index = 0; index < Total; index++) if (!_defeated[index])
            remaining += (remaining.Length == 0 ? "" : " · ") + name(index);
        // With three targets and one defeated, the text is the heading, then "1 / 3", then the two
        // remaining names joined by " · " inside a size-24 rich-text tag.
        return "HUNT THE CHAMPIONS\n" + Defeated + " / " + Total + "\n<size=24>" + remaining + "</size>";
    }
    public void Spawn(int index) { if (!Stopped) _spawned[index] = true; }
    public void Defeat(int index)
    {
        // These guards keep Defeated equal to the number of true entries in _defeated, which
        // Complete relies on.
        if (Stopped || !_spawned[index] || _defeated[index]) return;
        _defeated[index] = true; Defeated++;
    }
    public void Stop() => Stopped = true;
}
