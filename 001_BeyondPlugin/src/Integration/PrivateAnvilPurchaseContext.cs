/*
 * Holds one settable container predicate, which stays null until something assigns it.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class PrivateAnvilPurchaseContext
{
    internal static Func<Container, bool>? KeepView;
}
