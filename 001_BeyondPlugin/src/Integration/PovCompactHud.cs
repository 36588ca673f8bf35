/*
 * Gathers the shared HUD's level and buff pieces through the Valheiman API for Beyond's strip, and
 * claims the level piece when claiming is supported. Collect returns false when the HUD feature is
 * absent; claims are recorded so Release can return those still owned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Integration;

/// <summary>Claims/releases Beyond's supported level and status strip.</summary>
internal static class PovCompactHud
{
    private const string Owner = "mellarel.beyond";
    private static readonly Dictionary<string, HudPiece> Claims = new(StringComparer.Ordinal);

    internal static bool Collect(Action<RectTransform> add)
    {
        if (!Pov.Has("hud")) return false;
        foreach (HudPiece piece in HudPieces.Pieces())
        {
            // Pieces claimed by another owner or without a rect are left out.
            if (piece.Id is "level" or "buffs" && (string.IsNullOrEmpty(piece.ClaimedBy) || piece.ClaimedBy == Owner) && piece.Rect != null)
            {
                // The ContainsKey check keeps repeated Collect calls from re-claiming the piece or
                // throwing on a duplicate Add.
                if (piece.Id == "level" && Pov.Has("hud.claim") && !Claims.ContainsKey(piece.Id))
                {
                    HudPieces.Claim(piece.Id, Owner);
                    Claims.Add(piece.Id, piece);
                }
                add(piece.Rect);
            }
        }
        return true;
    }

    internal static void Release()
    {
        if (Claims.Count == 0) return;
        // Only pieces still owned are released, but all records are cleared.
        foreach (KeyValuePair<string, HudPiece> claim in Claims) if (claim.Value.ClaimedBy == Owner) HudPieces.Claim(claim.Key, null);
        Claims.Clear();
    }
}
