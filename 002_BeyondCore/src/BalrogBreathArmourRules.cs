/*
 * Reports true only for a finite positive fire value with every other damage component exactly
 * zero.
 */
namespace Beyond.Core;
public static class BalrogBreathArmourRules{public static bool PureFire(float fire,float generic,float blunt,float slash,float pierce,float chop,float pickaxe,float frost,float lightning,float poison,float spirit,float nonPlayer)=>fire>0&float.IsInfinity(fire)==false&float.IsNaN(fire)==false&generic==0&blunt==0&slash==0&pierce==0&chop==0&pickaxe==0&frost==0&lightning==0&poison==0&spirit==0&nonPlayer==0;}
