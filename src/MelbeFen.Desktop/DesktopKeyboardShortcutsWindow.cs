/*
 * Shows a window for editing keyboard shortcuts in named lists: built-in presets, which are
 * read-only, and user-made custom lists kept in a case-insensitive dictionary. Selecting a list
 * copies its overrides into _overrides and rebuilds _mapping, and the table rows are drawn from
 * _mapping. Every edit first calls EnsureEditableList, which forks a selected preset into a new
 * custom list, and then SaveCurrentList writes a copy of the edited overrides back into that list.
 * The change buttons start a capture, and OnKeyDown turns the next non-modifier key press into a
 * gesture for the chosen slot. The Save button sets Saved before closing, and Overrides and
 * ProfileState expose the results.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

internal sealed class DesktopKeyboardShortcutsWindow : Window
{
    /// <summary>
    /// Custom lists by name, compared ignoring case, so names such as "Work" and "work" collide.
    /// Each stored dictionary is a copy, so later in-place edits to _overrides do not leak into it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>> _customLists;
    private Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> _overrides = [];
    private KeyboardMapping _mapping = KeyboardMapping.Defaults;
    private readonly ComboBox _lists = new() { MinWidth = 270 };
    private readonly TextBox _search = new() { Watermark = "Search commands or keys" };
    private readonly ListBox _rows = new() { MinHeight = 280, FontFamily = FontFamily.Parse("Consolas") };
    private readonly TextBlock _status = new() { Text = "Select a command, then change a shortcut.", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Non-null only while the window waits for a key press to assign. It is cleared on Esc and on
    /// a successful assignment.
    /// </summary>
    private KeyboardAction? _capturingAction;
    /// <summary>
    /// 0 targets the primary gesture and 1 the alternate one.
    /// </summary>
    private int _capturingSlot;
    /// <summary>
    /// Set while RefreshListNames swaps the combo box items, so the SelectionChanged handler does
    /// not reload a half-updated list. SelectList is then called once explicitly.
    /// </summary>
    private bool _changingList;
    /// <summary>
    /// Becomes true only through the Save button. Closing by Cancel or any other way leaves it
    /// false.
    /// </summary>
    public bool Saved { get; private set; }
    public IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> Overrides => _overrides;
    /// <summary>
    /// Built on each read, with a fresh copy of every custom list dictionary. If nothing is
    /// selected, it falls back to the first preset name.
    /// </summary>
    public DesktopKeyboardProfileState ProfileState =>
        new(_lists.SelectedItem?.ToString() ?? KeyboardMappingPresets.Names[0],
            _customLists.ToDictionary(pair => pair.Key, pair => new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(pair.Value), StringComparer.OrdinalIgnoreCase));

    public DesktopKeyboardShortcutsWindow(
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides,
        DesktopKeyboardProfileState profileState)
    {
        _customLists = profileState.CustomLists.ToDictionary(pair => pair.Key, pair => new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(pair.Value), StringComparer.OrdinalIgnoreCase);
        var initialName = profileState.ActiveList;
        // An active name that matches neither a preset nor a custom list falls back to the first
        // preset.
        if (!KeyboardMappingPresets.Names.Contains(initialName) && !_customLists.ContainsKey(initialName))
        {
            initialName = KeyboardMappingPresets.Names[0];
        }
        // Incoming overrides that differ from the chosen preset would be lost if a read-only
        // preset were shown. They are kept instead in a new custom list, named "My shortcuts" or a
        // numbered variant, which becomes the initial selection.
        if (overrides.Count > 0 && !_customLists.ContainsKey(initialName) && !MappingsEqual(overrides, KeyboardMappingPresets.Get(initialName)))
        {
            initialName = UniqueName("My shortcuts");
            _customLists[initialName] = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(overrides);
        }
        Title = "Keyboard shortcuts";
        Width = 720;
        Height = 600;
        MinWidth = 620;
        MinHeight = 480;
        Background = new SolidColorBrush(Color.Parse("#19212A"));
        var add = new Button { Content = "+", Width = 34 };
        add.Click += async (_, _) => await AddListAsync();
        var remove = new Button { Content = "−", Width = 34 };
        remove.Click += async (_, _) => await RemoveListAsync();
        var primary = new Button { Content = "Change primary" };
        primary.Click += (_, _) => BeginCapture(0);
        var alternate = new Button { Content = "Change alternate" };
        alternate.Click += (_, _) => BeginCapture(1);
        var clear = new Button { Content = "Clear selected" };
        clear.Click += (_, _) => ClearSelected();
        var restore = new Button { Content = "Restore defaults" };
        restore.Click += (_, _) => RestoreDefaults();
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Close();
        var save = new Button { Content = "Save", Width = 84 };
        save.Click += (_, _) =>
        {
            SaveCurrentList();
            Saved = true;
            Close();
        };
        _lists.SelectionChanged += (_, _) => SelectList();
        _search.TextChanged += (_, _) => RefreshRows();
        var header = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,170,170"), Margin = new Thickness(8, 6) };
        header.Children.Add(new TextBlock { Text = "Command", FontWeight = FontWeight.SemiBold });
        header.Children.Add(Place(new TextBlock { Text = "Primary", FontWeight = FontWeight.SemiBold }, 0, 1));
        header.Children.Add(Place(new TextBlock { Text = "Alternate", FontWeight = FontWeight.SemiBold }, 0, 2));
        var table = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#405163")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = new Grid
            {
                RowDefinitions = RowDefinitions.Parse("Auto,*"),
                Children = { header, Place(_rows, 1, 0) },
            },
        };
        Content = new Border
        {
            Padding = new Thickness(18),
            Child = new Grid
            {
                RowDefinitions = RowDefinitions.Parse("Auto,Auto,Auto,*,Auto,Auto"),
                Children =
                {
                    new TextBlock { Text = "Keyboard shortcuts", FontSize = 20, FontWeight = FontWeight.SemiBold },
                    Place(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { _lists, add, remove },
                    }, 1, 0),
                    Place(_search, 2, 0),
                    Place(table, 3, 0),
                    Place(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { primary, alternate, clear, restore },
                    }, 4, 0),
                    Place(new Grid
                    {
                        ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
                        Children =
                        {
                            _status,
                            Place(new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { cancel, save },
                            }, 0, 1),
                        },
                    }, 5, 0),
                },
            },
        };
        // Runs last because it fills the combo box, then triggers SelectList, which loads the
        // mapping, the status text and the rows.
        RefreshListNames(initialName);
    }

    private void RefreshListNames(string? selected = null)
    {
        _changingList = true;
        // Presets keep their own order first, then custom names are sorted ignoring case.
        var names = KeyboardMappingPresets.Names.Concat(_customLists.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)).ToArray();
        _lists.ItemsSource = names;
        // The match ignores case, but the item taken from names is selected, so the combo box gets
        // the exact spelling it holds.
        _lists.SelectedItem = selected is not null && names.Contains(selected, StringComparer.OrdinalIgnoreCase)
            ? names.First(name => string.Equals(name, selected, StringComparison.OrdinalIgnoreCase))
            : names[0];
        _changingList = false;
        SelectList();
    }

    private void SelectList()
    {
        if (_changingList || _lists.SelectedItem is not string name)
        {
            return;
        }
        // Both branches produce a new dictionary, so edits to _overrides never change a stored
        // list or the preset data.
        _overrides = _customLists.TryGetValue(name, out var custom)
            ? new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(custom)
            : KeyboardMappingPresets.Get(name).ToDictionary(pair => pair.Key, pair => pair.Value);
        _mapping = KeyboardMapping.WithOverrides(_overrides);
        _status.Text = _customLists.ContainsKey(name)
            ? $"Editing custom list '{name}'."
            : $"{name} is read-only; changing a shortcut creates a custom list.";
        RefreshRows();
    }

    private async Task AddListAsync()
    {
        var name = await ParityDialogs.Prompt(this, "New shortcut list", "List name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        name = name.Trim();
        // Checked against presets and custom lists ignoring case, so a custom list can never
        // shadow a preset name.
        if (KeyboardMappingPresets.Names.Contains(name, StringComparer.OrdinalIgnoreCase) || _customLists.ContainsKey(name))
        {
            _status.Text = $"A shortcut list named '{name}' already exists.";
            return;
        }
        // The new list starts as a copy of whatever list is currently shown.
        _customLists[name] = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(_overrides);
        RefreshListNames(name);
    }

    private async Task RemoveListAsync()
    {
        if (_lists.SelectedItem is not string name || !_customLists.ContainsKey(name))
        {
            _status.Text = "Built-in shortcut lists cannot be removed.";
            return;
        }
        // Confirm's result is compared with true, so a dismissed dialog, which yields anything
        // else, removes nothing.
        if (await ParityDialogs.Confirm(this, "Remove shortcut list", $"Remove '{name}'?", "Remove") != true)
        {
            return;
        }
        _customLists.Remove(name);
        // After removal the selection returns to the first preset.
        RefreshListNames(KeyboardMappingPresets.Names[0]);
    }

    private void BeginCapture(int slot)
    {
        if (_rows.SelectedItem is not ShortcutRow row)
        {
            _status.Text = "Select a command first.";
            return;
        }
        // Editing a preset first creates and selects a custom copy. That resets the row list,
        // which is why the action is read from row before this call.
        EnsureEditableList();
        _capturingAction = row.Action;
        _capturingSlot = slot;
        _status.Text = $"Press the new {(slot == 0 ? "primary" : "alternate")} shortcut for {Label(row.Action)}. Esc cancels.";
        Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Outside capture mode, keys go through normal window handling.
        if (_capturingAction is not { } action)
        {
            base.OnKeyDown(e);
            return;
        }
        // Every key is marked handled during capture, so it does not also trigger the window's
        // other key handling.
        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            _capturingAction = null;
            _status.Text = "Shortcut capture cancelled.";
            return;
        }
        // A bare modifier press is ignored and capture stays active, so the user can hold Ctrl or
        // Shift before the main key.
        if (e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }
        // Meta is folded into Control, and Format shows that flag as "Cmd" on macOS.
        var gesture = new KeyboardGesture(
            KeyboardInputRouting.NormalizeKey(e.Key.ToString()),
            e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta),
            e.KeyModifiers.HasFlag(KeyModifiers.Shift),
            e.KeyModifiers.HasFlag(KeyModifiers.Alt));
        // Only the first two existing gestures are kept. The list is padded with default entries
        // up to the target slot.
        var gestures = _mapping.GesturesFor(action).Take(2).ToList();
        while (gestures.Count <= _capturingSlot)
        {
            gestures.Add(default);
        }
        gestures[_capturingSlot] = gesture;
        // Blank padding is dropped here. For an action with no gestures, capturing slot 1 first
        // gives [blank, g], which becomes [g], so the new key ends up as the primary.
        gestures.RemoveAll(item => string.IsNullOrWhiteSpace(item.Key));
        var next = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(_overrides)
        {
            [action] = gestures,
        };
        // WithOverrides is built before any field is assigned. If it throws ArgumentException for
        // a clash, _mapping, _overrides and the stored list stay unchanged, and capture stays
        // active so another key can be tried.
        try
        {
            _mapping = KeyboardMapping.WithOverrides(next);
            _overrides = next;
            SaveCurrentList();
            _capturingAction = null;
            _status.Text = $"Assigned {Format(gesture)}. Save to apply.";
            RefreshRows(action);
        }
        catch (ArgumentException)
        {
            _status.Text = $"{Format(gesture)} already belongs to another command.";
        }
    }

    private void ClearSelected()
    {
        if (_rows.SelectedItem is not ShortcutRow row)
        {
            _status.Text = "Select a command first.";
            return;
        }
        EnsureEditableList();
        // Stores an empty gesture list for the action rather than removing its entry. The change
        // is made in place on _overrides, which is a copy held only by this window.
        _overrides[row.Action] = [];
        _mapping = KeyboardMapping.WithOverrides(_overrides);
        SaveCurrentList();
        _status.Text = $"Cleared shortcuts for {Label(row.Action)}. Save to apply.";
        RefreshRows(row.Action);
    }

    private void RestoreDefaults()
    {
        EnsureEditableList();
        // Empty overrides, with _mapping reset to KeyboardMapping.Defaults. The stored custom list
        // becomes empty too.
        _overrides = [];
        _mapping = KeyboardMapping.Defaults;
        SaveCurrentList();
        _status.Text = "MelbeFenoratory Pro defaults loaded. Save to apply.";
        RefreshRows();
    }

    private void EnsureEditableList()
    {
        // Returns at once when a custom list is already selected. Otherwise the current overrides
        // are copied into a new uniquely named list, which is then selected.
        if (_lists.SelectedItem is string name && _customLists.ContainsKey(name))
        {
            return;
        }
        var newName = UniqueName("My shortcuts");
        _customLists[newName] = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(_overrides);
        RefreshListNames(newName);
    }

    private void SaveCurrentList()
    {
        // Does nothing while a preset is selected. Stores a copy so later in-place changes, such
        // as in ClearSelected, must call this again to be persisted.
        if (_lists.SelectedItem is string name && _customLists.ContainsKey(name))
        {
            _customLists[name] = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(_overrides);
        }
    }

    private void RefreshRows(KeyboardAction? select = null)
    {
        // The filter is trimmed and matched ignoring case against the command label and the
        // formatted primary and alternate text. For example, "shift" finds every row that has a
        // Shift gesture.
        var filter = _search.Text?.Trim() ?? string.Empty;
        var rows = KeyboardActionCatalog.For(ProductEdition.Pro)
            .Select(a =>
            {
                var gestures = _mapping.GesturesFor(a);
                // Only the first two gestures are shown, and "—" marks an empty slot.
                return new ShortcutRow(a, Label(a), gestures.Count > 0 ? Format(gestures[0]) : "—", gestures.Count > 1 ? Format(gestures[1]) : "—");
            })
            .Where(row => filter.Length == 0 || row.Command.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.Primary.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.Alternate.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.Command, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _rows.ItemsSource = rows;
        if (select is { } action)
        {
            // If the action was filtered out, FirstOrDefault gives null and nothing stays
            // selected.
            _rows.SelectedItem = rows.FirstOrDefault(row => row.Action == action);
        }
    }

    private string UniqueName(string root)
    {
        // The root is returned as is if no custom list or preset uses it. Otherwise suffixes start
        // at 2, so with "My shortcuts" taken, the result is "My shortcuts 2".
        if (!_customLists.ContainsKey(root) && !KeyboardMappingPresets.Names.Contains(root, StringComparer.OrdinalIgnoreCase))
        {
            return root;
        }
        for (var suffix = 2; ; suffix++)
        {
            var candidate = $"{root} {suffix}";
            if (!_customLists.ContainsKey(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Lists must match in count and key set, with gestures in the same order. The same gestures in
    /// swapped slots count as different.
    /// </summary>
    private static bool MappingsEqual(
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> left,
        IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> right)
        => left.Count == right.Count && left.All(pair => right.TryGetValue(pair.Key, out var other) && pair.Value.SequenceEqual(other));

    /// <summary>
    /// Inserts a space before each capital after the first character, so a name like AbcDef becomes
    /// "Abc Def". Consecutive capitals are each split.
    /// </summary>
    private static string Label(KeyboardAction action)
        => string.Concat(action.ToString().Select((character, index) => index > 0 && char.IsUpper(character) ? $" {character}" : character.ToString()));

    /// <summary>
    /// Puts the parts in Control, Shift, Alt, key order and joins them with "+", using macOS names
    /// there. For example, Control and Shift with key S gives "Ctrl+Shift+S" elsewhere and
    /// "Cmd+Shift+S" on macOS. A key such as NumPad5 is shown as "NumPad 5".
    /// </summary>
    private static string Format(KeyboardGesture gesture)
        => string.Join("+", new[]
        {
            gesture.Control ? OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl" : null,
            gesture.Shift ? "Shift" : null,
            gesture.Alt ? OperatingSystem.IsMacOS() ? "Option" : "Alt" : null,
            gesture.Key.Replace("NumPad", "NumPad "),
        }.Where(part => part is not null));

    /// <summary>
    /// Sets the grid row and column attached properties and returns the same control, so it can be
    /// used inline in collection initializers.
    /// </summary>
    private static T Place<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    private sealed record ShortcutRow(KeyboardAction Action, string Command, string Primary, string Alternate)
    {
        /// <summary>
        /// Pads the command to 36 characters and the primary to 22, so the text lines up in columns
        /// in the list box, which uses Consolas.
        /// </summary>
        public override string ToString() => $"{Command,-36}  {Primary,-22}  {Alternate}";
    }
}
