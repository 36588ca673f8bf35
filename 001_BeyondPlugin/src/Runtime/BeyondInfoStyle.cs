/*
 * Applies the shared look for info text: 16-point italic in a muted blue-grey, with rich text
 * turned off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal static class BeyondInfoStyle
{
    public const int Size = 16;
    public static readonly Color Color = new(0.69F, 0.69F, 0.79F);

    public static void Apply(Text text)
    {
        text.fontSize = Size;
        text.fontStyle = FontStyle.Italic;
        text.color = Color;
        text.supportRichText = false;
    }
}
