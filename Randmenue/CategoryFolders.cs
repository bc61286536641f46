/*
 * Validates a category name as a Windows folder name and creates the matching folder under the
 * installation's "Kategorien" directory. Create runs ValidateName first, so the folder gets the
 * trimmed name. Both report failure by throwing exceptions with German messages meant for display.
 */
using System.IO;

namespace Randmenue;

internal static class CategoryFolders
{
    internal static string ValidateName(string name)
    {
        name = name.Trim();
        // Checks run on the trimmed name: a length of 1 to 80, no invalid file-name characters, no
        // trailing dot and no control characters.
        if (name.Length == 0 || name.Length > 80 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.EndsWith('.') || name.Any(char.IsControl))
            throw new ArgumentException(
                "Bitte einen gültigen Ordnernamen mit 1 bis 80 Zeichen ohne Schrägstriche oder Sonderzeichen wie : * ? eingeben.");

        // Windows reserves device names regardless of extension, so only the part before the first
        // dot is compared, in upper case. For example, "con.txt" becomes "CON" and is rejected,
        // while "COM10" has length 5 and passes.
        string baseName = name.Split('.')[0].ToUpperInvariant();
        if (baseName is "CON" or "PRN" or "AUX" or "NUL" ||
            baseName.Length == 4 && (baseName.StartsWith("COM") || baseName.StartsWith("LPT")) && "123456789¹²³"
                .Contains(baseName[3]))
            throw new ArgumentException("Dieser Name ist in Windows reserviert. Bitte einen anderen Namen wählen.");
        return name;
    }

    internal static string Create(string installationRoot, string name)
    {
        name = ValidateName(name);
        string categories = Path.Combine(Path.GetFullPath(installationRoot), "Kategorien");
        // Refuses to proceed when an existing Kategorien directory is a reparse point.
        if (Directory.Exists(categories) &&
            (File.GetAttributes(categories) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Der Kategorienordner darf keine Verknüpfung zu einem anderen Verzeichnis sein.");
        string path = Path.Combine(categories, name);
        if (Directory.Exists(path) || File.Exists(path))
            throw new IOException("Eine Kategorie mit diesem Ordnernamen ist bereits vorhanden.");
        // CreateDirectory also creates Kategorien if it does not exist yet; the full path is
        // returned to the caller.
        Directory.CreateDirectory(path);
        return path;
    }
}
