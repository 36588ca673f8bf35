/*
 * Tests marketplace validation: the prefab name rules, the range checks on an affix shape, and
 * level lookups in an ascension recipe table under heavy repeated use. The float fields of a shape
 * are passed as raw IEEE 754 bit patterns. Bits converts each test value first, so NaN and tiny
 * values reach the policy exactly.
 */
using System;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class MarketplaceRulesTests
{
    private static uint Bits(float value) => BitConverter.SingleToUInt32Bits(value);

    /// <summary>
    /// Builds one baseline shape that Allows accepts at 10. Each optional argument changes just one
    /// field, so a refused case points at that field.
    /// </summary>
    private static MarketplaceAffixShape Shape(int from = 1, float per = 0.5f, float count = 0, int subject = 280, int after = 34)
        => new MarketplaceAffixShape(0, from, Bits(per), Bits(count), Bits(10), Bits(100), new[] { 5, subject },
            new[] { new MarketplaceAffixShapeGate(0, Bits(1), after, 5) });

    [Fact]
    public void PrefabNamesNeedALetterOrDigitAndNoEdgeSpaces()
    {
        Assert.True(MarketplacePrefabNames.Current("Sword"));
        Assert.True(MarketplacePrefabNames.Current("Iron_sword-2.b c"));
        Assert.False(MarketplacePrefabNames.Current(" Sword"));
        Assert.False(MarketplacePrefabNames.Current("Sword "));
        Assert.False(MarketplacePrefabNames.Current("-_."));
        Assert.False(MarketplacePrefabNames.Current("Sword<b>"));
        // 96 characters is the longest accepted name; 97 is refused.
        Assert.True(MarketplacePrefabNames.Current(new string('a', 96)));
        Assert.False(MarketplacePrefabNames.Current(new string('a', 97)));
    }

    [Fact]
    public void AffixShapesRefuseAnyFieldOutsideItsRange()
    {
        Assert.True(MarketplaceAffixShape616Policy.Allows(10, Shape()));
        Assert.True(MarketplaceAffixShape616Policy.Allows(10, Shape(after: 40)));
        // With the other fields fixed, gate values 34 and 40 pass but 35 fails, so the accepted
        // values are not one contiguous range.
        Assert.False(MarketplaceAffixShape616Policy.Allows(10, Shape(after: 35)));
        Assert.False(MarketplaceAffixShape616Policy.Allows(10, Shape(subject: 257)));
        Assert.False(MarketplaceAffixShape616Policy.Allows(10, Shape(per: float.NaN)));
        Assert.False(MarketplaceAffixShape616Policy.Allows(10, Shape(per: 0.00001f)));
        Assert.False(MarketplaceAffixShape616Policy.Allows(10, Shape(count: 1)));
        // At 64 the baseline from of 1 is refused while from 0 passes, so the first argument
        // limits which from values are allowed.
        Assert.False(MarketplaceAffixShape616Policy.Allows(64, Shape()));
        Assert.True(MarketplaceAffixShape616Policy.Allows(64, Shape(from: 0)));
    }

    [Fact]
    public void RecipeLevelsStillAnswerAfterManyQueries()
    {
        var recipes = new MarketplaceAscension616Recipes(Array.Empty<MarketplaceAscension616Recipes.Recipe>(),
            new System.Collections.Generic.Dictionary<string, int> { ["Wood"] = 5 }, new System.Collections.Generic.Dictionary<string, int>(),
            new[] { 1, 10, 20, 30, 40, 50, 60, 70 });
        // 262144 lookups in a row must not change the answer: Wood still reports the level 5 it
        // was given.
        for (int query = 0; query < 262144; query++) recipes.TryLevel("Wood", out _);
        Assert.True(recipes.TryLevel("Wood", out int level));
        Assert.Equal(5, level);
    }
}
