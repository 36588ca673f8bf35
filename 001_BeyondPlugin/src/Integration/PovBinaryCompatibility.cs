/*
 * Maps a release string of the integration assembly to the hash expected for that build; any
 * version not listed yields an empty string.
 */
using Beyond.Core;
using HarmonyLib;

namespace Beyond.Plugin.Integration {
    internal static class PovBinaryCompatibility {
        internal static string AssemblyHash(string version) {
            switch (version) {
                case "6.0.14": return
			"993100D2D1C262AF4704D446D59646082DB6196A16A3D2A5E66BEF24B5C15050";
                case "6.0.15": return
                    "6F4870DBE545AE94D99518BB18FB8F969CF180C3BD113861DFF5670301EF5A6A";
                case "6.0.16": return
                    "EE9454B56868FCC17FCC12B667C739AB33A35D364B40B4AAF551D76EF5FC27ED";
                default: return "";
            }
        }
    }
}
