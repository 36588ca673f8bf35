/*
 * Screens reward items and collects those that need inspection but cannot be confirmed
 * initialized, comparing items by object identity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class NativeRewardInspection
{
    /// <summary>
    /// Returns null when nothing is rejected, so callers must treat null as an empty set. An item
    /// is rejected when requiresInspection is true and initialized is false, or when either
    /// predicate throws; then the reason holds the exception type. report runs once per rejected
    /// occurrence, and its exceptions are ignored.
    /// </summary>
    internal static ISet<T> ProtectRejected<T>(IReadOnlyList<T> items, Func<T, bool> requiresInspection,
        Func<T, bool> initialized, string context, Action<T, string, string> report) where T : class
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (requiresInspection == null) throw new ArgumentNullException(nameof(requiresInspection));
        if (initialized == null) throw new ArgumentNullException(nameof(initialized));
        if (report == null) throw new ArgumentNullException(nameof(report));
        HashSet<T> protectedItems = null;
        for (var i = 0; i < items.Count; ++i)
        {
            var item = items[i];
            string reason;
            try
            {
                if (!requiresInspection(item) || initialized(item)) continue;
                reason = "initialization-not-confirmed";
            }
            catch (Exception error)
            {
                reason = "inspection-threw:" + error.GetType().FullName;
            }
            (protectedItems ??= new HashSet<T>(Identity<T>.Instance)).Add(item);
            try
            {
                report(item, context, reason);
            }
            catch (Exception) { }
        }
        return protectedItems;
    }

    /// <summary>
    /// Reference equality keeps distinct objects apart even when their type overrides Equals; the
    /// same object listed twice is stored once.
    /// </summary>
    private sealed class Identity<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly Identity<T> Instance = new();
        public bool Equals(T left, T right) { return ReferenceEquals(left, right); }
        public int GetHashCode(T value) { return RuntimeHelpers.GetHashCode(value); }
    }
}
