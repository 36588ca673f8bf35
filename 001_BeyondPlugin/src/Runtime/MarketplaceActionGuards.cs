using System;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Ready and RecoveryReady only forward two readiness flags from the core library, so each read
/// sees their current value.
/// </summary>
static class MarketplaceAccountBridgeReleaseGate
{
    internal static bool Ready
    {
        get { return Beyond.Core.MarketplaceAccountReleaseReadiness.ReviewedSourceReady; }
    }

    internal static bool RecoveryReady
    {
        get { return Beyond.Core.MarketplaceAccountReleaseReadiness.ProofRecoverySourceReady; }
    }
}

/// <summary>
/// The native bridge gate is fixed to false.
/// </summary>
static class MarketplaceNativeBridgeReleaseGate { internal static bool Ready => false; }

sealed class MarketplaceTradeNotice
{
    internal string Text { get; private set; } = "";

    internal void Set(string message) => Text = MarketplaceStatusLayout.Text(message);

    /// <summary>
    /// A non-empty notice overrides the background status; after UserAction clears it, the
    /// background shows again.
    /// </summary>
    internal string Display(string background)
    {
        if (Text.Length != 0) return Text;
        return background;
    }

    internal void UserAction() => Text = "";
}

static class MarketplaceStatusLayout
{
    internal const int MaximumCharacters = 240;
    internal const int MaximumFontSize = 18;
    internal const int MinimumFontSize = 12;
    internal const float Top = 58f + 4f;
    internal const float Height = 50f + 4f;
    internal const float Width = 1392f;
    internal const float ExtraHeight = 24f;

    internal static string Text(string message)
    {
        MarketplacePresentation.Plain(message, MaximumCharacters);
        var text = new System.Text.StringBuilder(message.Length);
        var pendingSpace = false;
        foreach (var character in message)
        {
            if (char.IsWhiteSpace(character))
            {
                // Leading whitespace is dropped because pendingSpace stays false while text is
                // empty; a space is only written before a later non-space, so trailing runs vanish
                // too. Example: "  a \t b  " becomes "a b".
                pendingSpace = text.Length > 0;
            }
            else
            {
                if (pendingSpace)
                {
                    text.Append(' ');
                    pendingSpace = false;
                }
                text.Append(character);
            }
        }
        return text.ToString();
    }

    internal static int FontSize(string text, Func<string, int, float> measure)
    {
        if (measure is null) throw new ArgumentNullException(nameof(measure));
        // Tries 18 down to 12 and returns the first size whose measured height is finite,
        // non-negative and at most Height (54); if none fits, 12 is returned anyway.
        for (var size = MaximumFontSize; size >= MinimumFontSize; size--)
        {
            var height = measure(text, size);
            if (float.IsFinite(height) && height >= 0f && height <= Height)
                return size;
        }
        return MinimumFontSize;
    }
}
