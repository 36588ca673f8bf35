/*
 * Lists the first count modifier ids an enemy needs; the no-regen list puts steadfast in place of
 * hardy.
 */
namespace Beyond.Core;
using System;using System.Linq;
public static class EnemyModifierRequirements
{
    static readonly string[] Normal={"swift","furious","armored","hardy","keen"};
    static readonly string[] NonHealing={"swift","furious","armored","steadfast","keen"};
    public static string[] RequiredIds(int count,bool noRegen){if(count is<0 or>5)throw new ArgumentOutOfRangeException(nameof(count));return (noRegen?NonHealing:Normal).Take(count).ToArray();}
    /// <summary>
    /// Returns nothing whenever rarity is not allowed.
    /// </summary>
    public static string[] Missing(int count,bool noRegen,bool rarityAllowed,Func<string,bool> excluded)=>RequiredIds(count,noRegen).Where(id=>rarityAllowed&&excluded(id)).ToArray();
}
