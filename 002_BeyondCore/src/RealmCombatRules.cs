/*
 * Derives capped health and damage multipliers for creatures on floors 15 to 20, then adjusts them
 * for a body's base health.
 */
using System;
namespace Beyond.Core;
/// <summary>
/// Any invalid input throws ArgumentOutOfRangeException naming floor. Health starts from the larger
/// of the floor factor and the configured value, and multipliers below 1 count as 1.
/// </summary>
public static class RealmCombatRules{public const float MaximumScale=100000f;public static CreaturePower Power(int floor,CreaturePower configured,float health=1f,float damage=1f,bool named=true){if(floor<15||floor>20||!float.IsFinite(health)||!float.IsFinite(damage)||health<=0f||damage<=0f||!float.IsFinite(configured.Health)||!float.IsFinite(configured.NamedHealth)||!float.IsFinite(configured.Damage)||configured.Health<=0f||configured.NamedHealth<=0f||configured.Damage<=0f)throw new ArgumentOutOfRangeException(nameof(floor));float factor=FloorScaling.Factor(floor,BalanceCombatRules.GrowthStart,0.1f),baseline=Math.Max(named?FloorScaling.NamedFactor(factor):factor,named?configured.NamedHealth:configured.Health);return new(Math.Min(MaximumScale,baseline*Math.Max(1f,health)),Math.Min(MaximumScale,Math.Max(1f,configured.Damage)*Math.Max(1f,damage)));}
/// <summary>
/// Health grows by 1600/baseHealth, or 300/baseHealth for helpers, never below 1×: baseHealth 800
/// gives 2×.
/// </summary>
public static CreaturePower NormalizeBody(CreaturePower power,float baseHealth,bool helper,float offense=1f){if(!float.IsFinite(baseHealth)||baseHealth<=0f||!float.IsFinite(offense)||offense<1f)throw new ArgumentOutOfRangeException(nameof(baseHealth));return new(Math.Min(MaximumScale,power.Health*Math.Max(1f,(helper?300:1600)/baseHealth)),Math.Min(MaximumScale,power.Damage*offense));}}
