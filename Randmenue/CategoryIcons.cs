/*
 * Holds the catalog of built-in category icons as path markup in a 24 by 24 coordinate space, plus
 * helpers that turn an id into a scaled WPF element. Id is the key callers store and pass around,
 * while Name is the German label used for tooltips and automation names. Create throws for ids
 * that are not in the catalog, so stored ids can be passed through Normalize first to map unknown
 * values to null.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Randmenue;

internal sealed record CategoryIcon(string Id, string Name, string Path);

internal static class CategoryIcons
{
    /// <summary>
    /// List order is the display order of the editor's icon grid. Ids need to be distinct because
    /// lookups take the first match. Each Path string is WPF path markup that Geometry.Parse reads,
    /// with coordinates drawn for a 24 by 24 canvas.
    /// </summary>
    internal static readonly IReadOnlyList<CategoryIcon> All =
    [
        new("folder", "Ordner", "M3,7 V5 H10 L12,7 H21 V20 H3 Z M3,9 H21"),
        new("star", "Favoriten", "M12,2 L15,8.5 L22,9.5 L17,14.5 L18,22 L12,18.5 L6,22 L7,14.5 L2,9.5 L9,8.5 Z"),
        new("heart", "Herz",
            "M12,21 C9,18 2,13 2,8 C2,2 9,1 12,6 C15,1 22,2 22,8 C22,13 15,18 12,21 Z"),
        new("home", "Zuhause", "M2,11 L12,3 L22,11 M5,9 V21 H10 V15 H14 V21 H19 V9"),
        new("work", "Arbeit",
            "M8,7 V3 H16 V7 M3,7 H21 V21 H3 Z M3,12 L12,15 L21,12 M10,14 V17 H14 V14"),
        new("game", "Spiele",
            "M7,7 H17 C21,7 24,19 20,20 L15,16 H9 L4,20 C0,19 3,7 7,7 Z M6,10 V15 M3.5,12.5 H8.5 M16,11 H16.2 M19,14 H19.2"),
        new("music", "Musik",
            "M9,17 V5 L21,2 V14 M9,8 L21,5 M9,17 C9,13 2,14 2,18 C2,22 9,21 9,17 Z M21,14 C21,10 14,11 14,15 C14,19 21,18 21,14 Z"),
        new("video", "Videos", "M3,3 H21 V21 H3 Z M7,3 V21 M17,3 V21 M3,8 H7 M3,16 H7 M17,8 H21 M17,16 H21 M10,8 L15,12 L10,16 Z"),
        new("image", "Bilder",
            "M3,3 H21 V21 H3 Z M3,17 L8,12 L12,16 L16,11 L21,17 M7,7 A1.5,1.5 0 1 0 10,7 A1.5,1.5 0 1 0 7,7"),
        new("camera", "Kamera", "M3,7 H7 L9,4 H15 L17,7 H21 V21 H3 Z M8,14 A4,4 0 1 0 16,14 A4,4 0 1 0 8,14"),
        new("book", "Lesen",
            "M12,5 C8,2 4,3 2,4 V21 C6,19 9,19 12,22 C15,19 18,19 22,21 V4 C18,2 15,3 12,5 Z M12,5 V22 M5,8 L9,9 M15,9 L19,8 M5,13 L9,14 M15,14 L19,13"),
        new("document", "Dokumente", "M5,2 H14 L20,8 V22 H5 Z M14,2 V8 H20 M8,12 H17 M8,16 H17 M8,19 H14"),
        new("code", "Programmieren", "M8,5 L2,12 L8,19 M16,5 L22,12 L16,19 M14,3 L10,21"),
        new("terminal", "Konsole", "M2,3 H22 V21 H2 Z M2,7 H22 M5,11 L9,14 L5,17 M12,17 H18"),
        new("settings", "Einstellungen",
            "M10,2 H14 L15,5 L18,6 L21,5 L23,9 L20,11 V14 L22,17 L19,20 L16,19 L14,21 H10 L9,18 L6,17 L3,18 L1,14 L4,12 V9 L2,6 L5,3 L8,4 Z M8,12 A4,4 0 1 0 16,12 A4,4 0 1 0 8,12"),
        new("tools", "Werkzeuge", "M15,3 L13,7 L17,11 L21,9 C23,15 17,18 13,14 L6,21 L2,17 L10,10 C6,5 10,1 15,3 Z"),
        new("cloud", "Cloud", "M6,19 C0,19 0,10 6,9 C6,1 17,1 18,9 C25,9 25,19 18,19 Z"),
        new("server", "Server",
            "M3,3 H21 V10 H3 Z M3,14 H21 V21 H3 Z M6,6.5 H6.2 M6,17.5 H6.2 M11,6.5 H18 M11,17.5 H18"),
        new("network", "Netzwerk",
            "M8,2 H16 V8 H8 Z M2,16 H8 V22 H2 Z M16,16 H22 V22 H16 Z M12,8 V12 M5,16 V12 H19 V16 M12,12 V17 M9,17 H15 V22 H9 Z"),
        new("drive", "Laufwerk", "M5,3 H19 L22,15 V21 H2 V15 Z M2,15 H22 M5,18 H5.2 M17,18 H19"),
        new("usb", "USB", "M9,2 H15 V8 H18 V22 H6 V8 H9 Z M9,5 H15 M9,8 H15 M10,12 H14 V18 H10 Z"),
        new("globe", "Internet",
            "M2,12 A10,10 0 1 0 22,12 A10,10 0 1 0 2,12 M12,2 C6,8 6,16 12,22 C18,16 18,8 12,2 M3,8 H21 M2,15 H22"),
        new("download", "Downloads", "M12,2 V16 M6,10 L12,16 L18,10 M3,16 V22 H21 V16"),
        new("upload", "Hochladen", "M12,17 V3 M6,9 L12,3 L18,9 M3,16 V22 H21 V16"),
        new("shopping", "Einkaufen", "M3,7 H21 L19,22 H5 Z M8,8 V6 C8,0 16,0 16,6 V8"),
        new("calendar", "Kalender",
            "M3,5 H21 V22 H3 Z M3,10 H21 M7,2 V7 M17,2 V7 M7,14 H9 M12,14 H14 M17,14 H18 M7,18 H9 M12,18 H14"),
        new("mail", "E-Mail", "M2,4 H22 V20 H2 Z M2,5 L12,13 L22,5 M2,20 L9,11 M22,20 L15,11"),
        new("chat", "Nachrichten", "M2,3 H22 V17 H10 L4,22 V17 H2 Z M6,8 H18 M6,12 H14"),
        new("bolt", "Schnellzugriff", "M13,2 L3,14 H11 L9,23 L21,9 H13 Z"),
        new("shield", "Sicherheit",
            "M12,2 L21,6 V12 C21,17 16,21 12,23 C8,21 3,17 3,12 V6 Z M7,12 L11,16 L17,9")
    ];

    /// <summary>
    /// Returns the id unchanged when some icon has it, and null otherwise; a null input also yields
    /// null because no Id is null.
    /// </summary>
    internal static string? Normalize(string? id)
    {
        return All.Any(icon => icon.Id == id) ? id : null;
    }

    internal static FrameworkElement Create(string id, Brush color, double size = 20)
    {
        // First throws InvalidOperationException when no icon has this id.
        CategoryIcon icon = All.First(icon => icon.Id == id);
        // The fixed 24 by 24 canvas matches the path coordinates, and the Viewbox then scales it
        // uniformly to size. With the editor's size of 26 the factor is about 1.08, which also
        // widens the 1.7 stroke to about 1.84.
        Canvas canvas = new() { Width = 24, Height = 24 };
        // Only a stroke is set and no Fill, so closed shapes such as the star or heart render as
        // outlines with rounded ends and corners.
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(icon.Path), Stroke = color, StrokeThickness = 1.7,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
        Viewbox viewbox = new()
            { Width = size, Height = size, Child = canvas, ToolTip = icon.Name };
        // Screen readers get the icon's display name with a fixed prefix, since the Viewbox itself
        // has no text.
        AutomationProperties.SetName(viewbox, "Kategoriesymbol " + icon.Name);
        return viewbox;
    }
}
