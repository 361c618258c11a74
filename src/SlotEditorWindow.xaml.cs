/*
 * Lets the user edit each slot's label, color and keybind, and returns the edits as a new list.
 * The constructor builds one row of controls in code per incoming SlotData and records that row's
 * controls and values in a SlotRowControls entry in _rows. Swatch clicks, hex typing and keybind
 * capture all write to that entry. Keybind capture is modal: Assign sets _assigningRow and shows
 * the overlay, and the window's PreviewKeyDown takes the next non-modifier key. Save copies every
 * row into Result and sets DialogResult true; Cancel leaves Result unassigned.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Solnevex;

public sealed class SlotData
{
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public string Color { get; set; } = "";
    public string Hotkey { get; set; } = "";
}

public partial class SlotEditorWindow : Window
{
    /// <summary>
    /// Assigned only by SaveButton_Click, with one entry per row in the input order.
    /// </summary>
    public List<SlotData> Result { get; private set; }

    private readonly List<SlotData> _slots;
    /// <summary>
    /// The row waiting for a key press; while null, Window_PreviewKeyDown lets every key pass
    /// through untouched.
    /// </summary>
    private SlotRowControls? _assigningRow;
    private readonly List<SlotRowControls> _rows = [];
    /// <summary>
    /// The empty first entry means no color and is drawn as a crossed-out swatch. Each row's
    /// Swatches list is built in this same order, and UpdateSwatchHighlights pairs the two lists by
    /// index.
    /// </summary>
    private static readonly string[] Palette =
        ["", "#E04040", "#E88A1A", "#D4B820", "#34C759",
         "#00BCD4", "#2196F3", "#AF52DE", "#FF2D55", "#4A5578"];

    public SlotEditorWindow(List<SlotData> slots)
    {
        InitializeComponent();
        // Only read to build rows; edits never go back into these objects but into a new Result
        // list.
        _slots = slots;
        BuildRows();

        // Window-level key handler for capturing keybinds
        PreviewKeyDown += Window_PreviewKeyDown;
    }

    private void BuildRows()
    {
        foreach (var data in _slots)
        {
            // SelectedColor is seeded from the input so the first highlight pass marks the stored
            // color.
            var row = new SlotRowControls
            {
                Index = data.Index,
                SelectedColor = data.Color,
            };

            var border = new Border
            {
                Background = new SolidColorBrush(ColorFromHex("#1B1F2A")),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(12, 8, 12, 8),
            };

            // Three columns for slot number, label and color area on the first row; the second row
            // holds the keybind panel spanning all three.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Slot number label
            var numLabel = new TextBlock
            {
                Text = $"Slot {data.Index:00}",
                Foreground = new SolidColorBrush(ColorFromHex("#B9C0D4")),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(numLabel, 0);
            grid.Children.Add(numLabel);

            // Label text box
            row.LabelBox = MakeTextBox(data.Label, "Label...");
            // An empty label shows the "Label..." placeholder here, which GetTextBoxValue turns
            // back into "" on save.
            Grid.SetColumn(row.LabelBox, 1);
            grid.Children.Add(row.LabelBox);

            // Color area: swatches + hex box
            var colorPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };

            foreach (var hex in Palette)
            {
                var swatch = MakeSwatch(hex, row);
                row.Swatches.Add(swatch);
                colorPanel.Children.Add(swatch);
            }

            // The placeholder string must equal the one passed to GetTextBoxValue in
            // SaveButton_Click, or a saved row would store the literal "#hex".
            row.HexBox = MakeTextBox(data.Color, "#hex");
            row.HexBox.Width = 60;
            row.HexBox.FontSize = 11;
            row.HexBox.Margin = new Thickness(6, 0, 0, 0);
            // Attached after MakeTextBox has set the initial text, so it fires only on later
            // changes. A partial entry such as "#E0" matches no swatch, so none is highlighted.
            row.HexBox.TextChanged += (_, _) =>
            {
                row.SelectedColor = row.HexBox.Text.Trim();
                UpdateSwatchHighlights(row);
            };
            colorPanel.Children.Add(row.HexBox);

            Grid.SetColumn(colorPanel, 2);
            grid.Children.Add(colorPanel);

            // Hotkey row
            var hotkeyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var hotkeyLabel = new TextBlock
            {
                Text = "Keybind: ",
                Foreground = new SolidColorBrush(ColorFromHex("#555D75")),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };

            row.HotkeyLabel = new TextBlock
            {
                Text = string.IsNullOrEmpty(data.Hotkey) ? "None" : data.Hotkey,
                Foreground = string.IsNullOrEmpty(data.Hotkey)
                    ? new SolidColorBrush(ColorFromHex("#555D75"))
                    : new SolidColorBrush(ColorFromHex("#E8EAF0")),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 80,
            };

            // This field, not the label text, is what Save reads; "None" is only the display for
            // an empty hotkey.
            row.Hotkey = data.Hotkey;

            var assignButton = MakeSmallButton("Assign Keybind");
            assignButton.Click += (_, _) =>
            {
                // Pressing Assign on another row before any key arrives simply moves capture to
                // that row.
                _assigningRow = row;
                KeybindOverlay.Visibility = Visibility.Visible;
            };

            var removeButton = MakeSmallButton("Remove");
            removeButton.Click += (_, _) =>
            {
                // Only clears the row's value; nothing changes outside this window until Save.
                row.Hotkey = "";
                row.HotkeyLabel.Text = "None";
                row.HotkeyLabel.Foreground = new SolidColorBrush(ColorFromHex("#555D75"));
            };

            hotkeyPanel.Children.Add(hotkeyLabel);
            hotkeyPanel.Children.Add(row.HotkeyLabel);
            hotkeyPanel.Children.Add(assignButton);
            hotkeyPanel.Children.Add(removeButton);

            Grid.SetRow(hotkeyPanel, 1);
            Grid.SetColumnSpan(hotkeyPanel, 3);
            grid.Children.Add(hotkeyPanel);

            border.Child = grid;
            SlotsPanel.Children.Add(border);
            _rows.Add(row);

            // Runs after every swatch has been added, since the highlight pass indexes
            // row.Swatches by palette position.
            UpdateSwatchHighlights(row);
        }
    }

    private TextBox MakeTextBox(string text, string placeholder)
    {
        var tb = new TextBox
        {
            Text = text,
            Background = new SolidColorBrush(ColorFromHex("#141824")),
            Foreground = new SolidColorBrush(ColorFromHex("#E8EAF0")),
            BorderBrush = new SolidColorBrush(ColorFromHex("#2B3347")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
            CaretBrush = new SolidColorBrush(ColorFromHex("#E8EAF0")),
        };

        // Simple placeholder via foreground color trick
        if (string.IsNullOrEmpty(text))
        {
            // The placeholder is stored in Text itself and shown in grey, so the box cannot tell
            // it apart from a user who typed the same words.
            tb.Text = placeholder;
            tb.Foreground = new SolidColorBrush(ColorFromHex("#555D75"));
        }

        tb.GotFocus += (_, _) =>
        {
            // Clears only on an exact match, so real text is kept when the box regains focus.
            if (tb.Text == placeholder)
            {
                tb.Text = "";
                tb.Foreground = new SolidColorBrush(ColorFromHex("#E8EAF0"));
            }
        };

        tb.LostFocus += (_, _) =>
        {
            // Whitespace-only input reverts to the placeholder and therefore saves as empty.
            if (string.IsNullOrWhiteSpace(tb.Text))
            {
                tb.Text = placeholder;
                tb.Foreground = new SolidColorBrush(ColorFromHex("#555D75"));
            }
        };

        return tb;
    }

    private string GetTextBoxValue(TextBox tb, string placeholder)
    {
        // For example "  Intro " saves as "Intro", and a box still showing its placeholder saves
        // as "".
        var v = tb.Text.Trim();
        return v == placeholder ? "" : v;
    }

    private Border MakeSwatch(string hex, SlotRowControls row)
    {
        // The empty palette entry gets a background-colored fill plus a diagonal line instead of a
        // color.
        var isClear = string.IsNullOrEmpty(hex);
        var fillBrush = isClear
            ? new SolidColorBrush(ColorFromHex("#1B1F2A"))
            : new SolidColorBrush(ColorFromHex(hex));

        var rect = new Rectangle
        {
            Width = 14,
            Height = 14,
            Fill = fillBrush,
            RadiusX = 3,
            RadiusY = 3,
        };

        var grid = new Grid();
        grid.Children.Add(rect);

        if (isClear)
        {
            // Add diagonal line for clear
            var line = new Line
            {
                X1 = 2,
                Y1 = 12,
                X2 = 12,
                Y2 = 2,
                Stroke = new SolidColorBrush(ColorFromHex("#555D75")),
                StrokeThickness = 1.5,
            };
            grid.Children.Add(line);
        }

        var border = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(Colors.Transparent),
            Background = Brushes.Transparent,
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = Cursors.Hand,
            Child = grid,
        };

        border.MouseLeftButtonDown += (s, e) =>
        {
            // Setting HexBox.Text also fires its TextChanged handler, which sets the same value
            // again. Clicking the clear swatch leaves the box empty without a placeholder, and
            // that saves as "".
            row.SelectedColor = hex;
            row.HexBox.Text = hex;
            // The box may have been showing the grey placeholder, so the bright color is restored.
            row.HexBox.Foreground = new SolidColorBrush(ColorFromHex("#E8EAF0"));
            UpdateSwatchHighlights(row);
        };

        return border;
    }

    private void UpdateSwatchHighlights(SlotRowControls row)
    {
        // The match ignores case, so a typed "#e04040" highlights the red swatch and an empty
        // selection highlights the clear swatch.
        var selected = (row.SelectedColor ?? "").Trim();
        for (int i = 0; i < Palette.Length; i++)
        {
            var swatch = row.Swatches[i];
            var isActive = string.Equals(Palette[i], selected, StringComparison.OrdinalIgnoreCase);
            swatch.BorderBrush = isActive
                ? new SolidColorBrush(ColorFromHex("#E8EAF0"))
                : new SolidColorBrush(Colors.Transparent);
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A fresh list on each save, built from the rows' current values.
        Result = [];
        foreach (var row in _rows)
        {
            Result.Add(new SlotData
            {
                Index = row.Index,
                Label = GetTextBoxValue(row.LabelBox, "Label..."),
                Color = GetTextBoxValue(row.HexBox, "#hex"),
                Hotkey = row.Hotkey ?? ""
            });
        }
        // Setting DialogResult on a window opened with ShowDialog closes it and returns true to
        // the caller.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private Button MakeSmallButton(string text)
    {
        return new Button
        {
            Content = text,
            Foreground = new SolidColorBrush(ColorFromHex("#E8EAF0")),
            Background = new SolidColorBrush(ColorFromHex("#141824")),
            BorderBrush = new SolidColorBrush(ColorFromHex("#2B3347")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand,
        };
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_assigningRow == null) return;

        // While Alt is held WPF reports Key.System and puts the real key in SystemKey; for example
        // Alt+F arrives here as F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ignore modifier-only keys
        if (key is Key.LeftAlt or Key.RightAlt
                or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftShift or Key.RightShift
                or Key.LWin or Key.RWin)
        {
            // Swallowing a modifier on its own keeps capture open until the main key of the
            // combination arrives.
            e.Handled = true;
            return;
        }

        // Escape cancels capture and leaves the row's hotkey as it was, so Escape itself cannot be
        // bound.
        if (key == Key.Escape)
        {
            _assigningRow = null;
            KeybindOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        // Reads which modifiers are held right now; Ctrl and Shift with F5 gives "Ctrl+Shift+F5".
        var modifiers = Keyboard.Modifiers;
        var label = FormatHotkey(key, modifiers);

        // Clear this keybind from any other slot that already has it
        foreach (var other in _rows)
        {
            // Because this compares the formatted labels ignoring case, each keybind belongs to at
            // most one row once this loop finishes.
            if (other != _assigningRow && string.Equals(other.Hotkey, label, StringComparison.OrdinalIgnoreCase))
            {
                other.Hotkey = "";
                other.HotkeyLabel.Text = "None";
                other.HotkeyLabel.Foreground = new SolidColorBrush(ColorFromHex("#555D75"));
            }
        }

        _assigningRow.Hotkey = label;
        _assigningRow.HotkeyLabel.Text = label;
        _assigningRow.HotkeyLabel.Foreground = new SolidColorBrush(ColorFromHex("#E8EAF0"));
        _assigningRow = null;
        KeybindOverlay.Visibility = Visibility.Collapsed;
        // Marking the key handled stops it from also reaching the focused control, such as typing
        // into a label box.
        e.Handled = true;
    }

    private static string FormatHotkey(Key key, ModifierKeys modifiers)
    {
        // Modifiers always come out in Ctrl, Alt, Shift order whatever order they were pressed in.
        // The Windows key is never included, and the key part is the enum name, for example "D1"
        // for the 1 key.
        var parts = new System.Collections.Generic.List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    private static Color ColorFromHex(string hex)
    {
        // A color needs a leading '#' and at least 7 characters, so the short form "#FFF" falls
        // back to Transparent. "#E04040" parses, while "#ZZZZZZ" makes the converter throw and
        // also falls back.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length < 7 || hex[0] != '#')
            return Colors.Transparent;
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return Colors.Transparent;
        }
    }

    /// <summary>
    /// Per-row mutable state filled by BuildRows after construction, which is why the control
    /// fields start as null!.
    /// </summary>
    private sealed class SlotRowControls
    {
        public int Index;
        public TextBox LabelBox = null!;
        public TextBox HexBox = null!;
        public TextBlock HotkeyLabel = null!;
        public System.Collections.Generic.List<Border> Swatches = [];
        /// <summary>
        /// Drives only the swatch highlights; Save reads the HexBox text instead, so both must
        /// agree.
        /// </summary>
        public string SelectedColor = "";
        public string Hotkey = "";
    }
}
