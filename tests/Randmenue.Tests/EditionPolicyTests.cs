/*
 * Pins the free and Pro edition limits by calling the static EditionPolicy checks with the Pro
 * flag false and then true, and comparing each answer with a fixed expected value.
 */
using Randmenue.Licensing;

namespace Randmenue.Tests;

/// <summary>What the free edition allows and what Pro adds (job 14).</summary>
public sealed class EditionPolicyTests
{
    /// <summary>
    /// The free case expects the two "::" keys hidden and only the first two plain keys kept after
    /// "$primary", while Pro returns all six keys in their given order.
    /// </summary>
    private static readonly string[] Keys = ["$primary", "::computer", "a", "::network", "b", "c"];

    [Fact]
    public void FreeEditionHasOneBarClassicSkinAndTwoFolderSectionsBesideThePrimary()
    {
        Assert.Equal(1, EditionPolicy.MaximumBars(false));
        Assert.Equal("classic", EditionPolicy.EffectiveSkin("rpg", false));
        Assert.Equal(["$primary", "a", "b"], EditionPolicy.VisibleSections(Keys, false));
        // A list holding "$primary", one plain key and both "::" keys may still take a folder, but
        // "$primary" with two plain keys may not, so "::" keys do not count toward the free limit.
        Assert.True(EditionPolicy.CanAddFolder(["$primary", "a", "::computer", "::network"], false));
        Assert.False(EditionPolicy.CanAddFolder(["$primary", "a", "b"], false));
    }

    [Fact]
    public void ProHasFourBarsItsSkinAndEverySection()
    {
        Assert.Equal(4, EditionPolicy.MaximumBars(true));
        Assert.Equal("rpg", EditionPolicy.EffectiveSkin("rpg", true));
        Assert.Equal(Keys, EditionPolicy.VisibleSections(Keys, true));
        Assert.True(EditionPolicy.CanAddFolder(["$primary", "a", "b", "c"], true));
    }
}
