/*
 * Exercises the setup engine's logic that runs without the registry. Each test instance creates a
 * fresh temporary folder in its field initializer, and xUnit creates one instance per test, so no
 * two tests share files; Dispose removes the folder afterwards. Engine() builds an engine whose
 * sandbox and log both live under that folder, and the tests that call it rely on this to keep
 * every path they check local. The payload test reads the embedded zip and checks its manifest
 * against the actual bytes, while the other tests cover switch parsing, sandbox paths, path
 * containment, manifest ownership and target validation.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Randmenue.Setup;

namespace Randmenue.Tests;

/// <summary>
/// The installer's logic that runs without the registry: the embedded payload, the switches, the
/// sandbox paths and the engine's path and manifest checks. Each test works in its own temporary
/// folder, which also serves as the sandbox.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so folders from concurrent test runs
    /// cannot collide.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "randmenue-installer-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete also removes the sandbox, the log and any manifest or file a test
    /// wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(temp, true);

    private InstallerEngine Engine() =>
        new(new Options { Sandbox = Path.Combine(temp, "sandbox"), LogPath = Path.Combine(temp, "setup.log") });

    [Fact]
    public void EmbeddedPayloadPassesTheInstallCheck()
    {
        // A wrong resource name yields a null stream, which fails at NotNull rather than inside
        // the ZipArchive constructor.
        using var stream = typeof(InstallerEngine).Assembly.GetManifestResourceStream("Randmenue.Payload.zip");
        Assert.NotNull(stream);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        using var list = zip.GetEntry("payload-manifest.json")!.Open();
        var files = JsonSerializer.Deserialize<List<OwnedFile>>(list, Product.Json)!;
        foreach (var file in files)
        {
            // FileIn is called only for its exception: every name listed in the payload manifest
            // must resolve inside a folder; nothing is written.
            InstallerEngine.FileIn(temp, file.Name);
            using var content = new MemoryStream();
            // A listed file missing from the zip fails with its name instead of a null reference;
            // the inner using closes the entry before hashing.
            using (var entry = zip.GetEntry(file.Name)?.Open() ?? throw new Xunit.Sdk.XunitException("Fehlt im Paket: " + file.Name))
                entry.CopyTo(content);
            // Convert.ToHexString returns uppercase, so it is lowered to match the manifest's
            // lowercase hash.
            Assert.Equal(file.Sha256, Convert.ToHexString(SHA256.HashData(content.ToArray())).ToLowerInvariant());
            Assert.Equal(file.Size, content.Length);
        }
        Assert.Contains(files, f => f.Name == "Randmenue.exe");
        Assert.Contains(files, f => f.Name == "Anleitung.txt");
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--dir")]
    [InlineData("--fail-after", "1")]
    [InlineData("--crash-after", "2")]
    public void ParseRefusesInvalidArguments(params string[] args) =>
        Assert.Throws<ArgumentException>(() => Options.Parse(args));

    [Fact]
    public void ParseLeavesChoicesUnsetUnlessGiven()
    {
        // The choices are nullable: without --desktop, --no-desktop, --startup or --no-startup
        // they stay null, even under --silent.
        var none = Options.Parse(["--silent", "--dir", temp]);
        Assert.Null(none.DesktopChoice);
        Assert.Null(none.StartupChoice);
        var given = Options.Parse(["--no-desktop", "--startup"]);
        Assert.False(given.DesktopChoice);
        Assert.True(given.StartupChoice);
    }

    [Fact]
    public void SandboxPathsStayInsideAndKeysDifferPerSandbox()
    {
        var a = new SetupPaths(new Options { Sandbox = Path.Combine(temp, "a") });
        var b = new SetupPaths(new Options { Sandbox = Path.Combine(temp, "b") });
        // The trailing separator keeps StartsWith from accepting a sibling folder whose name
        // merely begins with "a".
        var inside = Path.Combine(temp, "a") + Path.DirectorySeparatorChar;
        foreach (var path in new[] { a.Desktop, a.Programs, a.Profile, a.DefaultDirectory, a.LogDirectory }.Concat(a.ShortcutPaths))
            Assert.StartsWith(inside, path);
        Assert.True(a.IsSandbox);
        // Registry keys are derived from the sandbox, so two sandboxes never share keys and
        // neither uses the real product keys.
        Assert.NotEqual(a.RegistryKey, b.RegistryKey);
        Assert.NotEqual(a.LegacyKey, b.LegacyKey);
        Assert.NotEqual(a.StartupKey, b.StartupKey);
        Assert.DoesNotContain(a.RegistryKey, new[] { Product.UninstallKey, Product.LegacyKey, Product.StartupKey });
    }

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("Randmenue.exe:stream")]
    [InlineData("../outside.txt")]
    [InlineData("../AppX/f")] // a sibling that only shares the folder's name as a prefix
    public void FileInRefusesPathsOutsideTheFolder(string relative) =>
        Assert.Throws<InvalidDataException>(() => InstallerEngine.FileIn(Path.Combine(temp, "App"), relative));

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    [InlineData(false, false, true)]
    public void ReadManifestRefusesForeignManifests(bool otherProduct, bool otherFolder, bool fileOutside)
    {
        // Each flag spoils one field; the row with all flags false is the control that must be
        // accepted.
        var manifest = new InstallManifest
        {
            ProductId = otherProduct ? Guid.NewGuid().ToString().ToUpperInvariant() : Product.Id,
            Directory = otherFolder ? Path.Combine(temp, "elsewhere") : temp,
            Files = [new OwnedFile(fileOutside ? "../Randmenue.exe" : "Randmenue.exe", "00", 1)]
        };
        // The manifest goes under Product.ManifestName in temp, the folder ReadManifest then
        // reads.
        File.WriteAllText(Path.Combine(temp, Product.ManifestName), JsonSerializer.Serialize(manifest, Product.Json));
        if (otherProduct || otherFolder || fileOutside)
            Assert.Throws<InvalidDataException>(() => Engine().ReadManifest(temp));
        else
            Assert.Equal(temp, Engine().ReadManifest(temp)!.Directory);
    }

    [Fact]
    public void ValidateTargetRefusesDriveRootForeignFolderAndAnotherFolderOnUpdate()
    {
        var engine = Engine();
        // A drive root is refused with the exact message shown to the user.
        var root = Assert.Throws<IOException>(() => engine.ValidateTarget(Path.GetPathRoot(temp)!, null));
        Assert.Equal("Bitte einen eigenen Programmordner auswählen.", root.Message);
        var target = Directory.CreateDirectory(Path.Combine(temp, "Randmenue")).FullName;
        // An empty, freshly created folder with no existing install passes without throwing.
        engine.ValidateTarget(target, null);
        // With an install recorded in another folder, a different target is refused.
        Assert.Throws<IOException>(() => engine.ValidateTarget(target, new Installed(Path.Combine(temp, "Alt"), "1.0.0", false, new InstallManifest())));
        // One foreign file makes the same folder unacceptable for a new install.
        File.WriteAllText(Path.Combine(target, "fremd.txt"), "");
        Assert.Throws<IOException>(() => engine.ValidateTarget(target, null));
    }
}
