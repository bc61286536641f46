using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Randmenue.Tests;

/// <summary>Creating and renaming categories (jobs 4 and 5), in a temporary folder of its own.</summary>
public sealed class CategoryTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "Randmenue-tests-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsStore store;
    private string Journal => Path.Combine(store.Root, "pending-category-rename.json");

    public CategoryTests() => store = new SettingsStore(Path.Combine(root, "profile"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void CreateMakesTheFolderUnderKategorienAndKeepsAnExistingOne()
    {
        var created = CategoryFolders.Create(root, " Projekte ä ");
        Assert.Equal(Path.Combine(root, "Kategorien", "Projekte ä"), created);
        File.WriteAllText(Path.Combine(created, "Behalten.txt"), "unverändert");
        Assert.Throws<IOException>(() => CategoryFolders.Create(root, "Projekte ä"));
        Assert.Equal("unverändert", File.ReadAllText(Path.Combine(created, "Behalten.txt")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("CON")]
    [InlineData("NUL.txt")]
    [InlineData("LPT1")]
    [InlineData("COM²")]
    [InlineData("Projekt.")]
    [InlineData("../außerhalb")]
    [InlineData("Tab\tName")]
    public void InvalidNamesAreRefusedBeforeAnyFolderIsMade(string name)
    {
        Assert.Throws<ArgumentException>(() => CategoryFolders.Create(root, name));
        Assert.False(Directory.Exists(Path.Combine(root, "Kategorien")));
    }

    [Fact]
    public void NamesUpToEightyCharactersAndNonReservedDeviceLookalikesPass()
    {
        Assert.Throws<ArgumentException>(() => CategoryFolders.ValidateName(new string('x', 81)));
        Assert.Equal(80, CategoryFolders.ValidateName(new string('x', 80)).Length);
        Assert.Equal("COM0", CategoryFolders.ValidateName("COM0"));
        Assert.Equal("Console", CategoryFolders.ValidateName("Console"));
    }

    /// <summary>A bar on the categories folder with the category as a section, and a second bar rooted in the category.</summary>
    private (string Old, string Child, BarSettings Bar, BarSettings Other, Settings Settings) Layout()
    {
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
        var other = new BarSettings { Folder = old, RootTitle = "Eigene Beschriftung", Sections = { new() { Folder = child } } };
        return (old, child, bar, other, new Settings { Bars = { bar, other } });
    }

    [Fact]
    public void RenameMovesTheFolderAndRebasesEveryStoredPath()
    {
        var (old, _, bar, other, settings) = Layout();
        var renamed = CategoryRename.Execute(settings, store, bar, old, "Neu", "camera");

        Assert.Equal(Path.Combine(Path.GetDirectoryName(old)!, "Neu"), renamed);
        Assert.False(Directory.Exists(old));
        Assert.Equal("Nutzerdaten", File.ReadAllText(Path.Combine(renamed, "Kind", "Original.txt")));
        Assert.Equal([renamed, Path.Combine(renamed, "Kind")], bar.Sections.Select(s => s.Folder));
        Assert.Equal([renamed, Path.Combine(renamed, "Kind"), "$primary"], bar.SectionOrder);
        Assert.Equal(["Neu", "Andere"], bar.RootItemOrder);
        // A path that only shares the folder's name as a text prefix stays as it was.
        Assert.Equal([Path.Combine(renamed, "Kind", "Original.txt"), Path.Combine(old + "Suffix", "Fremd.txt")], bar.HiddenEntries);
        Assert.Equal(("Neu", "camera", 177d), (bar.Sections[0].Title, bar.Sections[0].HeadingIcon, bar.Sections[0].Extent));
        Assert.Equal((renamed, Path.Combine(renamed, "Kind"), "Eigene Beschriftung"), (other.Folder, other.Sections[0].Folder, other.RootTitle));
        var saved = JsonSerializer.Deserialize<Settings>(File.ReadAllText(store.FilePath),
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
        Assert.Equal(renamed, saved.Bars[0].Sections[0].Folder);
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public void ATakenNameChangesNothing()
    {
        var (old, _, bar, _, settings) = Layout();
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(old)!, "Belegt"));
        Assert.Throws<IOException>(() => CategoryRename.Execute(settings, store, bar, old, "Belegt", "heart"));
        Assert.True(Directory.Exists(old));
        Assert.Equal((old, "star", null), (bar.Sections[0].Folder, bar.Sections[0].HeadingIcon, bar.Sections[0].Title));
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public void AFailingSavePutsFolderAndSettingsBackAndLeavesNoJournal()
    {
        var (old, child, bar, other, settings) = Layout();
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
        Directory.CreateDirectory(store.Root);
        File.WriteAllText(Journal, JsonSerializer.Serialize(new CategoryRename.Intent(old, destination,
            Path.Combine(parent, ".randmenue-rename-test"), bar.Id, old, "Wiederhergestellt", "folder")));
        Directory.Move(old, destination);

        CategoryRename.Recover(settings, store);

        Assert.Equal((destination, "Wiederhergestellt", "folder"), (bar.Sections[0].Folder, bar.Sections[0].Title, bar.Sections[0].HeadingIcon));
        Assert.Equal(destination, other.Folder);
        Assert.Contains(JsonSerializer.Serialize(destination), File.ReadAllText(store.FilePath));
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public void RecoverDropsTheJournalOfARenameThatNeverMovedTheFolder()
    {
        var (old, _, bar, _, settings) = Layout();
        var parent = Path.GetDirectoryName(old)!;
        Directory.CreateDirectory(store.Root);
        File.WriteAllText(Journal, JsonSerializer.Serialize(new CategoryRename.Intent(old, Path.Combine(parent, "Neu"),
            Path.Combine(parent, ".randmenue-rename-test"), bar.Id, old, "Neu", null!)));

        CategoryRename.Recover(settings, store);

        Assert.Equal(old, bar.Sections[0].Folder);
        Assert.False(File.Exists(store.FilePath));
        Assert.False(File.Exists(Journal));
    }
}
