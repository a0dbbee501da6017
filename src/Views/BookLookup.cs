/*
 * Turns a text field into a searchable picker: typing filters a list of names into a popup below
 * the field, arrows move a highlight, and Enter or a click writes the chosen name back and raises
 * Accepted. The popup card holds the scrolling rows. It can also hold a tax-kind chip strip above
 * them and an add-account row below. AddLabel and UseTaxKind each rebuild the card so those parts
 * keep that order whichever is called first. Code that writes the text sets _mute so the text and
 * focus handlers do not reopen the list. Gaining focus reloads the names through LoadChoices and
 * lists all of them, and typing then switches to filtered rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace evvoVik.Views;

/// <summary>
/// One live book column on the voucher: the field itself is the list, and every
/// keystroke narrows it.
/// </summary>
public sealed class BookLookup : Grid
{
    readonly TextBox _box;
    readonly Border _shell;
    readonly Border _card;
    StackPanel _kinds;
    string _taxKind = "Default";
    readonly Popup _popup;
    readonly ScrollViewer _scroll;
    readonly StackPanel _list;
    readonly List<string> _choices = new();
    readonly List<string> _shown = new();
    readonly List<Border> _rows = new();
    /// <summary>
    /// Index into _shown of the highlighted row; -1 means none, which ShowList sets when nothing
    /// matches or when the full list opens without an exact match.
    /// </summary>
    int _highlight;
    /// <summary>
    /// Set around code that writes _box.Text so OnTextChanged and OnGotFocus ignore that change
    /// instead of rebuilding the list.
    /// </summary>
    bool _mute;
    /// <summary>
    /// True from gaining focus until the next typed change; while set, ShowList lists every name
    /// unfiltered.
    /// </summary>
    bool _showAll;
    /// <summary>
    /// Records that the user moved the highlight by arrow key or mouse since the rows were last
    /// built; Enter on a blank field commits a row only when this is set.
    /// </summary>
    bool _picked;
    Grid _addHost;
    Button _add;
    StackPanel _addForm;
    TextBox _addBox;
    /// <summary>
    /// When true, Enter may commit text that matches no row, an empty field included.
    /// </summary>
    public bool AcceptNew { get; set; }
    /// <summary>
    /// Called on each keyboard focus to replace the names; when null, the last list given to
    /// SetChoices stays.
    /// </summary>
    public Func<IEnumerable<string>> LoadChoices { get; set; }
    public event EventHandler Accepted;
    public event Action<string> AccountAdded;

    public BookLookup()
    {
        var line = new SolidColorBrush(Color.FromRgb(209, 213, 219));
        _box = new TextBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Padding = new Thickness(8, 4, 8, 4), FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Preview, so arrows and Enter reach the list before the text box moves its caret.
        _box.PreviewKeyDown += OnKey;
        _box.TextChanged += OnTextChanged;
        _box.GotKeyboardFocus += OnGotFocus;
        _box.LostKeyboardFocus += OnLostFocus;
        _shell = new Border
        {
            Child = _box, Background = Brushes.White, BorderBrush = line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), MinHeight = 36
        };
        _list = new StackPanel();
        _scroll = new ScrollViewer
        {
            Content = _list, MaxHeight = 280,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _card = new Border
        {
            Child = _scroll, Background = Brushes.White, BorderBrush = line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8)
        };
        // The field's focus handlers open and close the list, so the popup does not close itself.
        _popup = new Popup
        {
            Child = _card, PlacementTarget = _shell, Placement = PlacementMode.Bottom,
            StaysOpen = true, AllowsTransparency = true
        };
        Children.Add(_shell);
        Children.Add(_popup);
    }

    /// <summary>
    /// Text of the pinned bottom row of the open list. Clicking it swaps the row for a
    /// name field with a Save button; a name is saved only when it is not blank.
    /// Escape or clicking away leaves the account unopened.
    /// </summary>
    public string AddLabel
    {
        get => _add?.Content as string ?? "";
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            if (_addHost == null)
            {
                // The creation form exists only once a text is given.
                _add = new Button
                {
                    Content = value, Focusable = false,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 8, 10, 8),
                    Background = Brushes.White,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                    Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                    Cursor = Cursors.Hand, FontSize = 13.5
                };
                // Swaps the row for the name form on mouse down, widens the popup to fit the name
                // field and Save button, and keeps the popup open.
                _add.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    _add.Visibility = Visibility.Collapsed;
                    if (_addForm != null) _addForm.Visibility = Visibility.Visible;
                    if (_addBox != null)
                    {
                        _addBox.Text = "";
                        // Focus moving to _addBox takes it from _box, but OnLostFocus finds the
                        // new focus inside _card and leaves the list open.
                        _addBox.Focus();
                    }
                    _popup.Width = Math.Max(_popup.Width, 260);
                    _popup.IsOpen = true;
                };
                _addBox = new TextBox
                {
                    Height = 32, MinWidth = 150, Padding = new Thickness(8, 2, 8, 2),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                // Escape returns to the button row and puts focus back in the field, which reloads
                // the names and reopens the full list through OnGotFocus; Enter saves like the
                // Save button.
                _addBox.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        e.Handled = true;
                        ShowAddButton();
                        _box.Focus();
                        return;
                    }
                    if (e.Key == Key.Enter || e.Key == Key.Return)
                    {
                        e.Handled = true;
                        SaveAddedName();
                    }
                };
                var save = new Button
                {
                    Content = "Save", Focusable = false, Height = 32, Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(12, 0, 12, 0), Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(Color.FromRgb(47, 128, 237)), Foreground = Brushes.White,
                    BorderThickness = new Thickness(0)
                };
                // Save acts on mouse down and cannot take focus, so the typed name stays in
                // _addBox when it is read.
                save.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    SaveAddedName();
                };
                _addForm = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Margin = new Thickness(8),
                    Visibility = Visibility.Collapsed
                };
                _addForm.Children.Add(_addBox);
                _addForm.Children.Add(save);
                _addHost = new Grid();
                _addHost.Children.Add(_add);
                _addHost.Children.Add(_addForm);
                // _scroll and any _kinds strip are released from their current parent before
                // joining the new stack, giving chips, rows and add row from top to bottom.
                Detach(_scroll);
                if (_kinds != null) Detach(_kinds);
                var stack = new StackPanel();
                if (_kinds != null) stack.Children.Add(_kinds);
                stack.Children.Add(_scroll);
                stack.Children.Add(_addHost);
                _card.Child = stack;
            }
            else if (_add != null)
                _add.Content = value;
        }
    }

    public string TaxKind => _taxKind;
    public event EventHandler TaxKindChanged;

    /// <summary>Adds the Default/IGST segment to the open window.</summary>
    public void UseTaxKind()
    {
        // A second call does nothing, so the chips are built once.
        if (_kinds != null) return;
        _kinds = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 6, 6, 4) };
        _kinds.Children.Add(KindChip("Default"));
        _kinds.Children.Add(KindChip("IGST"));
        Detach(_scroll);
        if (_addHost != null) Detach(_addHost);
        // The card may already hold a stack built by AddLabel; it is cleared and replaced, keeping
        // the chips above the rows and the add row at the bottom.
        _card.Child = null;
        var stack = new StackPanel();
        stack.Children.Add(_kinds);
        stack.Children.Add(_scroll);
        if (_addHost != null) stack.Children.Add(_addHost);
        _card.Child = stack;
        PaintKinds();
    }

    public void SetTaxKind(string kind)
    {
        // Any value other than IGST in any casing, null included, becomes Default: "igst" gives
        // "IGST", "CGST" gives "Default". TaxKindChanged fires even when the kind did not change.
        var normalized = string.Equals(kind, "IGST", StringComparison.OrdinalIgnoreCase) ? "IGST" : "Default";
        _taxKind = normalized;
        PaintKinds();
        TaxKindChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes the element from whatever parent holds it. WPF refuses an element that
    /// still has a parent, so the host is asked for itself rather than assumed.
    /// </summary>
    static void Detach(UIElement element)
    {
        var parent = LogicalTreeHelper.GetParent(element);
        if (parent is Panel panel) { panel.Children.Remove(element); return; }
        // A Border is a Decorator, so this branch releases the card's single child.
        if (parent is Decorator deco && deco.Child == element) deco.Child = null;
        else if (parent is ContentControl content && content.Content == element) content.Content = null;
    }

    void ShowAddButton()
    {
        if (_add != null) _add.Visibility = Visibility.Visible;
        if (_addForm != null) _addForm.Visibility = Visibility.Collapsed;
    }

    void SaveAddedName()
    {
        // A blank or all-space name leaves the form open and raises nothing. The trimmed name goes
        // to AccountAdded; this control does not add it to its own choices.
        var name = _addBox?.Text.Trim() ?? "";
        if (name.Length == 0)
            return;
        AccountAdded?.Invoke(name);
        ShowAddButton();
        _popup.IsOpen = false;
    }

    static bool Inside(DependencyObject root, DependencyObject node)
    {
        // Walks up from node, taking the visual parent and falling back to the logical one where a
        // node has no visual parent, until it reaches root or runs out.
        while (node != null)
        {
            if (node == root) return true;
            node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Trimmed, unlike the raw field text.
    /// </summary>
    public string Text => _box.Text.Trim();

    /// <summary>
    /// Writes the field without opening the list or touching the highlight.
    /// </summary>
    public void SetText(string value)
    {
        _mute = true;
        _box.Text = value ?? "";
        _mute = false;
    }

    public void SetChoices(IEnumerable<string> choices)
    {
        // Trims each name and drops blanks and case-insensitive repeats, keeping the first
        // spelling: "Cash", " cash ", "" gives just "Cash". The visible rows are not rebuilt until
        // ShowList runs again.
        _choices.Clear();
        foreach (var choice in choices)
        {
            var name = (choice ?? "").Trim();
            if (name.Length != 0 && !_choices.Any(existing =>
                    existing.Equals(name, StringComparison.OrdinalIgnoreCase)))
                _choices.Add(name);
        }
    }

    public void FocusInput()
    {
        _box.Focus();
        Keyboard.Focus(_box);
    }

    public void CloseList() => _popup.IsOpen = false;

    /// <summary>
    /// Strips the field's own frame so it reads as part of the surrounding line, with
    /// black text at a larger size.
    /// </summary>
    public void AsLine()
    {
        _shell.BorderThickness = new Thickness(0);
        _shell.Background = Brushes.Transparent;
        _shell.CornerRadius = new CornerRadius(0);
        _box.Padding = new Thickness(1);
        _box.FontSize = 16;
        _box.Foreground = Brushes.Black;
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Down opens a closed list first, which rebuilds the rows and highlight; only on an
        // already open list does the highlight step down, stopping at the last row. With no rows
        // the key is left to the text box.
        if (e.Key == Key.Down)
        {
            var reopened = !_popup.IsOpen;
            if (reopened) ShowList();
            if (_shown.Count == 0) return;
            // When the list was just reopened with no highlight (-1), the first row becomes
            // highlighted.
            if (!reopened) _highlight = Math.Min(_highlight + 1, _shown.Count - 1);
            else if (_highlight < 0) _highlight = 0;
            _picked = true;
            Paint();
            e.Handled = true;
            return;
        }
        // Up mirrors Down and stops at the first row; from -1 on an open list, Math.Max also lands
        // on row 0.
        if (e.Key == Key.Up)
        {
            var reopened = !_popup.IsOpen;
            if (reopened) ShowList();
            if (_shown.Count == 0) return;
            if (!reopened) _highlight = Math.Max(_highlight - 1, 0);
            else if (_highlight < 0) _highlight = 0;
            _picked = true;
            Paint();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            _popup.IsOpen = false;
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter && e.Key != Key.Return)
            return;
        // Enter only chooses: the highlighted row, the typed new account, or an exact
        // existing account.
        e.Handled = true;
        // On a blank field, Enter commits the highlighted row only if the user navigated to it;
        // otherwise, with AcceptNew, it commits an empty value, and without AcceptNew it does
        // nothing.
        if (string.IsNullOrWhiteSpace(_box.Text))
        {
            if (_picked && _highlight >= 0 && _highlight < _shown.Count)
                Choose(_shown[_highlight]);
            else if (AcceptNew)
                Choose("");
            return;
        }
        // While the list is open, the highlighted row wins over the typed text: typing "ca" with
        // rows Cash and Capital highlights Cash at 0, so Enter commits "Cash".
        if (_popup.IsOpen && _highlight >= 0 && _highlight < _shown.Count)
        {
            Choose(_shown[_highlight]);
            return;
        }
        // With the list closed, AcceptNew commits the typed text as it stands.
        if (AcceptNew)
        {
            Choose(_box.Text.Trim());
            return;
        }
        // Otherwise the text must equal a name ignoring case, and the stored spelling is used:
        // "cash" commits "Cash". Failing that, a single row left from the last build is taken;
        // else nothing is chosen.
        var exact = _choices.FirstOrDefault(choice =>
            choice.Equals(_box.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (exact != null) Choose(exact);
        else if (_shown.Count == 1) Choose(_shown[0]);
    }

    void ShowList()
    {
        _picked = false;
        var query = _box.Text.Trim();
        IEnumerable<string> matched = _choices;
        // Names starting with the text are used first; only when none do, names containing it
        // anywhere are used. Against Cash and Shop, "sh" gives Shop alone and "as" gives Cash.
        if (!_showAll && query.Length > 0)
        {
            var prefix = _choices.Where(choice => choice.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
            matched = prefix.Count > 0
                ? prefix
                : _choices.Where(choice => choice.Contains(query, StringComparison.OrdinalIgnoreCase));
        }
        _shown.Clear();
        // At most 50 rows are built, however many names match.
        _shown.AddRange(matched.Take(50));
        _list.Children.Clear();
        _rows.Clear();
        // No rows gives -1. The full list highlights the row equal to the current text, so
        // focusing a field holding "Cash" lights Cash, and an unmatched text gives -1. A filtered
        // list highlights its first row.
        if (_shown.Count == 0) _highlight = -1;
        else if (_showAll)
        {
            var exact = _shown.FindIndex(choice => choice.Equals(query, StringComparison.OrdinalIgnoreCase));
            _highlight = exact;
        }
        else _highlight = 0;
        for (var i = 0; i < _shown.Count; i++)
        {
            var name = _shown[i];
            var row = new Border { Padding = new Thickness(10, 8, 10, 8), Background = Brushes.White };
            row.Child = new TextBlock { Text = name, FontSize = 13.5, Foreground = Brushes.Black };
            // The loop index is copied so each row's handlers keep their own position.
            var index = i;
            row.MouseEnter += (_, _) => { _highlight = index; _picked = true; Paint(); };
            // The row commits on mouse press; handling the press keeps it from going further.
            row.PreviewMouseLeftButtonDown += (_, e) => { e.Handled = true; Choose(name); };
            _rows.Add(row);
            _list.Children.Add(row);
        }
        Paint();
        // The popup is at least as wide as the field, and no narrower than 260 with the name form
        // showing, 180 without chips or 220 with them.
        _popup.Width = Math.Max(_box.ActualWidth,
            _addForm?.Visibility == Visibility.Visible ? 260.0 : _kinds == null ? 180.0 : 220.0);
        // An add row keeps the list open even with no matches, so a new account can still be
        // started.
        _popup.IsOpen = _shown.Count > 0 || _add != null;
    }

    void Paint()
    {
        // Repaints every row, lighting only the highlighted one, then scrolls that row into view
        // within the ScrollViewer.
        for (var i = 0; i < _rows.Count; i++)
            _rows[i].Background = i == _highlight
                ? new SolidColorBrush(Color.FromRgb(227, 238, 255))
                : Brushes.White;
        if (_highlight >= 0 && _highlight < _rows.Count)
            _rows[_highlight].BringIntoView();
    }

    Button KindChip(string name)
    {
        // Chips cannot take keyboard focus and act on mouse press, so picking a kind leaves focus
        // where it was.
        var chip = new Button
        {
            Content = name,
            Tag = name,
            Focusable = false,
            Height = 26,
            MinWidth = 72,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(8, 0, 8, 0),
            Cursor = Cursors.Hand,
            FontSize = 12.5
        };
        chip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            SetTaxKind(name);
        };
        return chip;
    }

    void PaintKinds()
    {
        if (_kinds == null) return;
        foreach (var child in _kinds.Children)
        {
            if (child is not Button button) continue;
            // The chip whose Tag equals the current kind, ignoring case, gets the blue fill and
            // thicker border; the others are drawn plain.
            var active = string.Equals(button.Tag as string, _taxKind, StringComparison.OrdinalIgnoreCase);
            button.Background = new SolidColorBrush(active ? Color.FromRgb(227, 238, 255) : Color.FromRgb(255, 255, 255));
            button.BorderBrush = new SolidColorBrush(active ? Color.FromRgb(47, 128, 237) : Color.FromRgb(209, 213, 219));
            button.BorderThickness = new Thickness(active ? 1.5 : 1);
            button.Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81));
        }
    }

    void Choose(string name)
    {
        // The name is written under _mute so the list does not reopen, with the caret at the end;
        // the list closes and the add row returns to its button before Accepted fires, so handlers
        // see the new Text.
        _mute = true;
        _box.Text = name;
        _box.CaretIndex = _box.Text.Length;
        _mute = false;
        _popup.IsOpen = false;
        ShowAddButton();
        Accepted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A typed change leaves show-all mode and filters the rows.
    /// </summary>
    void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (_mute) return; _showAll = false; ShowList(); }
    /// <summary>
    /// Each focus reloads the names from LoadChoices when it is set, then lists all of them.
    /// </summary>
    void OnGotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) { if (_mute) return; if (LoadChoices != null) SetChoices(LoadChoices()); _showAll = true; ShowList(); }
    /// <summary>
    /// Focus moving into the card, such as the add name field, keeps the list open; anywhere else
    /// closes it and resets the add row.
    /// </summary>
    void OnLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) { var focus = e.NewFocus as DependencyObject; if (focus != null && Inside(_card, focus)) return; _popup.IsOpen = false; ShowAddButton(); }
}
