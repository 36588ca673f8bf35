/*
 * Tracks whether the map is expanded, and swallows input for a short time after it closes.
 */
namespace Beyond.Core;


/// <summary>Eligibility-gated map state with one-frame consumption of closing input.</summary>
public sealed class VisitMapDisplay
{
    private int _closed = int.MinValue;
    public bool Expanded { get; private set; }
    /// <summary>
    /// Input is captured for frames _closed through _closed + 2. The long subtraction cannot
    /// overflow while _closed is still int.MinValue.
    /// </summary>
    public bool CapturesInput(int frame) => Expanded || frame >= _closed && (long)frame - _closed <= 2;

    public void Update(bool eligible, bool toggle, bool dismiss, int frame)
    {
        if (Expanded)
        {
            if (!eligible || toggle || dismiss) { Expanded = false; _closed = frame; }
            return;
        }
        if (eligible && toggle && !dismiss) Expanded = true;
    }

    public void Reset() { Expanded = false; _closed = int.MinValue; }
}
