/*
 * Quantizes 0–360 Euler angles down to half degrees. When both x and z are under 1° or at least
 * 359.5°, they become 0 and y is kept.
 */
using System;
namespace Beyond.Core
{
 public static class IslandLayoutRotationRules
 {
  public static (float x,float y,float z) DiskEuler(float x,float y,float z)
  {
   if(!float.IsFinite(x)||!float.IsFinite(y)||!float.IsFinite(z)||x<0||x>360||y<0||y>360||z<0||z>360)
    throw new ArgumentOutOfRangeException(nameof(x));
   uint sx=(uint)(x*2f),sy=(uint)(y*2f),sz=(uint)(z*2f);
   return(sx>1&&sx<719||sz>1&&sz<719)?((float)sx*.5f,(float)sy*.5f,(float)sz*.5f):(0,(float)sy*.5f,0);
  }
 }
}
