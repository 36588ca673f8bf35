// Plain stand-in for Jotunn's network compatibility marker, written from this project's calls.
// It only records what the plug-in declares; there is no peer to compare against.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    /// <summary>Says which peers must run the plug-in and how closely their versions must match.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            VersionStrictness = strictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}
