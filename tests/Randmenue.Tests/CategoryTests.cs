/*
 * Tests creating, validating and renaming category folders, including recovery of an interrupted
 * rename, each test in a fresh folder under the temp directory that Dispose deletes. Layout builds
 * settings in which two bars refer to one category folder, so the rename tests can check that
 * every stored path is rebased. Pending writes the rename journal directly, as a crash would leave
 * it, and Recover must then finish the rename, drop it or refuse it. Renames save through a
 * SettingsStore rooted inside the test folder, so assertions read its file and check whether the
 * journal remains.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Randmenue.Tests;

/// <summary>Creating and renaming categories (jobs 4 and 5), in a temporary folder of its own.</summary>
public sealed class CategoryTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps concurrent or leftover test runs from sharing folders.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "Randmenue-tests-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsStore store;
    /// <summary>
    /// The tests expect a pending rename to be journalled under this name in the store root; its
    /// absence means nothing is pending.
    /// </summary>
    private string Journal => Path.Combine(store.Root, "pending-category-rename.json");

    /// <summary>
    /// The profile sits inside root, so Dispose also removes the settings file and any journal.
    /// </summary>
    public CategoryTests() => store = new SettingsStore(Path.Combine(root, "profile"));

    public void Dispose()
    {
        // The guard is needed because the invalid-name tests throw before anything is created,
        // leaving no root to delete.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void CreateMakesTheFolderUnderKategorienAndKeepsAnExistingOne()
    {
        // The padded name comes back trimmed, under a "Kategorien" subfolder that Create makes on
        // demand.
        var created = CategoryFolders.Create(root, " Projekte ä ");
        Assert.Equal(Path.Combine(root, "Kategorien", "Projekte ä"), created);
        File.WriteAllText(Path.Combine(created, "Behalten.txt"), "unverändert");
        // A second Create with the same name must throw rather than reuse the folder, and the file
        // inside stays untouched.
        Assert.Throws<IOException>(() => CategoryFolders.Create(root, "Projekte ä"));
        Assert.Equal("unverändert", File.ReadAllText(Path.Combine(created, "Behalten.txt")));
    }

    /// <summary>
    /// The rows cover an empty name, reserved device names even with an extension or a superscript
    /// digit, a trailing dot, a parent-relative path and a control character.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("NUL.txt")]
    [InlineData("LPT1")]
    [InlineData("COM²")]
    [InlineData("Projekt.")]
    [InlineData("../außerhalb")]
    [InlineData("Tab\tName")]
    public void InvalidNamesAreRefusedBeforeAnyFolderIsMade(string name)
    {
        Assert.Throws<ArgumentException>(() => CategoryFolders.Create(root, name));
        // Not even the "Kategorien" parent may exist, which shows validation runs before any
        // directory is made.
        Assert.False(Directory.Exists(Path.Combine(root, "Kategorien")));
    }

    [Fact]
    public void NamesUpToEightyCharactersAndNonReservedDeviceLookalikesPass()
    {
        // The limit is inclusive: 81 characters fail and 80 pass, while COM0 and Console are not
        // treated as reserved.
        Assert.Throws<ArgumentException>(() => CategoryFolders.ValidateName(new string('x', 81)));
        Assert.Equal(80, CategoryFolders.ValidateName(new string('x', 80)).Length);
        Assert.Equal("COM0", CategoryFolders.ValidateName("COM0"));
        Assert.Equal("Console", CategoryFolders.ValidateName("Console"));
    }

    /// <summary>A bar on the categories folder with the category as a section, and a second bar rooted in the category.</summary>
    private (string Old, string Child, BarSettings Bar, BarSettings Other, Settings Settings) Layout()
    {
        // The bar's Folder is the Kategorien folder itself, which is why "Alt" appears in
        // RootItemOrder; the "Suffix" hidden entry tests that rebasing does not match a bare text
        // prefix.
        var old = CategoryFolders.Create(root, "Alt");
        var child = Path.Combine(old, "Kind");
        Directory.CreateDirectory(child);
        File.WriteAllText(Path.Combine(child, "Original.txt"), "Nutzerdaten");
        var bar = new BarSettings
        {
            Folder = Path.GetDirectoryName(old)!, RootItemOrder = ["Alt", "Andere"],
            Sections = { new() { Folder = old, Extent = 177, HeadingIcon = "star" }, new() { Folder = child } },
            SectionOrder = [old, child, "$primary"],
            HiddenEntries = [Path.Combine(child, "Original.txt"), Path.Combine(old + "Suffix", "Fremd.txt")]
        };
        // A second bar rooted in the category checks that Execute rebases bars other than the one
        // it is given, and keeps their own titles.
        var other = new BarSettings { Folder = old, RootTitle = "Eigene Beschriftung", Sections = { new() { Folder = child } } };
        return (old, child, bar, other, new Settings { Bars = { bar, other } });
    }

    [Fact]
    public void RenameMovesTheFolderAndRebasesEveryStoredPath()
    {
        var (old, _, bar, other, settings) = Layout();
        // The last argument becomes the renamed section's heading icon, replacing "star".
        var renamed = CategoryRename.Execute(settings, store, bar, old, "Neu", "camera");

        Assert.Equal(Path.Combine(Path.GetDirectoryName(old)!, "Neu"), renamed);
        Assert.False(Directory.Exists(old));
        Assert.Equal("Nutzerdaten", File.ReadAllText(Path.Combine(renamed, "Kind", "Original.txt")));
        Assert.Equal([renamed, Path.Combine(renamed, "Kind")], bar.Sections.Select(s => s.Folder));
        Assert.Equal([renamed, Path.Combine(renamed, "Kind"), "$primary"], bar.SectionOrder);
        Assert.Equal(["Neu", "Andere"], bar.RootItemOrder);
        // A path that only shares the folder's name as a text prefix stays as it was.
        Assert.Equal([Path.Combine(renamed, "Kind", "Original.txt"), Path.Combine(old + "Suffix", "Fremd.txt")], bar.HiddenEntries);
        // The section's Title becomes the new name, while Extent 177 carries over unchanged.
        Assert.Equal(("Neu", "camera", 177d), (bar.Sections[0].Title, bar.Sections[0].HeadingIcon, bar.Sections[0].Extent));
        Assert.Equal((renamed, Path.Combine(renamed, "Kind"), "Eigene Beschriftung"), (other.Folder, other.Sections[0].Folder, other.RootTitle));
        // The string-enum converter lets enum values stored by name in the settings file parse.
        var saved = JsonSerializer.Deserialize<Settings>(File.ReadAllText(store.FilePath),
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
        Assert.Equal(renamed, saved.Bars[0].Sections[0].Folder);
        Assert.False(File.Exists(Journal));
    }

    /// <summary>Writes a journal as an interrupted rename leaves it.</summary>
    private void Pending(CategoryRename.Intent intent)
    {
        Directory.CreateDirectory(store.Root);
        File.WriteAllText(Journal, JsonSerializer.Serialize(intent));
    }

    [Theory]
    [InlineData(true)]   // the name is taken
    [InlineData(false)]  // an earlier rename is still pending
    public void ATakenNameOrAPendingJournalChangesNothing(bool taken)
    {
        var (old, _, bar, _, settings) = Layout();
        var parent = Path.GetDirectoryName(old)!;
        // An unrelated journal for X to Y is enough to block this rename, even though the name
        // "Belegt" is free.
        if (taken) Directory.CreateDirectory(Path.Combine(parent, "Belegt"));
        else Pending(new(Path.Combine(parent, "X"), Path.Combine(parent, "Y"), Path.Combine(parent, ".randmenue-rename-x"), bar.Id, "$primary", "Y", "folder"));
        Assert.Throws<IOException>(() => CategoryRename.Execute(settings, store, bar, old, "Belegt", "heart"));
        // The old folder is still there in both rows; "Belegt" exists only where the test made it.
        Assert.Equal((true, taken), (Directory.Exists(old), Directory.Exists(Path.Combine(parent, "Belegt"))));
        Assert.Equal((old, "star", null), (bar.Sections[0].Folder, bar.Sections[0].HeadingIcon, bar.Sections[0].Title));
        // The blocking journal is left in place, and a refused taken name writes none.
        Assert.Equal(!taken, File.Exists(Journal));
    }

    [Fact]
    public void AFailingSavePutsFolderAndSettingsBackAndLeavesNoJournal()
    {
        var (old, child, bar, other, settings) = Layout();
        // The optional last argument replaces the save; throwing from it forces a rollback after
        // the folder has already moved.
        Assert.Throws<IOException>(() => CategoryRename.Execute(settings, store, bar, old, "Rückgängig", "heart",
            _ => throw new IOException("Speichern fehlgeschlagen")));
        Assert.True(Directory.Exists(old));
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(old)!, "Rückgängig")));
        Assert.Equal((old, "star", null), (bar.Sections[0].Folder, bar.Sections[0].HeadingIcon, bar.Sections[0].Title));
        Assert.Equal([old, child, "$primary"], bar.SectionOrder);
        Assert.Equal(old, other.Folder);
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public void RecoverFinishesARenameWhoseFolderMovedBeforeTheSave()
    {
        var (old, _, bar, other, settings) = Layout();
        var parent = Path.GetDirectoryName(old)!;
        var destination = Path.Combine(parent, "Wiederhergestellt");
        Pending(new(old, destination, Path.Combine(parent, ".randmenue-rename-test"), bar.Id, old, "Wiederhergestellt", "folder"));
        // The folder is moved by hand, as if the rename crashed after the move but before the
        // settings were saved.
        Directory.Move(old, destination);

        CategoryRename.Recover(settings, store);

        Assert.Equal((destination, "Wiederhergestellt", "folder"), (bar.Sections[0].Folder, bar.Sections[0].Title, bar.Sections[0].HeadingIcon));
        Assert.Equal(destination, other.Folder);
        // The destination is JSON-encoded so that escaped backslashes match the saved text.
        Assert.Contains(JsonSerializer.Serialize(destination), File.ReadAllText(store.FilePath));
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public void RecoverDropsTheJournalOfARenameThatNeverMovedTheFolder()
    {
        var (old, _, bar, _, settings) = Layout();
        var parent = Path.GetDirectoryName(old)!;
        // The folder never left its place, so Recover only discards the journal and writes no
        // settings file.
        Pending(new(old, Path.Combine(parent, "Neu"), Path.Combine(parent, ".randmenue-rename-test"), bar.Id, old, "Neu", null!));

        CategoryRename.Recover(settings, store);

        Assert.Equal(old, bar.Sections[0].Folder);
        Assert.False(File.Exists(store.FilePath));
        Assert.False(File.Exists(Journal));
    }

    /// <summary>
    /// The folder waits under its temporary name, which Recover would move on to the destination;
    /// a destination outside the parent or not named by the title is refused first.
    /// </summary>
    [Theory]
    [InlineData(false, "Woanders", "Woanders")]
    [InlineData(true, "Neu", "Anders")]
    public void RecoverRefusesAJournalThatPointsElsewhereAndMovesNothing(bool inParent, string name, string title)
    {
        var (old, _, bar, _, settings) = Layout();
        var parent = Path.GetDirectoryName(old)!;
        // The first row puts the destination outside the parent; the second keeps it in the parent
        // but under a name that differs from the journal's title.
        var destination = Path.Combine(inParent ? parent : root, name);
        var temporary = Path.Combine(parent, ".randmenue-rename-test");
        // The folder waits under its temporary name, the state Recover would otherwise complete.
        Directory.Move(old, temporary);
        Pending(new(old, destination, temporary, bar.Id, old, title, "folder"));

        Assert.Throws<IOException>(() => CategoryRename.Recover(settings, store));

        // After the refusal nothing has moved, and the journal is kept so the pending state stays
        // visible.
        Assert.Equal((true, false), (Directory.Exists(temporary), Directory.Exists(destination)));
        Assert.Equal((old, null), (bar.Sections[0].Folder, bar.Sections[0].Title));
        Assert.False(File.Exists(store.FilePath));
        Assert.True(File.Exists(Journal));
    }
}
