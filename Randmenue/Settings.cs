/*
 * Persists the app configuration: app-wide settings hold a list of docked bars, each with a
 * primary area plus per-folder sections, and the store reads and writes them as indented JSON.
 * Load tries the main file and then its .bak copy, drops bars and sections without a folder,
 * clamps sizes, normalizes titles, icons and positions, and gives every bar the one app-wide skin.
 * Save writes a .tmp file and swaps it in, keeping the previous file as .bak, which is the
 * fallback Load reads next. OrderedSectionKeys defines the section order that both MoveSection and
 * Load rely on.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Randmenue;

/// <summary>
/// Sektionsspezifische Bildschirmgeometrie. Die Größe bestimmt jeweils die innen liegende Kante eines
/// Bandes: links bzw. rechts seine Breite, oben bzw. unten seine Höhe.
/// </summary>
public sealed class FolderSectionSettings
{
    /// <summary>Langer Windows-Pfad des Standardordners.</summary>
    public string Folder { get; set; } = "";

    /// <summary>Geschlossene Sektionsgröße in virtuellen Bildschirmpixeln.</summary>
    public double Extent { get; set; }

    /// <summary>Geöffnete Sektionsgröße in virtuellen Bildschirmpixeln.</summary>
    public double ExpandedExtent { get; set; } = 220;

    /// <summary>
    /// Load resets values outside the EntryDisplay enum to EntryDisplay.Default.
    /// </summary>
    public EntryDisplay Display { get; set; }

    /// <summary>Pixel; 0 übernimmt die Geometrie des Hauptbands.</summary>
    public int IconSize { get; set; }

    /// <summary>
    /// Load clamps this to 8..24, so the default of 13 survives unchanged.
    /// </summary>
    public int FontSize { get; set; } = 13;

    /// <summary>true hält die Breite oder Höhe an sichtbaren Eintragsnamen ausgerichtet.</summary>
    public bool AutoFit { get; set; } = true;

    /// <summary>Optionale Sektionsbeschriftung; null übernimmt den Ordnernamen.</summary>
    public string Title { get; set; }

    /// <summary>Optionales Kategoriesymbol in der Sektionsüberschrift.</summary>
    public string HeadingIcon { get; set; }

    /// <summary>Aktuelle Laufwerksbuchstaben in bereichsübergreifender Reihenfolge für den Formfaktor der Sektion.</summary>
    public List<string> DriveOrder { get; set; } = new();

    /// <summary>Sichtbare Namen in benutzerdefinierter Reihenfolge; leer = Explorer-Standard.</summary>
    public List<string> ItemOrder { get; set; } = new();

    /// <summary>Bildschirmgeometrie je sichtbarem Bandeintrag im virtuellen Desktop.</summary>
    public Dictionary<string, DesktopPosition> DesktopPositions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Konfiguration eines Docking-Bandes. Arbeitsbereichsdaten liegen getrennt pro Haltepunkt.</summary>
public sealed class BarSettings
{
    /// <summary>
    /// A GUID as 32 hex digits without dashes; Load assigns a fresh one if the stored value is
    /// blank.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Folder { get; set; } = "";
    public string Monitor { get; set; } = "";
    public DockEdge Edge { get; set; }
    public bool AutoHide { get; set; }
    public string SkinId { get; set; } = "classic";
    public bool ShowLabels { get; set; } = true;
    /// <summary>
    /// Load clamps Width to 160..MaximumWidth and Height to 120..MaximumHeight.
    /// </summary>
    public int Width { get; set; } = 240;
    public int Height { get; set; } = 200;

    /// <summary>Geschlossene Hauptbandgröße in virtuellen Bildschirmpixeln.</summary>
    public double RootExtent { get; set; } = 220;

    /// <summary>Geöffnete Hauptbandgröße in virtuellen Bildschirmpixeln.</summary>
    public double RootExpandedExtent { get; set; } = 220;

    public EntryDisplay RootDisplay { get; set; }

    /// <summary>Pixel; 0 = Skin-Standard.</summary>
    public int RootIconSize { get; set; }

    public int RootFontSize { get; set; } = 13;

    public bool RootAutoFit { get; set; } = true;
    public const int MaximumWidth = 960, MaximumHeight = 640;

    /// <summary>Optionale benutzerdefinierte Beschriftung für den Hauptbereich.</summary>
    public string RootTitle { get; set; }

    /// <summary>Optionales Kategoriesymbol im Hauptbereich.</summary>
    public string RootHeadingIcon { get; set; }

    /// <summary>Sichtbare Namen im Hauptbereich in benutzerdefinierter Reihenfolge.</summary>
    public List<string> RootItemOrder { get; set; } = new();

    /// <summary>Bildschirmgeometrie je sichtbarem Eintrag im virtuellen Desktop des Hauptbereichs.</summary>
    public Dictionary<string, DesktopPosition> RootDesktopPositions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ausgeblendete Einträge im Hauptbereich für diesen Haltepunkt.</summary>
    public List<string> HiddenEntries { get; set; } = new();

    /// <summary>Gespeicherte Sektionsgrößen nach Ordnerpfad.</summary>
    public List<FolderSectionSettings> Sections { get; set; } = new();

    /// <summary>$primary und Ordnerpfade in angezeigter Reihenfolge.</summary>
    public List<string> SectionOrder { get; set; } = new();

    /// <summary>
    /// Key standing for the root area in SectionOrder; OrderedSectionKeys always puts it first in
    /// the configured list.
    /// </summary>
    public const string PrimarySection = "$primary";
    public const string ComputerSection = "::computer";
    public const string NetworkSection = "::network";

    /// <summary>Stabile Anzeigereihenfolge.</summary>
    public List<string> OrderedSectionKeys()
    {
        // The configured keys are the primary key followed by each section's folder, in Sections
        // order.
        List<string> configured = new[] { PrimarySection }
            .Concat(Sections.Select(s => s.Folder)).ToList();
        // Case-insensitive set used to drop stale keys, such as folders of removed sections, from
        // SectionOrder.
        HashSet<string> known = configured.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Saved order comes first and then anything missing is appended; e.g. SectionOrder [B,
        // gone, $primary] with sections A, B gives [B, $primary, A]. A null SectionOrder yields
        // the configured order, and case-insensitive Distinct keeps the first spelling seen.
        return (SectionOrder ?? new()).Where(known.Contains)
            .Concat(configured).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Verschiebt eine Sektion an einen stabilen Einfügeplatz.</summary>
    public bool MoveSection(string key, int insertionSlot)
    {
        List<string> ordered = OrderedSectionKeys();
        int source = ordered.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        if (source < 0)
            return false;
        // insertionSlot names a gap between entries (0..Count), so removing the entry from above
        // that gap shifts the target back by one.
        int target = Math.Clamp(insertionSlot, 0, ordered.Count);
        if (target > source)
            target--;
        // E.g. in [P, A, B], moving P to slot 2 gives target 1 and [A, P, B], while slots 0 and 1
        // leave P in place and return false without touching SectionOrder.
        if (target == source)
            return false;
        ordered.RemoveAt(source);
        ordered.Insert(target, key);
        SectionOrder = ordered;
        return true;
    }

    /// <summary>
    /// NaN and infinities become 0; finite values are held to 0..32768, so negatives become 0.
    /// </summary>
    public static double ClampExtent(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 32768) : 0;
    /// <summary>
    /// 0 is kept as the "use default size" value; anything else is held to 12..64, e.g. 5 becomes
    /// 12 and 100 becomes 64.
    /// </summary>
    public static int ClampIconSize(int value) => value == 0 ? 0 : Math.Clamp(value, 12, 64);
    public static int ClampFontSize(int value) => Math.Clamp(value, 8, 24);
    public static string NormalizeTitle(string value)
    {
        // Blank titles become null, which makes the folder name or default label apply.
        if (string.IsNullOrWhiteSpace(value)) return null;
        string text = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks turn into spaces so the title stays on one line, and the text is cut to at
        // most 120 characters.
        return text[..Math.Min(120, text.Length)];
    }
}

/// <summary>Anwendungsweite UI-Einstellungen.</summary>
public sealed class Settings
{
    public string SkinId { get; set; }
    public bool WelcomeSeen { get; set; }

    /// <summary>Ein auf den sichtbaren Bildschirmrand gezogenes Randmenü übernimmt diese Stelle direkt.</summary>
    public bool DirectEdgeDrop { get; set; } = true;

    public List<BarSettings> Bars { get; set; } = new();
}

/// <summary>
/// Lädt und speichert die gemeinsame Konfiguration unter %LOCALAPPDATA%\Randmenue\settings.json.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Enums are written by name, but the converter still accepts numbers on read, which is why
    /// Load checks Enum.IsDefined afterwards.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Randmenue");

    public string Root { get; }
    public string FilePath => Path.Combine(Root, "settings.json");

    /// <summary>
    /// A null root selects DefaultRoot; any other root moves settings.json and its .bak and .tmp
    /// siblings together.
    /// </summary>
    public SettingsStore(string root = null) => Root = root ?? DefaultRoot;

    public Settings Load()
    {
        // The main file is tried first, then the backup Save leaves behind; if neither exists or
        // parses, a fresh Settings with defaults is returned.
        foreach (string candidate in new[] { FilePath, FilePath + ".bak" })
        {
            if (!File.Exists(candidate))
                continue;
            try
            {
                // A JSON literal null deserializes to null, so it is turned into
                // InvalidDataException to fall through to the backup.
                Settings result = JsonSerializer.Deserialize<Settings>(File.ReadAllText(candidate), JsonOptions)
                                  ?? throw new InvalidDataException();
                result.Bars ??= new();
                result.Bars = result.Bars.Where(b => b != null && !string.IsNullOrWhiteSpace(b.Folder)).ToList();
                // The app-wide skin is the stored SkinId, else the first bar skin that the catalog
                // does not resolve to classic, else classic, always taken as the Id the catalog
                // returns.
                result.SkinId = SkinCatalog.Get(result.SkinId ?? result.Bars.Select(b => b.SkinId).FirstOrDefault(id => SkinCatalog.Get(id).Id != "classic") ?? "classic").Id;
                foreach (BarSettings bar in result.Bars)
                {
                    bar.SkinId = result.SkinId;
                    bar.Width = Math.Clamp(bar.Width, 160, BarSettings.MaximumWidth);
                    bar.Height = Math.Clamp(bar.Height, 120, BarSettings.MaximumHeight);
                    bar.RootExtent = BarSettings.ClampExtent(bar.RootExtent);
                    bar.RootTitle = BarSettings.NormalizeTitle(bar.RootTitle);
                    bar.RootHeadingIcon = CategoryIcons.Normalize(bar.RootHeadingIcon);
                    bar.RootItemOrder ??= new();
                    bar.RootDesktopPositions = DesktopPanel.Normalize(bar.RootDesktopPositions);
                    bar.HiddenEntries ??= new();
                    bar.RootIconSize = BarSettings.ClampIconSize(bar.RootIconSize);
                    bar.RootFontSize = BarSettings.ClampFontSize(bar.RootFontSize);
                    bar.RootExpandedExtent = BarSettings.ClampExtent(bar.RootExpandedExtent);
                    // An expanded size that clamped to 0 (negative, NaN or missing) falls back to
                    // 220, whereas the closed size may stay 0.
                    if (bar.RootExpandedExtent == 0)
                        bar.RootExpandedExtent = 220;
                    bar.Sections ??= new();
                    // DistinctBy keeps only the first section per folder, compared
                    // case-insensitively, so later duplicates are lost.
                    bar.Sections = bar.Sections.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Folder))
                        .DistinctBy(s => s.Folder, StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (FolderSectionSettings section in bar.Sections)
                    {
                        section.Extent = BarSettings.ClampExtent(section.Extent);
                        section.Title = BarSettings.NormalizeTitle(section.Title);
                        section.HeadingIcon = CategoryIcons.Normalize(section.HeadingIcon);
                        section.ItemOrder ??= new();
                        section.DesktopPositions = DesktopPanel.Normalize(section.DesktopPositions);
                        section.DriveOrder ??= new();
                        section.IconSize = BarSettings.ClampIconSize(section.IconSize);
                        section.FontSize = BarSettings.ClampFontSize(section.FontSize);
                        section.ExpandedExtent = BarSettings.ClampExtent(section.ExpandedExtent);
                        if (section.ExpandedExtent == 0) section.ExpandedExtent = 220;
                        // Numeric values outside the enum, which the string converter still
                        // accepts, revert to Default.
                        if (!Enum.IsDefined(typeof(EntryDisplay), section.Display))
                            section.Display = EntryDisplay.Default;
                    }
                    if (!Enum.IsDefined(typeof(EntryDisplay), bar.RootDisplay))
                        bar.RootDisplay = EntryDisplay.Default;
                    // Runs after sections are cleaned, so the rewritten SectionOrder holds only
                    // keys that still exist, with every section present.
                    bar.SectionOrder = bar.OrderedSectionKeys();
                    if (!Enum.IsDefined(typeof(DockEdge), bar.Edge))
                        bar.Edge = DockEdge.Left;
                    if (string.IsNullOrWhiteSpace(bar.Id))
                        bar.Id = Guid.NewGuid().ToString("N");
                }
                return result;
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
            {
                // Read, parse and access failures move on to the next candidate; any other
                // exception type propagates out of Load.
                continue;
            }
        }
        return new Settings();
    }

    public void Save(Settings settings)
    {
        Directory.CreateDirectory(Root);
        // Writing to a temporary file first means a failed serialization or write never truncates
        // the current settings.json.
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOptions));
        // File.Replace swaps the new file in and keeps the old one as .bak, ignoring metadata
        // errors; on the first save there is no target to replace, so a plain move is used.
        if (File.Exists(FilePath))
            File.Replace(temp, FilePath, FilePath + ".bak", true);
        else
            File.Move(temp, FilePath);
    }
}
