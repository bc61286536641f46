/*
 * Holds the shared constants, command-line parsing, path resolution and JSON record shapes for a
 * per-user installer. Options.Parse turns the arguments into flags and values. SetupPaths then
 * picks either the real desktop, Start-menu, profile and registry locations or, when a sandbox
 * root is given, a private folder tree and registry subtree derived from a hash of that root.
 * InstallManifest lists the files, shortcuts and startup choice an install owns. Journal, with
 * FileChange and RegSnapshot, records whether files and registry keys existed beforehand and what
 * values they held.
 */
#pragma warning disable IL3050
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Randmenue.Setup;

internal static class Product
{
    internal const string Id = "DCC66BAA-B67E-447E-9D8A-5359B796916A";
    internal const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Randmenue";
    internal const string LegacyKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{DCC66BAA-B67E-447E-9D8A-5359B796916A}_is1";
    internal const string StartupKey =
        @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ManifestName = "randmenue-install.json";
    internal const string SetupName = "Randmenue.Setup.exe";
    internal static string Version => System.Reflection.Assembly
        .GetExecutingAssembly().GetName().Version!.ToString(3);
    /// <summary>
    /// Case-insensitive property matching lets JSON be read back regardless of how its property
    /// names are cased.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}

internal sealed class Options
{
    internal bool Uninstall, Silent, Worker, ResetSettings;
    internal bool Desktop, Startup;
    /// <summary>
    /// Null means neither the positive nor the negative flag was given, which stays distinct from
    /// an explicit true or false; Parse never sets Desktop or Startup.
    /// </summary>
    internal bool? DesktopChoice, StartupChoice;
    internal string? Directory, Sandbox, LogPath;
    internal int WaitPid, FailAfter, CrashAfter;

    internal static Options Parse(string[] args)
    {
        var options = new Options();
        // Arguments match case-insensitively, and options that take a value read the next argument
        // through Take, which advances the shared loop index i.
        for (var i = 0; i < args.Length; ++i)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--uninstall": options.Uninstall = true; break;
                case "--silent": options.Silent = true; break;
                case "--worker": options.Worker = true; break;
                case "--dir": options.Directory = Take(); break;
                case "--sandbox": options.Sandbox = Take(); break;
                case "--log": options.LogPath = Take(); break;
                // int.Parse throws on a non-numeric value, and that exception leaves Parse
                // unhandled.
                case "--wait-pid": options.WaitPid = int.Parse(Take()); break;
                case "--reset-settings": options.ResetSettings = true; break;
                case "--desktop": options.DesktopChoice = true; break;
                case "--no-desktop": options.DesktopChoice = false; break;
                case "--startup": options.StartupChoice = true; break;
                case "--no-startup": options.StartupChoice = false; break;
                // Accepted so it is not rejected as unknown, but it sets nothing.
                case "--repair": break;
                case "--fail-after": options.FailAfter = int.Parse(Take()); break;
                case "--crash-after": options.CrashAfter = int.Parse(Take()); break;
                default: throw new ArgumentException("Unbekanntes Argument: " + args[i]);
            }
            string Take()
            {
                // Pre-incrementing i makes a trailing option fail: for ["--dir"], i becomes 1,
                // which equals Length, so Take throws instead of reading past the end.
                if (++i >= args.Length)
                    throw new ArgumentException("Ein Argument fehlt.");
                return args[i];
            }
        }
        // Checked after the loop, so the sandbox requirement holds whatever order the arguments
        // come in.
        if ((options.FailAfter > 0 || options.CrashAfter > 0) && options.Sandbox == null)
            throw new ArgumentException("Fehlertests sind nur in einer Sandbox erlaubt.");
        return options;
    }
}

internal sealed class SetupPaths
{
    internal string Desktop, Programs, Profile, DefaultDirectory;
    internal string RegistryKey, LegacyKey, StartupKey, LogDirectory;
    internal bool IsSandbox;

    internal SetupPaths(Options options)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (options.Sandbox != null)
        {
            var root = Path.GetFullPath(options.Sandbox);
            // GetFullPath normalizes the root first, so two spellings of the same folder give the
            // same digest. The hash is then cut to the first 20 hex characters, giving each
            // sandbox its own registry subtree.
            var digest = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root))).Substring(0, 20);
            IsSandbox = true;
            Desktop = Path.Combine(root, "Desktop");
            Programs = Path.Combine(root, "Programs");
            Profile = Path.Combine(root, "Profile");
            DefaultDirectory = Path.Combine(root, "Application");
            LogDirectory = Path.Combine(root, "Logs");
            RegistryKey = @"Software\RandmenueSetupTests\" + digest + @"\Uninstall";
            // Appending to RegistryKey produces a sibling key ending in "UninstallLegacy" inside
            // the same sandbox subtree.
            LegacyKey = RegistryKey + "Legacy";
            StartupKey = @"Software\RandmenueSetupTests\" + digest + @"\Run";
        }
        else
        {
            Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Randmenü");
            Profile = Path.Combine(local, "Randmenue");
            DefaultDirectory = Path.Combine(local, "Programs", "Randmenue");
            LogDirectory = Path.Combine(local, "RandmenueSetup", "Logs");
            RegistryKey = Product.UninstallKey;
            LegacyKey = Product.LegacyKey;
            StartupKey = Product.StartupKey;
        }
    }
    /// <summary>
    /// A new array of four paths is built on each access: one shortcut on the desktop and three in
    /// the Programs folder.
    /// </summary>
    internal string[] ShortcutPaths => new[] {
        Path.Combine(Desktop, "Randmenü.lnk"),
        Path.Combine(Programs, "Randmenü.lnk"),
        Path.Combine(Programs, "Anleitung.lnk"),
        Path.Combine(Programs, "Randmenü deinstallieren.lnk") };
}

internal sealed record OwnedFile(string Name, string Sha256, long Size);

internal sealed class InstallManifest
{
    public string ProductId { get; set; } = Product.Id;
    public string Version { get; set; } = Product.Version;
    public string Directory { get; set; } = "";
    public bool Startup { get; set; }
    public List<OwnedFile> Files { get; set; } = [];
    public List<string> Shortcuts { get; set; } = [];
}

internal sealed record Installed(string Directory, string Version,
                                 bool Legacy, InstallManifest Manifest);

internal sealed record ProgressInfo(int Percent, string Message);

internal sealed record FileChange(string Name, bool Existed, bool Shortcut = false);

internal sealed record RegValue(string Name, int Kind, string Text, string[]? Strings = null);

/// <summary>
/// Existed separates a key that was absent from one that existed with no values.
/// </summary>
internal sealed record RegSnapshot(string Key, bool Existed, List<RegValue> Values);

internal sealed class Journal
{
    public string ProductId { get; set; } = Product.Id;
    public string Target { get; set; } = "";
    public List<FileChange> Files { get; set; } = [];
    public List<RegSnapshot> Registry { get; set; } = [];
    /// <summary>
    /// Defaults to false, so a journal only reads as completed once this is set explicitly.
    /// </summary>
    public bool Completed { get; set; }
    public RegValue? Startup { get; set; }
}
