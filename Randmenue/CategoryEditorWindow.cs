/*
 * Builds a dialog window for naming a category and picking one of the built-in icons, in two modes
 * chosen by create: making a new category or editing an existing heading. The window does no
 * validation of its own. The Accept click hands the raw NameInput text and SelectedSymbolId to the
 * caller's apply delegate. A null result closes the window, and any other string is shown in
 * ErrorText while the dialog stays open. The controls are exposed as properties so callers can
 * read or drive them after construction.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Randmenue;

internal sealed class CategoryEditorWindow : Window
{
    /// <summary>
    /// Null both when the "Kein Symbol" tile (whose Tag is null) is selected and when nothing is
    /// selected at all, so apply cannot tell these two cases apart.
    /// </summary>
    internal string? SelectedSymbolId => (SymbolList.SelectedItem as ListBoxItem)?.Tag as string;
    internal TextBox NameInput { get; }
    internal ListBox SymbolList { get; }
    internal Button AcceptButton { get; }
    internal TextBlock ErrorText { get; }

    internal CategoryEditorWindow(bool create, string title, string? iconId,
        Func<string, string?, string?> apply, string? renamedFolder = null, bool virtualCategory = false)
    {
        NameInput = new TextBox();
        SymbolList = new ListBox();
        AcceptButton = new Button();
        ErrorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Title = create ? "Randmenü · Neue Kategorie" : "Randmenü · Überschrift gestalten";
        Width = 660; Height = 820; MinWidth = 500; MinHeight = 500;
        // Caps the height at the work area so the 820-pixel default does not run past the bottom
        // of smaller screens.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SourceInitialized += (_, _) => Native.DarkCaption(this);

        DockPanel content = new() { Margin = new Thickness(22) };
        // FindResource throws if a key is missing, so Ink, Muted, Raised and Surface must be
        // resolvable from this window's resource lookup before the constructor runs.
        TextElement.SetForeground(content, (Brush)FindResource("Ink"));
        StackPanel header = new();
        header.Children.Add(new TextBlock
        {
            Text = create ? "Neue Kategorie" : "Überschrift und Symbol", FontSize = 25,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10)
        });
        // Three subtitle variants apply: create, virtual edit, and folder-backed edit. Only the
        // last appends the folder line, and only when renamedFolder is non-null.
        header.Children.Add(new TextBlock
        {
            Text = create
                ? "Name vergeben und ein Symbol auswählen."
                : virtualCategory
                    ? "Name und Symbol gelten für diesen virtuellen Bereich."
                    : "Beim Ändern des Namens wird auch der zugehörige Ordner umbenannt." +
                      (renamedFolder is { } newFolder ? "\nOrdner: " + newFolder : ""),
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 0, 0, 10)
        });
        header.Children.Add(new TextBlock { Text = "Name", Margin = new Thickness(0, 0, 0, 5) });
        NameInput.Text = title;
        // The limit of 80 matches the upper bound in CategoryFolders.ValidateName for
        // folder-backed names; virtual categories, whose subtitle mentions no folder rename, allow
        // 120.
        NameInput.MaxLength = virtualCategory ? 120 : 80; 
        NameInput.Margin = new Thickness(0, 0, 0, 12);
        AutomationProperties.SetName(NameInput, "Kategoriename");
        header.Children.Add(NameInput);
        header.Children.Add(new TextBlock { Text = "Symbol auswählen", Margin = new Thickness(0, 0, 0, 8) });
        DockPanel.SetDock(header, Dock.Top);
        // The header is docked to the top and the footer to the bottom before SymbolList is added
        // last. As the DockPanel's last child, the list fills the remaining space and scrolls, and
        // adding it earlier would break that layout.
        content.Children.Add(header);

        StackPanel footer = new() { Margin = new Thickness(0, 12, 0, 0) };
        if (create)
            footer.Children.Add(new TextBlock
            {
                Text =
                    "Der neue Ordner wird unter Kategorien im Randmenü-Installationsverzeichnis angelegt und dieser Leiste hinzugefügt.",
                TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 0, 0, 10)
            });
        ErrorText.Foreground = (Brush)FindResource("Ink");
        ErrorText.Margin = new Thickness(0, 0, 0, 8);
        ErrorText.Visibility = Visibility.Collapsed;
        footer.Children.Add(ErrorText);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        AcceptButton.Content = create ? "Kategorie erstellen" : "Übernehmen";
        // IsDefault lets Enter trigger Accept even while the caret is in NameInput.
        AcceptButton.IsDefault = true;
        AcceptButton.Padding = new Thickness(14, 9, 14, 9);
        AcceptButton.Click += (_, _) =>
        {
            // On failure the window stays open with the typed name and selection intact, so the
            // user can correct them and press Accept again.
            string? error = apply(NameInput.Text, SelectedSymbolId);
            if (error == null) Close();
            else
            {
                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
            }
        };
        // IsCancel maps Esc to this button, whose Click handler closes the window.
        Button cancelButton = new() { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 9, 14, 9) };
        cancelButton.Click += (_, _) => Close();
        buttons.Children.Add(AcceptButton);
        buttons.Children.Add(cancelButton);
        footer.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        content.Children.Add(footer);

        SymbolList.Background = (Brush)FindResource("Raised"); SymbolList.Foreground = (Brush)FindResource("Ink");
        SymbolList.BorderThickness = new Thickness();
        SymbolList.Padding = new Thickness(4);
        // Six uniform columns hold 31 tiles, "Kein Symbol" plus the 30 icons, which gives 6 rows
        // with one tile in the last row. Disabling horizontal scrolling keeps the grid at the
        // list's width.
        FrameworkElementFactory grid = new(typeof(UniformGrid));
        grid.SetValue(UniformGrid.ColumnsProperty, 6);
        SymbolList.ItemsPanel = new ItemsPanelTemplate(grid);
        ScrollViewer.SetHorizontalScrollBarVisibility(SymbolList, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(SymbolList, "Kategoriesymbole");
        // Added first so the "no symbol" choice sits top-left; its null id is what
        // SelectedSymbolId reports.
        AddIcon(null, "Kein Symbol");
        foreach (CategoryIcon icon in CategoryIcons.All)
            AddIcon(icon.Id, icon.Name);
        content.Children.Add(SymbolList);
        Content = new Border { Background = (Brush)FindResource("Surface"), Child = content };
        Loaded += (_, _) =>
        {
            // SelectAll makes typing replace the current title, and ScrollIntoView brings a
            // preselected icon from a lower row into view.
            NameInput.Focus(); NameInput.SelectAll();
            if (SymbolList.SelectedItem != null) SymbolList.ScrollIntoView(SymbolList.SelectedItem);
        };

        // Builds one tile and captures iconId from the constructor. A null iconId preselects "Kein
        // Symbol", and an id that matches no icon leaves nothing selected.
        void AddIcon(string? id, string label)
        {
            StackPanel button = new() { Margin = new Thickness(2, 7, 2, 7) };
            if (id != null)
            {
                var image = CategoryIcons.Create(id, (Brush)FindResource("Ink"), 26);
                image.HorizontalAlignment = HorizontalAlignment.Center;
                button.Children.Add(image);
            }
            else
                button.Children.Add(new TextBlock
                {
                    Text = "—", FontSize = 22, Height = 26,
                    TextAlignment = TextAlignment.Center
                });
            button.Children.Add(new TextBlock
            {
                Text = label, FontSize = 10,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 5, 0, 0)
            });
            ListBoxItem item = new()
            {
                Content = button, Tag = id,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = label,
                Margin = new Thickness(2)
            };
            AutomationProperties.SetName(item, "Symbol " + label);
            SymbolList.Items.Add(item);
            if (id == iconId)
                SymbolList.SelectedItem = item;
        }
    }
}
