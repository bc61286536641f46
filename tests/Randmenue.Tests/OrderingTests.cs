/*
 * Checks the user's own order for menu entries through EntryOrdering's static Apply and Move, and
 * the section order of a bar through BarSettings. Move and MoveSection count slots before the
 * moved item is removed and signal "nothing changed" with null or false.
 */
using System.IO;

namespace Randmenue.Tests;

/// <summary>Own entry order and band order (jobs 2 and 6).</summary>
public sealed class OrderingTests
{
    private static readonly string[] Entries = [Path.Combine("menu", "A.lnk"), Path.Combine("menu", "B.lnk"), Path.Combine("menu", "C.lnk")];

    [Fact]
    public void ApplyFollowsTheSavedNamesAndAppendsNewEntriesInTheirOrder()
    {
        var neu = Path.Combine("menu", "Neu.lnk");
        // Names match without regard to case, the first occurrence counts, and B has no saved place.
        var ordered = EntryOrdering.Apply([Entries[0], neu, Entries[1], Entries[2]], ["c.LNK", "", "A.lnk", "C.lnk"]);
        Assert.Equal([Entries[2], Entries[0], neu, Entries[1]], ordered);
    }

    [Theory]
    [InlineData(2, 0, new[] { "C.lnk", "A.lnk", "B.lnk" })]
    [InlineData(0, 3, new[] { "B.lnk", "C.lnk", "A.lnk" })]
    [InlineData(2, 99, null)]
    [InlineData(1, 1, null)]
    public void MoveCountsSlotsBeforeRemovalAndReportsNoChangeAsNull(int entry, int slot, string[]? expected)
    {
        Assert.Equal(expected, EntryOrdering.Move(Entries, Entries[entry], slot));
    }

    [Fact]
    public void MoveOfAnUnknownEntryChangesNothing()
    {
        Assert.Null(EntryOrdering.Move(Entries, Path.Combine("menu", "Fremd.lnk"), 0));
    }

    private static BarSettings Bar() => new()
    {
        Folder = "menu",
        Sections = { new() { Folder = "A" }, new() { Folder = "B" } },
        SectionOrder = ["B", "$primary", "X", "b"]
    };

    [Fact]
    public void SectionOrderDropsUnknownKeysAndAppendsSectionsItLacks()
    {
        Assert.Equal(["B", "$primary", "A"], Bar().OrderedSectionKeys());
    }

    [Theory]
    [InlineData("A", 0, new[] { "A", "B", "$primary" })]
    [InlineData("B", 3, new[] { "$primary", "A", "B" })]
    public void MoveSectionUsesTheInsertionSlot(string key, int slot, string[] expected)
    {
        var bar = Bar();
        Assert.True(bar.MoveSection(key, slot));
        Assert.Equal(expected, bar.OrderedSectionKeys());
    }

    [Theory]
    [InlineData("$primary", 1)]
    [InlineData("$primary", 2)]
    [InlineData("unbekannt", 0)]
    public void MoveSectionToItsOwnSlotOrOfAnUnknownKeyLeavesTheOrder(string key, int slot)
    {
        var bar = Bar();
        Assert.False(bar.MoveSection(key, slot));
        Assert.Equal(["B", "$primary", "X", "b"], bar.SectionOrder);
    }
}
