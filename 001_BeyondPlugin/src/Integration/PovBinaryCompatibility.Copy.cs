/*
 * Maps each listed version string to a fixed 64-character hex hash; any other version takes the
 * default arm.
 */
namespace Beyond.Plugin.Integration;

internal static class PovBinaryCompatibility
{
 internal static string AssemblyHash(string version)=>version switch
 {
  "6.0.14"=>"993100D2D1C262AF4704D446D59646082DB6196A16A3D2A5E66BEF24B5C15050",
  "6.0.15"=>"6F4870DBE545AE94D99518BB18FB8F969CF180C3BD113861DFF5670301EF5A6A",
  "6.0.16"=>"EE9454B56868FCC17FCC12B667C739AB33A35D364B40B4AAF551D76EF5FC27ED",
  _=>""
 };
}
