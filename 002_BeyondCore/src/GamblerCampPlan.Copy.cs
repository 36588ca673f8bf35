/*
 * Fixed layout for a camp around a fire. It has six seats on a circle of radius 2.1 centred at
 * (FireX, FireZ), and a read-only table of prefab placements, each with x, y, z and yaw.
 */
using System;
using System.Collections.Generic;
namespace Beyond.Core
{
 public static class GamblerCampPlan
 {
  public const float FireX=-2.95f,FireZ=3f,SeatRadius=2.1f;
  public const int SeatCount=6;
  /// <summary>
  /// Seats start at 135° and step by 54°. Sine gives the x offset and cosine the z offset, so index
  /// 0 lands at about (−1.46, 1.52).
  /// </summary>
  public static (float x,float z) Seat(int index) { if(index<0||index>=SeatCount) throw new ArgumentOutOfRangeException(nameof(index)); double angle=(135+index*54)*Math.PI/180; return(FireX+(float)Math.Sin(angle)*SeatRadius,FireZ+(float)Math.Cos(angle)*SeatRadius); }
  public static IReadOnlyList<(string Prefab,float X,float Y,float Z,float Yaw)> Moves { get; } = Array.AsReadOnly(new[]
  {
   ("!Vendor_BlackForest/fi_vil_container_barrel_small",-2.55f,.05f,-3.7f,-2.6f),
   ("!Vendor_BlackForest/fi_vil_container_barrel_small",-2.5f,0f,-3.65f,-2.65f),
   ("!Vendor_BlackForest/fi_vil_container_basket01_grain_lid",-2.15f,.85f,-3.5f,-1.5f),
   ("!Vendor_BlackForest/fi_vil_container_crate_small",-2.95f,1.25f,-4.3f,-1.1f),
   ("!Vendor_BlackForest/fi_vil_container_crate_small",-1.95f,3.5f,-3.5f,-3.5f),
   ("Rock_4",-4.15f,2.45f,-5.2f,-3.6f)
  });
 }
}
