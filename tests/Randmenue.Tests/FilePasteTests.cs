using System.IO;

namespace Randmenue.Tests;

/// <summary>The check before files are pasted into a folder (job 9).</summary>
public sealed class FilePasteTests
{
    private static readonly string Copied = Path.Combine(Path.GetTempPath(), "Randmenue-Quelle");

    [Theory]
    [InlineData("")]
    [InlineData("Unterordner")]
    public void AFolderCannotBePastedIntoItselfOrBelowItself(string below)
    {
        Assert.Throws<IOException>(() => FilePaste.Validate([Copied + "-Andere", Copied], Path.Combine(Copied, below)));
    }

    [Fact]
    public void ASiblingThatOnlySharesTheNameAsPrefixAndTheParentAreAllowed()
    {
        FilePaste.Validate([Copied], Copied + "-Ziel");
        FilePaste.Validate([Copied], Path.GetTempPath());
    }
}
