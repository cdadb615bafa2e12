/*
 * Builds and shows a modal warning dialog in code and returns a handle whose Close method is,
 * apart from the logout button, the only way to let the dialog close. Show assembles a header,
 * optional balance and required-amount tiles, either the top-up card block or a fallback hint, a
 * notice strip and a logout button, then starts the dialog without awaiting it. The shared
 * _allowClose flag ties these together: the Closing handler cancels every close attempt until
 * Close sets it.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.UI.Dialogs;

/// <summary>No-balance gate: shows a warning ContentDialog with the admin's top-up card
/// (number / holder / bank / instructions). Closing it is blocked so the user can't bypass the gate;
/// it only dismisses when <see cref="Close"/> is called or the user clicks "Log out".</summary>
public sealed class NoBalanceGate
{
    private readonly ContentDialog _dlg;
    /// <summary>
    /// Read by the Closing handler and false until Close runs, so Escape or any other close request
    /// is cancelled.
    /// </summary>
    private bool _allowClose;

    private NoBalanceGate(ContentDialog dlg) { _dlg = dlg; }

    public void Close()
    {
        // The flag must be set before Hide, otherwise the Closing handler would cancel this hide
        // too.
        _allowClose = true;
        // Any exception from Hide is ignored, so Close does not throw to its caller.
        try { _dlg.Hide(); } catch { }
    }

    public static NoBalanceGate Show(XamlRoot xamlRoot, long? balance, long? required, string currency,
                                     TopUpInfoDto? topUp, System.Action onLogout)
    {
        // Turns a hex string into a brush; it is also passed to StatTile as a delegate so the
        // tiles use the same conversion.
        Microsoft.UI.Xaml.Media.SolidColorBrush B(string hex) => new(ColorUtil.Hex(hex));
        var dlg = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Background = B("#14171B"),
            CornerRadius = new CornerRadius(22),
        };
        var gate = new NoBalanceGate(dlg);
        // The lambda captures gate, so it sees the value Close sets later; until then each close
        // request is cancelled.
        dlg.Closing += (_, args) => { if (!gate._allowClose) args.Cancel = true; };

        // ---- Header ----
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
        header.Children.Add(new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(14),
            Background = B("#24FF3B3B"),
            Child = new FontIcon { Glyph = "\uE783", FontSize = 21, Foreground = B("#FF3B3B") },
        });
        header.Children.Add(new StackPanel
        {
            Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Localizer.L("nobal.title"), FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFont"],
                                FontWeight = FontWeights.Bold, FontSize = 20, Foreground = B("#FFFFFF") },
                new TextBlock { Text = Localizer.L("nobal.subtitle"), FontSize = 13, Foreground = B("#A8B0BA"), TextWrapping = TextWrapping.Wrap },
            },
        });

        // ---- Content ----
        var root = new StackPanel { Width = 460, Spacing = 18 };
        root.Children.Add(header);

        // Both amounts are needed; if either is null, neither tile is shown.
        if (balance is not null && required is not null)
        {
            var tiles = new Grid();
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The fourth argument picks the grid column: balance goes in column 0, required in
            // column 1.
            tiles.Children.Add(StatTile(Localizer.L("nobal.balance"), CurrencyFormatter.Format(balance.Value, currency), "#FF6B6B", 0, B));
            tiles.Children.Add(StatTile(Localizer.L("nobal.required"), CurrencyFormatter.Format(required.Value, currency), "#34D399", 1, B));
            root.Children.Add(tiles);
        }

        // The card block needs a top-up record whose card number has visible text; otherwise the
        // fallback hint is shown, even if holder, bank or instructions are set.
        if (topUp is not null && !string.IsNullOrWhiteSpace(topUp.CardNumber))
        {
            var innerMeta = new StackPanel { Spacing = 8 };
            innerMeta.Children.Add(new TextBlock { Text = Localizer.L("nobal.cardLabel"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("#A8B0BA") });
            innerMeta.Children.Add(new TextBlock
            {
                Text = topUp.CardNumber, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas, Cascadia Code"),
                FontSize = 26, FontWeight = FontWeights.Bold, Foreground = B("#FFFFFF"), IsTextSelectionEnabled = true,
            });
            if (!string.IsNullOrWhiteSpace(topUp.CardHolder) || !string.IsNullOrWhiteSpace(topUp.BankName))
            {
                // Blank parts are dropped so the separator appears only between two values: holder
                // "A" and bank "B" give "A  ·  B", while holder "A" with a blank bank gives just
                // "A".
                var subtitle = string.Join("  ·  ", new[] { topUp.CardHolder, topUp.BankName }.Where(s => !string.IsNullOrWhiteSpace(s)));
                innerMeta.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = B("#D8FFFFFF") });
            }
            root.Children.Add(new Border
            {
                Background = B("#0FFFFFFF"), BorderBrush = B("#1FFFFFFF"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(18), Child = innerMeta,
            });

            if (!string.IsNullOrWhiteSpace(topUp.Instructions))
                root.Children.Add(new TextBlock { Text = topUp.Instructions, FontSize = 13, Foreground = B("#A8B0BA"),
                                         TextWrapping = TextWrapping.Wrap, LineHeight = 19 });
        }
        else
        {
            root.Children.Add(new TextBlock
            {
                Text = Localizer.L("nobal.noCardHint"), FontSize = 13.5, Foreground = B("#A8B0BA"),
                TextWrapping = TextWrapping.Wrap, LineHeight = 20,
            });
        }

        root.Children.Add(new Border
        {
            Background = B("#14FF3B3B"), BorderBrush = B("#33FF3B3B"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11), Padding = new Thickness(14, 10, 14, 10),
            Child = new TextBlock { Text = Localizer.L("nobal.autoHint"), FontSize = 12.5, Foreground = B("#FF9A9A"), TextWrapping = TextWrapping.Wrap },
        });

        var logout = new Button
        {
            Content = Localizer.L("nobal.logout"), Height = 48, CornerRadius = new CornerRadius(13),
            Background = B("#0FFFFFFF"), BorderBrush = B("#1FFFFFFF"), BorderThickness = new Thickness(1),
            Foreground = B("#D8FFFFFF"), FontSize = 15, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Close runs first so the flag is set and the hide is not cancelled, then the caller's
        // logout action runs.
        logout.Click += (_, _) => { gate.Close(); onLogout(); };
        root.Children.Add(logout);

        dlg.Content = root;
        // The show task is discarded, so Show returns the gate at once while the dialog stays
        // open.
        _ = dlg.ShowAsync();
        return gate;
    }

    private static Border StatTile(string label, string value, string valueHex, int col, System.Func<string, Microsoft.UI.Xaml.Media.SolidColorBrush> B)
    {
        var sp = new StackPanel { Spacing = 3 };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = B("#A8B0BA") });
        sp.Children.Add(new TextBlock
        {
            Text = value, FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFontBlack"],
            FontWeight = FontWeights.Black, FontSize = 20, Foreground = B(valueHex),
        });
        var b = new Border
        {
            Background = B("#0FFFFFFF"), BorderBrush = B("#1FFFFFFF"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16),
            Margin = new Thickness(col == 0 ? 0 : 6, 0, col == 0 ? 6 : 0, 0),
            Child = sp,
        };
        Grid.SetColumn(b, col);
        return b;
    }
}
