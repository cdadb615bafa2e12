/*
 * Shows the active Windows input-language code in a chip and lets the user switch layouts from a
 * flyout. The chip text and visibility are refreshed once the control loads and again after every
 * list build. Each time the flyout opens, its rows are rebuilt from the installed layouts, with
 * the active one highlighted and check-marked. Clicking a row activates that layout, writes its
 * code into the chip and closes the flyout.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using mimeNo.Core.Helpers;

namespace mimeNo.UI.Controls;

/// <summary>Compact "EN" chip with a flyout to switch Windows input language.</summary>
public sealed partial class KeyboardLangSwitcher : UserControl
{
    /// <summary>Hide entirely when only one keyboard layout is installed.</summary>
    public bool AutoHideWhenSingle { get; set; } = true;

    public KeyboardLangSwitcher()
    {
        InitializeComponent();
        Loaded += (_, _) => RefreshCode();
        // The list is rebuilt on every opening, so rows and the highlight match the layouts and
        // active language at that moment.
        LangFlyout.Opening += (_, _) => BuildList();
    }

    private void RefreshCode()
    {
        try
        {
            // Any exception from KeyboardLayout is swallowed, which leaves the chip text and
            // visibility as they were.
            var code = KeyboardLayout.CurrentCode();
            // A null or empty code shows a dash instead of a blank chip.
            CodeText.Text = string.IsNullOrEmpty(code) ? "—" : code;
            // With one or zero layouts the control collapses; two or more make it visible.
            if (AutoHideWhenSingle) Visibility = KeyboardLayout.GetLayouts().Count > 1
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private void BuildList()
    {
        // The old rows are cleared first so that repeated openings do not append duplicates.
        LangList.Children.Clear();
        var list = KeyboardLayout.GetLayouts();
        var activeCode = KeyboardLayout.CurrentCode();
        foreach (var l in list)
        {
            // The match ignores case, so "en" marks an "EN" row active; layouts sharing a code
            // would all be highlighted.
            var active = string.Equals(l.Code, activeCode, StringComparison.OrdinalIgnoreCase);
            LangList.Children.Add(BuildRow(l, active));
        }
        // Refreshing after the build keeps the chip and visibility in step with the same layout
        // query the rows used.
        RefreshCode();
    }

    private Button BuildRow(KbLayout layout, bool active)
    {
        var grid = new Grid();
        // The star column holds the code pill and name, and the auto column holds the check mark
        // on the active row only.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new Border
        {
            Background = active
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedTintBrush"]
                : Hex("#1FFFFFFF"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = layout.Code,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = active
                    ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedBrightBrush"]
                    : Hex("#D8FFFFFF")
            }
        });
        left.Children.Add(new TextBlock
        {
            Text = layout.Display,
            FontSize = 14,
            Foreground = Hex("#E6FFFFFF"),
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        if (active)
        {
            var check = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 14,
                Foreground = Brush("BrandRedBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }

        var btn = new Button
        {
            Content = grid,
            Height = 44,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(11),
            Background = active
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedTintBrush"]
                : Hex("#00000000"),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        var hkl = layout.Hkl;
        // The chip text is set from the clicked row directly rather than read back through
        // CurrentCode.
        btn.Click += (_, _) =>
        {
            KeyboardLayout.Activate(hkl);
            CodeText.Text = layout.Code;
            LangFlyout.Hide();
        };
        return btn;
    }

    /// <summary>
    /// The cast throws if the resource is not a SolidColorBrush; Hex leaves the parsing of colour
    /// strings to ColorUtil.Hex.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    private static SolidColorBrush Hex(string hex) => new(ColorUtil.Hex(hex));
}
