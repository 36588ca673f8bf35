using System.Globalization;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Raises Steam's global send-rate limits to Beyond's budget and remembers the native values, so
/// that Release can put back exactly what was there before. One lease is used once: a released
/// lease is replaced by a new one.
/// </summary>
internal sealed class SteamRateLease
{
    private int _minimum, _maximum;

    /// <summary>True while native values are saved and Beyond's rates are in place.</summary>
    internal bool Owned { get; private set; }

    /// <summary>
    /// Reads the native minimum and maximum, then sets both to the budget (KiB/s). Returns false
    /// with nothing changed when the native values cannot be read; a failed or unverified write
    /// restores the saved values at once.
    /// </summary>
    internal bool Acquire(ISteamRateAccess access, int kib, out string message)
    {
        if (Owned) { message = "already applied"; return true; }
        if (!access.Read(out _minimum, out _maximum))
        {
            message = "native send rates unreadable; native settings retained";
            return false;
        }
        int rate = kib * 1024;
        bool written = access.SetMinimum(rate) & access.SetMaximum(rate);
        if (!written || !access.Read(out int minimum, out int maximum) || minimum != rate || maximum != rate)
        {
            access.SetMinimum(_minimum);
            access.SetMaximum(_maximum);
            message = "native send rates refused the override; native settings restored";
            return false;
        }
        Owned = true;
        message = "send rate " + kib.ToString(CultureInfo.InvariantCulture) + " KiB/s applied (native "
            + Describe(_minimum, _maximum) + " saved)";
        return true;
    }

    /// <summary>
    /// Puts back the saved native values; true when reading them back gives exactly those values.
    /// </summary>
    internal bool Release(ISteamRateAccess access, out string message)
    {
        if (!Owned) { message = "nothing to restore"; return true; }
        Owned = false;
        bool written = access.SetMinimum(_minimum) & access.SetMaximum(_maximum);
        bool exact = written && access.Read(out int minimum, out int maximum) && minimum == _minimum && maximum == _maximum;
        message = exact
            ? "native send rates " + Describe(_minimum, _maximum) + " restored"
            : "native send rates could not be restored exactly to " + Describe(_minimum, _maximum);
        return exact;
    }

    private static string Describe(int minimum, int maximum)
        => minimum.ToString(CultureInfo.InvariantCulture) + "-" + maximum.ToString(CultureInfo.InvariantCulture) + " B/s";
}
