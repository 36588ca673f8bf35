using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace Beyond.Plugin.Integration {
    /// <summary>
    /// Immutable corner rectangle for private workshop controls.
    /// </summary>
    internal readonly struct PrivateRunicWorkshopLayout {
        internal readonly float X;
        internal readonly float Top;
        internal readonly float Width;
        internal bool Compact { get { return Width < 190f; } }

        private PrivateRunicWorkshopLayout(float x, float top, float width) {
            X = x;
            Top = top;
            Width = width;
        }

        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Places a toolbar at the right edge of the native chrome, at least
        /// six pixels below its top. Fails when less than 80 pixels remain
        /// to the right of the target.
        /// </summary>
        internal static bool TryToolbar(
            float nativeWidth,
            float targetRight,
            float targetTop,
            out PrivateRunicWorkshopLayout layout) {
            layout = default(PrivateRunicWorkshopLayout);
            if (!Finite(nativeWidth) || !Finite(targetRight)
                || !Finite(targetTop)) {
                return false;
            }
            // Leaves 12 units of margin. The toolbar is at most 190 wide and sits 6 in from the
            // right edge.
            float available = nativeWidth - targetRight - 12f;
            if (nativeWidth <= 0f || targetRight < 0f || available < 80f
                || targetTop < 0f) {
                return false;
            }
            float width = Math.Min(190f, available);
            layout = new PrivateRunicWorkshopLayout(
                nativeWidth - width - 6f, Math.Max(6f, targetTop), width);
            return true;
        }

        /// <summary>
        /// Places a panel horizontally inside the player inventory columns
        /// and vertically in the visible region below that inventory, scaled
        /// down to fit. Fails when the fit would fall below 0.8.
        /// </summary>
        internal static bool TryPlacePanel(
            float viewLeft,
            float viewBottom,
            float viewRight,
            float viewTop,
            float playerLeft,
            float playerBottom,
            float playerWidth,
            float paneWidth,
            float paneHeight,
            out float left,
            out float top,
            out float fit) {
            left = top = fit = 0f;
            if (!Finite(viewLeft) || !Finite(viewBottom) || !Finite(viewRight)
                || !Finite(viewTop) || !Finite(playerLeft)
                || !Finite(playerBottom) || !Finite(playerWidth)
                || !Finite(paneWidth) || !Finite(paneHeight)) {
                return false;
            }
            if (viewRight <= viewLeft || viewTop <= viewBottom
                || playerWidth <= 0f || paneWidth <= 0f || paneHeight <= 0f) {
                return false;
            }
            // The panel starts at the left of the player columns, but at least 12 inside the view.
            // Its top stays 12 below the inventory and 12 below the view top.
            float maximumLeft = Math.Max(playerLeft, viewLeft + 12f);
            float maximumTop = Math.Min(playerBottom - 12f, viewTop - 12f);
            float availableWidth = Math.Min(
                playerLeft + playerWidth, viewRight - 12f) - maximumLeft;
            float availableHeight = maximumTop - viewBottom - 12f;
            // Never scales up. For example, 400 available for a 500-wide pane gives a fit of 0.8,
            // the lowest allowed.
            float bestFit = Math.Min(1f, Math.Min(
                availableWidth / paneWidth, availableHeight / paneHeight));
            if (!Finite(bestFit) || bestFit < 0.8f) { return false; }
            left = maximumLeft;
            top = maximumTop;
            fit = bestFit;
            return true;
        }
    }

    /// <summary>
    /// Kinds of staged state that a native Player.Save may carry.
    /// </summary>
    internal static class PrivateWorkshopSavePolicy {
        /// <summary>
        /// Only these kinds qualify, and only when the session is neither server-authoritative nor
        /// rune-armed.
        /// </summary>
        internal static bool Ordinary(
            string kind, bool serverAuthority, bool runeArmed) {
            return !serverAuthority && !runeArmed && (
                kind == "deposit" || kind == "withdraw"
                || kind == "slots" || kind == "inventory-selection"
                || kind == "inventory-transfer" || kind == "native-transfer");
        }
    }

    [HarmonyPatch(typeof(Player), "Save", new Type[] { typeof(ZPackage) })]
    internal static class PrivateWorkshopSaveTiming {
        // Priority 1600 runs this prefix before Harmony's default-priority prefixes, so state is
        // promoted before the save writes.
        [HarmonyPriority(1600)]
        private static void Prefix(Player __instance) {
            // Promote staged ordinary state so this save writes it.
            PrivateBeyondAnvil.PromoteOrdinaryBeforeSave(__instance);
            PrivateRunicChest.PromoteOrdinaryBeforeSave(__instance);
        }
    }
}
