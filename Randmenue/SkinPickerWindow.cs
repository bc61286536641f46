/*
 * Builds a window of clickable tiles, one for each entry of SkinCatalog.All in menu order, and
 * passes the clicked skin's id to the choose callback before closing. Each tile draws its preview
 * from a separate resource dictionary that SkinCatalog.Apply fills, so a skin's colours never
 * reach the window's own resources. The window itself looks up Surface, Ink, Muted, Accent and
 * Line with FindResource. The current skin is marked by its border colour, a check in its label
 * and its automation name.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Randmenue;

/// <summary>
/// Gallery of all skins, each with a preview of its artwork (classic with its colours) and its
/// name; the current one is marked, and a click chooses a skin and closes.
/// </summary>
sealed class SkinPickerWindow : Window
{
    internal SkinPickerWindow(string currentId, Action<string> choose)
    {
        Title = "Randmenü · Skins";
        Width = 780; Height = 640; MinWidth = 420; MinHeight = 320;
        // Capping MaxHeight at the work area keeps the 640-pixel default height within the usable
        // screen on small displays; the ScrollViewer takes the overflow.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The handler runs on SourceInitialized because the window has a native handle from that
        // point on.
        SourceInitialized += (_, _) => Native.DarkCaption(this);
        // The app's own chrome, not a skin's, so the gallery stays readable whatever the bars wear.
        Background = (Brush)FindResource("Surface");
        Foreground = (Brush)FindResource("Ink");
        // Resolving through Get turns a null or unknown id into classic, so exactly one tile is
        // marked even when the stored id is stale.
        var current = SkinCatalog.Get(currentId).Id;

        var content = new DockPanel { Margin = new Thickness(22) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Skin wählen", FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        header.Children.Add(new TextBlock
        {
            Text = "Der Skin gilt für alle Leisten. Ein Klick übernimmt ihn.",
            Foreground = (Brush)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
        });
        // The header is docked top and the button bottom, and the ScrollViewer is added last
        // without a dock, so it fills the space between them.
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);
        // IsCancel lets Escape close the window through this button's Click.
        var close = new Button { Content = "Schließen", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        content.Children.Add(close);

        var tiles = new WrapPanel();
        foreach (var skin in SkinCatalog.All)
        {
            var tile = Tile(skin, skin.Id == current);
            // choose runs before Close. Closing by any other way never calls choose, so the skin
            // stays as it was.
            tile.Click += (_, _) => { choose(skin.Id); Close(); };
            tiles.Children.Add(tile);
        }
        content.Children.Add(new ScrollViewer
        {
            Content = tiles,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = content;
    }

    Button Tile(Skin skin, bool selected)
    {
        // The skin's brushes come from a dictionary of their own, so the window keeps the app's.
        var look = new ResourceDictionary();
        // Apply fills this new dictionary, and the tile only reads from it by key. It is never
        // attached to an element, so the window's resources stay untouched.
        SkinCatalog.Apply(look, skin.Id);
        var sample = new StackPanel { Orientation = Orientation.Horizontal };
        sample.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = (Brush)look["Accent"], Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        sample.Children.Add(new TextBlock { Text = "Ordner", Foreground = (Brush)look["Ink"], FontFamily = (FontFamily)look["HeadingFont"], FontWeight = FontWeights.SemiBold });
        // Graphic skins show their artwork cropped to fill the 96-pixel preview, and classic shows
        // its Surface colour instead. The inner chip samples Raised, Line, Accent, Ink and the
        // heading font.
        var preview = new Border
        {
            Height = 96,
            CornerRadius = new CornerRadius(4),
            Background = SkinCatalog.Image(skin.Id) is { } art ? new ImageBrush(art) { Stretch = Stretch.UniformToFill } : (Brush)look["Surface"],
            Child = new Border
            {
                Background = (Brush)look["Raised"], BorderBrush = (Brush)look["Line"], BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Child = sample
            }
        };
        var tile = new StackPanel();
        tile.Children.Add(new Border
        {
            // The same thickness for all keeps the tiles aligned; only the colour marks the current skin.
            BorderThickness = new Thickness(2),
            BorderBrush = (Brush)FindResource(selected ? "Accent" : "Line"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            Child = preview
        });
        tile.Children.Add(new TextBlock
        {
            Text = selected ? "✓ " + skin.Name : skin.Name,
            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 8, 2, 0)
        });
        // Each tile takes 240 pixels of a WrapPanel row (228 plus a 12-pixel right margin), so a
        // row holds as many tiles as fit and the rest wrap when the window is resized.
        var button = new Button
        {
            Content = tile, Width = 228, Padding = new Thickness(6), Margin = new Thickness(0, 0, 12, 12),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = skin.Name
        };
        // The automation name repeats the marking for screen readers, for example "Natur ·
        // aktuell" when the nature skin is current.
        AutomationProperties.SetName(button, selected ? skin.Name + " · aktuell" : skin.Name);
        return button;
    }
}
