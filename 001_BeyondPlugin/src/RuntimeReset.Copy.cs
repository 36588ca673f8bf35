/*
 * Keeps shutdown from running twice at once. Run sets Running, delegates to PluginShutdown, and
 * clears the flag in finally even if shutdown throws. A call made while it is running returns
 * immediately.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Beyond.Core;
using Beyond.Plugin.Harmony;
using Beyond.Plugin.Runtime;
using Beyond.Shared;
using HarmonyX = HarmonyLib.Harmony;
using Jotunn.Managers;
using UnityEngine;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jotunn.Entities;

namespace Beyond.Plugin
{
    internal sealed class RuntimeReset
    {
        internal bool Running { get; private set; }
        internal void Run(Action detach, (string Stage, Action Action)[] releases, Action<string, Exception> report)
        {
            if (Running) return;
            Running = true;
            try { new PluginShutdown().Run(detach, releases, report); } finally { Running = false; }
        }
    }
}
