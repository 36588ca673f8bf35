/*
 * Handles the local player's side of paying a key for a Beyond floor: taking one entrance key,
 * refunding it on cancel, and confirming it once the floor opens. Each transaction GUID gets a
 * receipt marker in the player's custom data, scoped by world UID. Every marker change is saved to
 * the profile before the next inventory step. Handle reads the marker first, so a repeated order
 * replies from the recorded state instead of moving items again. Half-finished or unexpected
 * states reply as ambiguous and are not retried.
 */
using System;
using System.Globalization;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration;

internal static class EntranceKeyPayment
{
    private const string Prefix = "mellarel.beyond.key.";

    /// <summary>
    /// Returns false only for order kinds it does not handle. Every other path returns true,
    /// sometimes without calling reply, for example when there is no local player or network
    /// instance.
    /// </summary>
    public static bool Handle(TrialOrder order, Action<TrialRequest> reply)
    {
        if (order.kind != "takekey" && order.kind != "cancelkey" && order.kind != "keyopened")
        {
            return false;
        }

        var player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null)
        {
            return true;
        }
        if (!Guid.TryParse(order.transaction, out _))
        {
            player.Message(MessageHud.MessageType.TopLeft, "Invalid Beyond key transaction; no items changed.");
            return true;
        }
        // Keys are prefix + world UID + "." + GUID, so the same transaction in another world has
        // its own receipt, and pruning stays within this world.
        var worldPrefix = Prefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ".";
        var receipt = worldPrefix + order.transaction;

        void Resolve(string state) => reply(new TrialRequest { kind = state, transaction = order.transaction });

        // Writes the marker, prunes finished receipts, then saves the profile. Throws when there
        // is no game instance, which the catch turns into an ambiguous reply.
        void Atomic(string state)
        {
            if (Game.instance == null)
            {
                throw new InvalidOperationException("Player profile is unavailable for key payment.");
            }
            player.m_customData[receipt] = state;
            var stale = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(player.m_customData,
                p => p.Key.StartsWith(worldPrefix, StringComparison.Ordinal) && p.Key != receipt &&
                     (p.Value == "opened" || p.Value == "refunded" || p.Value == "cancelled" || p.Value == "missing")));
            // Keeps 255 finished receipts besides the current one. With 300 stale entries, the
            // first 45 in enumeration order are removed. Pending, refundpending and consumed
            // markers are never pruned.
            foreach (var old in System.Linq.Enumerable.Take(stale, Math.Max(0, stale.Length - 255)))
            {
                player.m_customData.Remove(old.Key);
            }
            Game.instance.SavePlayerProfile(false, false);
        }

        void Ambiguous()
        {
            player.Message(MessageHud.MessageType.TopLeft,
                "Beyond key payment needs manual recovery. Keep the player save and Beyond journal; do not retry this transaction manually.");
            Resolve("keyambiguous");
        }

        try
        {
            player.m_customData.TryGetValue(receipt, out var marker);
            // Only consumed or opened markers get a confirmation. For any other marker no reply is
            // sent.
            if (order.kind == "keyopened")
            {
                if (marker == "consumed")
                {
                    Atomic("opened");
                }
                if (marker == "consumed" || marker == "opened")
                {
                    Resolve("keyconfirmed");
                }
                return true;
            }
            // A pending marker was saved before an inventory change whose outcome is unknown, so
            // neither the take nor the refund is repeated.
            if (marker == "pending" || marker == "refundpending")
            {
                Ambiguous();
                return true;
            }
            var inv = player.GetInventory();
            int CountKeys() => System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(inv.GetAllItems(), IsKey), item => item.m_stack);
            var keyPrefab = PovAdapter.Item(EntranceKey.PrefabName);
            if (order.kind == "takekey")
            {
                if (marker == "consumed" || marker == "opened")
                {
                    Resolve("keypaid");
                    return true;
                }
                if (marker == "missing")
                {
                    Resolve("keymissing");
                    return true;
                }
                if (marker == "cancelled" || marker == "refunded")
                {
                    Resolve("keycancelled");
                    return true;
                }
                if (marker != null)
                {
                    Ambiguous();
                    return true;
                }
                var item = System.Linq.Enumerable.FirstOrDefault(inv.GetAllItems(), candidate => IsKey(candidate) && candidate.m_stack > 0);
                if (player.IsDead() || item == null)
                {
                    Atomic("missing");
                    player.Message(MessageHud.MessageType.TopLeft, "You need one Beyond entrance key to open this floor.");
                    Resolve("keymissing");
                    return true;
                }
                var before = CountKeys();
                Atomic("pending");
                // The call result and the counted drop must agree on exactly one key. Otherwise
                // the marker stays pending, and later orders for this transaction resolve as
                // ambiguous.
                if (!inv.RemoveItem(item, 1) || before - CountKeys() != 1)
                {
                    Ambiguous();
                    return true;
                }
                Atomic("consumed");
                Resolve("keypaid");
                return true;
            }
            if (marker == "opened")
            {
                Resolve("keypaid");
                return true;
            }
            if (marker == "refunded")
            {
                Resolve("keyrefund");
                return true;
            }
            // A cancel before any key was taken records cancelled, so a later takekey for this
            // transaction replies keycancelled instead of charging.
            if (marker == null || marker == "missing" || marker == "cancelled")
            {
                if (marker != "cancelled")
                {
                    Atomic("cancelled");
                }
                Resolve("keycancelled");
                return true;
            }
            if (marker != "consumed")
            {
                Ambiguous();
                return true;
            }
            // Sends no reply and leaves the marker as consumed, so a later cancelkey tries the
            // refund again.
            if (player.IsDead() || !inv.CanAddItem(keyPrefab, 1))
            {
                player.Message(MessageHud.MessageType.TopLeft, "Beyond entrance cancelled. Respawn and make room for the key refund; it will retry automatically.");
                return true;
            }
            var refund = keyPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            refund.m_dropPrefab = keyPrefab;
            refund.m_stack = 1;
            var keyCount = CountKeys();
            Atomic("refundpending");
            // The key count must rise by exactly one. After a failure, the saved refundpending
            // marker blocks a second refund.
            if (!inv.AddItem(refund) || CountKeys() - keyCount != 1)
            {
                Ambiguous();
                return true;
            }
            Atomic("refunded");
            player.Message(MessageHud.MessageType.TopLeft, "Beyond entrance cancelled; one entrance key refunded.");
            Resolve("keyrefund");
            return true;
        }
        catch (Exception)
        {
            Ambiguous();
            return true;
        }
    }


    /// <summary>
    /// Matches keys by the prefab name of the item's drop prefab. Items without a drop prefab never
    /// count.
    /// </summary>
    internal static bool IsKey(ItemDrop.ItemData item) =>
        item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == EntranceKey.PrefabName;
}
