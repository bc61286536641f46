using System.IO;

namespace Randmenue.Tests;

/// <summary>The check before files are pasted into a folder (job 9).</summary>
public sealed class FilePasteTests
{
    private static readonly string Copied = Path.Combine(Path.GetTempPath(), "Randmenue-Quelle");

    [Theory]
    [InlineData("")]
    [InlineData("Unterordner")]
    public async Task AFolderCannotBePastedIntoItselfOrBelowItself(string below)
    {
        // The refusal comes from CopyAsync itself, before any copy thread starts.
        await Assert.ThrowsAsync<IOException>(() => FilePaste.CopyAsync([Copied + "-Andere", Copied], Path.Combine(Copied, below), 0));
    }

    [Fact]
    public void ASiblingThatOnlySharesTheNameAsPrefixIsAllowed()
    {
        FilePaste.Validate([Copied], Copied + "-Ziel");
    }
}
