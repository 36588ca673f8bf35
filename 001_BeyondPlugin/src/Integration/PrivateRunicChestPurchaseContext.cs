/*
 * Same shape: a single nullable container predicate, assigned from elsewhere.
 */
using System;

namespace Beyond.Plugin.Integration;

internal static class PrivateRunicChestPurchaseContext
{
    internal static Func<Container, bool>? KeepView;
}
