/*
 * Gates features on the Path of Valheiman plugin being loaded at a minimum version with the
 * required public API capabilities. It also resolves private static methods only when their exact
 * signatures match, throwing otherwise so that callers never bind to a changed member.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Valheiman.Api;
namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Common gate for the Path of Valheiman dependency plus checked lookups of the
    /// private methods it still needs.
    /// </summary>
    internal static class Pov6Compatibility
    {
        internal const string MinimumPluginVersion = "6.0.16";
        internal const string Guid = BeyondPlugin.PathOfValheimanGuid;
        /// <summary>
        /// The PoV build that the legacy (schema 1, pov615) marketplace bridge was reviewed
        /// against; MarketplaceItemsCodec accepts schema 1 items only from this version.
        /// </summary>
        internal const string Version = "6.0.15";
        private static readonly System.Version MinimumVersion = new System.Version(MinimumPluginVersion);
        /// <summary>
        /// Builds a status string from the loaded plugin's version; unlike Require, it indexes
        /// PluginInfos directly, so it assumes the plugin is present.
        /// </summary>
        internal static string Describe()
        {
            return "PoV " + Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version +
                "; public API 1.9.0; creature reads use supported API; authored scaling, loot and Atlas UI retain checked private hooks.";
        }
        /// <summary>
        /// Checks, in order, that the plugin is loaded at version 6.0.16 or newer, that its API
        /// reports at least 1.7, and that every named feature is available, then returns the
        /// plugin's assembly for reflection lookups. For example, a loaded 6.0.15 compares below
        /// the minimum and throws.
        /// </summary>
        internal static Assembly Require(string component, params string[] features)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out info) ||
                info.Metadata.Version.CompareTo(MinimumVersion) < 0)
                throw new InvalidOperationException(component + " requires Path of Valheiman " +
                    MinimumPluginVersion + " or newer.");
            var assembly = info.Instance.GetType().Assembly;
            if (!Pov.AtLeast(1, 7)) throw new InvalidOperationException(component + " requires PoV API 1.7.");
            foreach (var feature in features)
                if (!Pov.Has(feature)) throw new InvalidOperationException(
                    component + " requires PoV capability " + feature + ".");
            return assembly;
        }
        /// <summary>
        /// DeclaredMethod finds only a method declared on owner itself with these exact parameter
        /// types; the method must also be static and return exactly result.
        /// </summary>
        internal static MethodInfo StaticMethod(Type owner, string name, Type result, params Type[] parameters)
        {
            var method = AccessTools.DeclaredMethod(owner, name, parameters);
            if (method == null || !method.IsStatic || method.ReturnType != result)
                throw new MissingMethodException("Unsupported PoV " + owner.FullName + "." + name + " signature.");
            return method;
        }
        /// <summary>
        /// Resolves a void Award(Character, bool) and also requires its second parameter to be
        /// optional with a default of true, so calls that omit it keep that value.
        /// </summary>
        internal static MethodInfo XpAward(Type sources)
        {
            var method = StaticMethod(sources, "Award", typeof(void), typeof(Character), typeof(bool));
            var parameter = method.GetParameters()[1];
            if (!parameter.IsOptional || !object.Equals(parameter.DefaultValue, true))
                throw new MissingMethodException("Unsupported PoV XpSources.Award ownBlow contract.");
            return method;
        }
    }
}
