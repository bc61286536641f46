/*
 * Turns each skin's colour strings into frozen brushes, a heading font and replacement templates
 * for buttons, context menus, menu items and separators, and writes all of them into a resource
 * dictionary that the caller passes in. Get resolves any id to a skin and falls back to the first
 * entry, so Apply and Image accept null or stale ids without failing. Image loads a skin's PNG
 * from the assembly's embedded resources on the first request and keeps it in a static cache keyed
 * by skin id. The style builders share the brush instances that Apply creates. The menu item
 * template reuses ItemsHost and the When helpers, so its submenu popup is built the same way as
 * the context menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Randmenue;

/// <summary>
/// One skin: its id, German menu name and colours as text that ColorConverter reads. Plain data,
/// so that SettingsStore can map ids without creating WPF objects.
/// </summary>
sealed record Skin(string Id, string Name, string Ink, string Muted, string Surface, string Raised,
    string Line, string Accent, string GripFill, string DriveTrack, string DriveFace, string HeadingFont);

/// <summary>
/// The skins in menu order, and the resources and artwork they give a window. The artwork shipped
/// in skins\*.png is a blank placeholder for each graphic skin.
/// </summary>
static class SkinCatalog
{
    /// <summary>
    /// Id of the only skin without artwork. Image compares it against the id that Get has already
    /// resolved, so an unknown id also yields null.
    /// </summary>
    const string Classic = "classic";
    /// <summary>
    /// Decoded artwork per skin id, filled lazily by Image and never cleared. It lives as long as
    /// the process, so each PNG is read from the assembly at most once.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> artwork = [];

    /// <summary>Classic first (the free edition and the app's own windows), then the six graphic skins of Pro.</summary>
    public static IReadOnlyList<Skin> All { get; } =
    [
        new(Classic, "Klassisch (Windows)", "#F3F3F3", "#A8A8A8", "#202020", "#2D2D2D", "#454545", "#4CC2FF", "#5A5A5A", "#3A3A3A", "#2B2B2B", "Segoe UI"),
        new("modern", "Modern", "#EEF2FA", "#9AA6BD", "#161B26", "#222A3A", "#35405A", "#7C9CFF", "#4A5878", "#2A3346", "#1D2432", "Segoe UI Variable Display, Segoe UI"),
        new("office", "Office", "#201F1E", "#605E5C", "#F3F2F1", "#FFFFFF", "#C8C6C4", "#2B579A", "#A19F9D", "#E1DFDD", "#FFFFFF", "Calibri, Segoe UI"),
        new("gaming", "Gaming", "#F5F0FF", "#A99BC4", "#0E0B16", "#1B1429", "#3D2A5C", "#39FF88", "#6B3FA0", "#241A36", "#150F22", "Bahnschrift, Segoe UI"),
        new("rpg", "Rollenspiel", "#F4E6C8", "#C2A77E", "#2A1E14", "#3A2A1C", "#6B4E2E", "#D9A441", "#8A6A3E", "#3D2C1C", "#33251A", "Palatino Linotype, Georgia"),
        new("nature", "Natur", "#EEF5E9", "#A7BFA5", "#17231A", "#223327", "#3C5A42", "#8BC34A", "#5C7F55", "#263A2B", "#1C2B20", "Segoe UI"),
        new("space", "Weltraum", "#E8ECFF", "#9BA5CC", "#0B1020", "#151C33", "#2C3760", "#FFB347", "#4A5588", "#1C2440", "#10172B", "Bahnschrift, Segoe UI"),
    ];

    /// <summary>The skin with that id; classic for null or an unknown id.</summary>
    public static Skin Get(string? id) => All.FirstOrDefault(s => s.Id == id) ?? All[0];

    /// <summary>
    /// Puts the skin's brushes, heading font and control styles into this dictionary only, so a
    /// bar's skin never reaches the app's resources or other bars.
    /// </summary>
    public static void Apply(ResourceDictionary resources, string id)
    {
        // Get falls back to classic, so an id from old settings still fills a complete dictionary
        // instead of leaving keys missing. The six brushes kept in locals are passed on to the
        // style builders, so the styles and the named resources share the same frozen instances.
        var skin = Get(id);
        var ink = Paint(skin.Ink);
        var muted = Paint(skin.Muted);
        var surface = Paint(skin.Surface);
        var raised = Paint(skin.Raised);
        var line = Paint(skin.Line);
        var accent = Paint(skin.Accent);
        // Assigning by key replaces any earlier entry, so calling Apply again on the same
        // dictionary switches the skin in place. Elements that use DynamicResource pick up the
        // change, while StaticResource lookups keep the value they already resolved.
        resources["Ink"] = ink;
        resources["Muted"] = muted;
        resources["Surface"] = surface;
        resources["Raised"] = raised;
        resources["Line"] = line;
        resources["Accent"] = accent;
        // Unlike the six brushes above, these three feed no style built here; they are only stored
        // under their keys.
        resources["GripFill"] = Paint(skin.GripFill);
        resources["DriveTrack"] = Paint(skin.DriveTrack);
        resources["DriveFace"] = Paint(skin.DriveFace);
        // The font text may list fallbacks separated by commas, for example "Bahnschrift, Segoe
        // UI", and FontFamily moves on to the next name when a family is not installed.
        resources["HeadingFont"] = new FontFamily(skin.HeadingFont);
        // Because the style is keyed by its type, it becomes the implicit style for every Button
        // that finds this dictionary, without any Style attribute.
        resources[typeof(Button)] = ButtonStyle(ink, muted, raised, line, accent);
        resources[typeof(ContextMenu)] = ContextMenuStyle(ink, surface, line);
        resources[typeof(MenuItem)] = MenuItemStyle(ink, muted, surface, raised, line);
        // Separators inside menus look up their style under SeparatorStyleKey rather than
        // typeof(Separator), so the style has to be stored under that key to reach context menus.
        resources[MenuItem.SeparatorStyleKey] = SeparatorStyle(line);
    }

    /// <summary>The skin's artwork, decoded once and frozen; null for classic, which has none.</summary>
    public static BitmapSource? Image(string id)
    {
        // Because the id is resolved first, an unknown id behaves as classic and returns null, and
        // the cache only ever sees real skin ids.
        var skin = Get(id);
        if (skin.Id == Classic) return null;
        // A cache hit returns the same frozen instance that earlier callers got.
        if (artwork.TryGetValue(skin.Id, out var cached)) return cached;
        // The resource name joins the root namespace, the folder and the file name with dots, for
        // example "Randmenue.Skins.gaming.png" for the gaming skin. The using declaration disposes
        // the stream when the method returns, which is after EndInit has run.
        using var stream = typeof(SkinCatalog).Assembly.GetManifestResourceStream("Randmenue.Skins." + skin.Id + ".png");
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes while the stream is still open.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Once frozen, the bitmap is immutable, so the single cached instance can back image
        // brushes in any number of frames and windows.
        image.Freeze();
        // The assignment stores the bitmap in the cache and also yields it as the return value, so
        // later calls take the TryGetValue branch.
        return artwork[skin.Id] = image;
    }

    /// <summary>
    /// Parses colour text such as "#202020" into a brush and freezes it. ConvertFromString throws
    /// on text it cannot read, so every colour field of every skin in All must hold valid colour
    /// text.
    /// </summary>
    static SolidColorBrush Paint(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Frozen brushes cannot be changed later, and they can be shared by all the styles and
        // windows that read this dictionary.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The template's Border takes its background, border brush and thickness from the button
    /// through template bindings. The triggers below therefore only change the button's own
    /// properties, and the chrome follows them.
    /// </summary>
    static Style ButtonStyle(Brush ink, Brush muted, Brush raised, Brush line, Brush accent)
    {
        // The default button chrome is light grey whatever the foreground, so a flat template
        // keeps light Ink readable on dark skins.
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        chrome.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // Snapping keeps the one-pixel border on whole device pixels, so it is not blurred across
        // two pixel rows.
        chrome.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // The button's Padding becomes the presenter's margin, so the default 6,2,6,2 spacing sits
        // inside the border, and a button that sets a larger Padding grows accordingly.
        presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        chrome.AppendChild(presenter);
        var style = new Style(typeof(Button));
        // Style setters rank below local values, so a button that sets Foreground, Padding or
        // alignment itself keeps its own value.
        style.Setters.Add(new Setter(Control.ForegroundProperty, ink));
        // Transparent rather than null, so that the whole button stays clickable.
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = chrome }));
        // Later triggers win, so pressed beats hover and disabled beats both.
        style.Triggers.Add(When(UIElement.IsMouseOverProperty, true, (Control.BackgroundProperty, raised), (Control.BorderBrushProperty, line)));
        style.Triggers.Add(When(ButtonBase.IsPressedProperty, true, (Control.BackgroundProperty, line)));
        // IsDefaulted is true while the button would react to Enter. Only its border turns to
        // Accent, and the background still follows hover and pressed.
        style.Triggers.Add(When(Button.IsDefaultedProperty, true, (Control.BorderBrushProperty, accent)));
        // Disabled only greys the text to Muted; background and border stay with the triggers
        // above.
        style.Triggers.Add(When(UIElement.IsEnabledProperty, false, (Control.ForegroundProperty, muted)));
        return style;
    }

    /// <summary>
    /// A single Border, bound to the menu's own brushes, wraps the scrolling items host, so a
    /// context menu that sets Background or Padding locally still gets the same chrome.
    /// </summary>
    static Style ContextMenuStyle(Brush ink, Brush surface, Brush line)
    {
        // The default menu templates paint fixed light colours, so menus get their own templates
        // drawn in the skin's Surface.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.AppendChild(ItemsHost());
        var style = new Style(typeof(ContextMenu));
        style.Setters.Add(new Setter(Control.ForegroundProperty, ink));
        style.Setters.Add(new Setter(Control.BackgroundProperty, surface));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, line));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2)));
        // 180 is only a minimum, so menus with long headers still grow wider. The submenu box in
        // MenuItemStyle uses the same value, so both levels start at the same width.
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 180d));
        // With Cycle, Tab and the arrow keys wrap from the last item back to the first instead of
        // leaving the menu.
        style.Setters.Add(new Setter(KeyboardNavigation.TabNavigationProperty, KeyboardNavigationMode.Cycle));
        style.Setters.Add(new Setter(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Cycle));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ContextMenu)) { VisualTree = border }));
        return style;
    }

    /// <summary>
    /// The Row's DockPanel lays out the icon slot on the left, the arrow and gesture text on the
    /// right, and the header in whatever width is left.
    /// </summary>
    static Style MenuItemStyle(Brush ink, Brush muted, Brush surface, Brush raised, Brush line)
    {
        // The name "Row" is the target of the highlight trigger at the end, so highlighting paints
        // this Border rather than changing the item's Background.
        var row = new FrameworkElementFactory(typeof(Border), "Row");
        row.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        row.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        row.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        row.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        row.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        row.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        row.AppendChild(panel);
        // The popup sits beside the row, not inside it, so that it opens at the item's outer edge.
        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(row);

        // Icon and check mark share the left slot.
        var slot = new FrameworkElementFactory(typeof(Grid));
        slot.SetValue(DockPanel.DockProperty, Dock.Left);
        // The fixed width of 24 keeps headers aligned whether or not an item has an icon or a
        // check mark.
        slot.SetValue(FrameworkElement.WidthProperty, 24d);
        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetValue(ContentPresenter.ContentSourceProperty, "Icon");
        icon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        slot.AppendChild(icon);
        var check = new FrameworkElementFactory(typeof(TextBlock), "Check");
        check.SetValue(TextBlock.TextProperty, "✓");
        check.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Hidden rather than Collapsed, so the slot keeps its layout. The IsChecked trigger makes
        // the mark Visible, and a checked item that also has an icon shows both in the same cell,
        // one over the other.
        check.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
        slot.AppendChild(check);
        panel.AppendChild(slot);

        var arrow = new FrameworkElementFactory(typeof(TextBlock), "Arrow");
        arrow.SetValue(TextBlock.TextProperty, "›");
        arrow.SetValue(DockPanel.DockProperty, Dock.Right);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 0, 0));
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Collapsed by default and shown only when Role is SubmenuHeader, so plain items spend no
        // width on it. The 12-pixel margin keeps it apart from the gesture text.
        arrow.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        panel.AppendChild(arrow);
        // Because it is docked right after the arrow, a submenu header shows its gesture text to
        // the left of the arrow. An empty InputGestureText leaves only the 16-pixel margin.
        var gesture = new FrameworkElementFactory(typeof(TextBlock));
        gesture.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(MenuItem.InputGestureTextProperty));
        gesture.SetValue(DockPanel.DockProperty, Dock.Right);
        gesture.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 0, 0));
        gesture.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        gesture.SetValue(TextBlock.ForegroundProperty, muted);
        panel.AppendChild(gesture);
        // The header is added last, and a DockPanel fills with its last child by default, so the
        // header takes all the width between the slot and the right-docked texts.
        var header = new FrameworkElementFactory(typeof(ContentPresenter));
        header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        // Headers are mostly file names, whose underscores must stay visible.
        header.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
        header.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(header);

        // The submenu opens in a popup of its own, painted like the context menu.
        var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
        popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(MenuItem.IsSubmenuOpen)) { RelativeSource = RelativeSource.TemplatedParent });
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Right);
        popup.SetValue(UIElement.FocusableProperty, false);
        var box = new FrameworkElementFactory(typeof(Border));
        // The box is painted with the skin's brushes directly, with the same values as the context
        // menu style, so a submenu matches the menu it opens from.
        box.SetValue(Border.BackgroundProperty, surface);
        box.SetValue(Border.BorderBrushProperty, line);
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        box.SetValue(Border.PaddingProperty, new Thickness(2));
        box.SetValue(FrameworkElement.MinWidthProperty, 180d);
        box.SetValue(TextElement.ForegroundProperty, ink);
        box.SetValue(KeyboardNavigation.TabNavigationProperty, KeyboardNavigationMode.Cycle);
        box.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Cycle);
        // ItemsHost supplies the ItemsPresenter, so the item's child items render inside this box.
        box.AppendChild(ItemsHost());
        popup.AppendChild(box);
        root.AppendChild(popup);

        var template = new ControlTemplate(typeof(MenuItem)) { VisualTree = root };
        // Template triggers can target named elements. IsHighlighted is set both when the mouse is
        // over the item and when it is selected with the keyboard.
        template.Triggers.Add(When(MenuItem.IsHighlightedProperty, true, "Row", (Border.BackgroundProperty, raised), (Border.BorderBrushProperty, line)));
        template.Triggers.Add(When(MenuItem.IsCheckedProperty, true, "Check", (UIElement.VisibilityProperty, Visibility.Visible)));
        // The arrow is shown only when Role is SubmenuHeader, that is, only for items whose role
        // marks them as opening a submenu.
        template.Triggers.Add(When(MenuItem.RoleProperty, MenuItemRole.SubmenuHeader, "Arrow", (UIElement.VisibilityProperty, Visibility.Visible)));
        var style = new Style(typeof(MenuItem));
        style.Setters.Add(new Setter(Control.ForegroundProperty, ink));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 4, 8, 4)));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        // The disabled Foreground reaches the header and the check mark by inheritance. The
        // gesture text keeps Muted because it sets its own foreground.
        style.Triggers.Add(When(UIElement.IsEnabledProperty, false, (Control.ForegroundProperty, muted)));
        return style;
    }

    /// <summary>
    /// The separator is a one-pixel rule in Line, inset 6 pixels at the sides and 3 above and
    /// below, so it takes 1 + 3 + 3 = 7 pixels of menu height.
    /// </summary>
    static Style SeparatorStyle(Brush line)
    {
        var rule = new FrameworkElementFactory(typeof(Border));
        rule.SetValue(FrameworkElement.HeightProperty, 1d);
        rule.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 3, 6, 3));
        rule.SetValue(Border.BackgroundProperty, line);
        var style = new Style(typeof(Separator));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Separator)) { VisualTree = rule }));
        return style;
    }

    /// <summary>Scrollable item list for a menu's or submenu's template.</summary>
    static FrameworkElementFactory ItemsHost()
    {
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        // The vertical scrollbar appears only when the items are taller than the space available,
        // for example a long folder list on a small screen.
        scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        // With horizontal scrolling disabled, the items are measured to the menu's width instead
        // of scrolling sideways.
        scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        var items = new FrameworkElementFactory(typeof(ItemsPresenter));
        // Cycle on the presenter lets the arrow keys wrap within the items, as they do on the menu
        // itself.
        items.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Cycle);
        scroll.AppendChild(items);
        return scroll;
    }

    /// <summary>
    /// Shortcut for style triggers, whose setters act on the styled control itself and take no
    /// target name.
    /// </summary>
    static Trigger When(DependencyProperty property, object value, params (DependencyProperty Property, object Value)[] setters) =>
        When(property, value, null, setters);

    /// <summary>
    /// Each tuple becomes one Setter. With a target name, the setter aims at that named template
    /// element, which template triggers such as those for "Row" or "Check" need. With no tuples,
    /// the trigger has no setters.
    /// </summary>
    static Trigger When(DependencyProperty property, object value, string? target, params (DependencyProperty Property, object Value)[] setters)
    {
        var trigger = new Trigger { Property = property, Value = value };
        foreach (var (setterProperty, setterValue) in setters)
            trigger.Setters.Add(target is null ? new Setter(setterProperty, setterValue) : new Setter(setterProperty, setterValue, target));
        return trigger;
    }
}
