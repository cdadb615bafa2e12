/*
 * Builds a dark-themed modal ContentDialog in code that lists packages as clickable cards,
 * followed by a pay-as-you-go button and a logout button, and resolves to a PackageChoice. The
 * button handlers and the dialog's Closing event all complete one shared TaskCompletionSource, and
 * the first TrySetResult wins. Each button sets its result before calling Hide, so the Cancelled
 * result from Closing cannot replace it. ShowAsync awaits that result, then the dialog's own show
 * operation, and turns any exception into a Cancelled choice. BuildPackageCard and FormatDuration
 * produce each card's contents, and Brush turns hex strings into brushes for both.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.UI.Dialogs;

public static class PackagePickerDialog
{
    /// <summary>
    /// Shows the "pick a tariff / pay as you go" dialog and returns the user's
    /// choice. <paramref name="balance"/> is the available PAYG wallet balance —
    /// packages priced above it are shown greyed out / non-selectable so the
    /// user can't start something the wallet can't cover.
    /// </summary>
    public static async Task<PackageChoice> ShowAsync(XamlRoot xamlRoot, PackageDto[] packages,
        string currency, long? balance = null, string paygSubtitle = null)
    {
        // Any failure while building or showing the dialog is caught below, logged and reported as
        // Cancelled, so callers always get a choice back.
        try
        {
            var dlg = new ContentDialog
            {
                XamlRoot = xamlRoot,
                RequestedTheme = ElementTheme.Dark,
                Background = Brush("#14171B"),
                CornerRadius = new CornerRadius(22)
            };

            // This is the single completion point shared by the Closing handler and every button;
            // only the first TrySetResult takes effect.
            var tcs = new TaskCompletionSource<PackageChoice>();
            // This covers closes not started by a button handler. When a button calls Hide, its
            // own result is already set, so this call does nothing.
            dlg.Closing += (_, _) => tcs.TrySetResult(new PackageChoice(PackageChoiceKind.Cancelled));

            // ---- header: icon + title + subtitle ----
            var header = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 13 };

            var headerGlyph = new FontIcon { Glyph = "\uE7BF", FontSize = 19 };
            headerGlyph.Foreground = Brush("#FF3B3B");
            header.Children.Add(new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(13),
                Background = Brush("#1FFF3B3B"), Child = headerGlyph
            });

            var headText = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            headText.Children.Add(new TextBlock
            {
                Text = Localizer.L("pkg.pickTitle"), FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFont"],
                FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, Foreground = Brush("#FFFFFF")
            });
            // Without a balance the generic subtitle is shown; with one, the formatted balance is
            // inserted into the localized balance line.
            headText.Children.Add(new TextBlock
            {
                Text = balance is null
                    ? Localizer.L("pkg.pickSub")
                    : string.Format(Localizer.L("pkg.balanceLine"), CurrencyFormatter.Format(balance.Value, currency)),
                FontSize = 12.5, Foreground = Brush("#A8B0BA")
            });
            header.Children.Add(headText);

            // ---- package cards: name · meta · price ----
            var cards = new StackPanel { Spacing = 10 };
            // Each package becomes one card, in array order.
            foreach (var p in packages)
            {
                // A null balance means no limit, so every card is selectable. Otherwise the price
                // must not exceed the balance: a balance of 500 allows a price of 500 but not 501.
                var affordable = balance is null || p.PackagePrice <= balance.Value;
                var card = BuildPackageCard(p, currency, Brush, affordable);
                if (affordable)
                {
                    // The id is copied into a local so the click handler reports this card's id.
                    var tariffId = p.Id;
                    card.Click += (_, _) =>
                    {
                        // The result is set before Hide so the Cancelled result from the Closing
                        // handler cannot win.
                        tcs.TrySetResult(new PackageChoice(PackageChoiceKind.Package, tariffId));
                        dlg.Hide();
                    };
                }
                else
                {
                    // Unaffordable cards get no click handler and also ignore pointer input. The
                    // reduced opacity, together with the red text from BuildPackageCard, marks
                    // them as unavailable.
                    card.IsHitTestVisible = false;
                    card.Opacity = 0.5;
                }
                cards.Children.Add(card);
            }
            // Long package lists scroll vertically once they reach 360 in height, instead of
            // stretching the dialog; horizontal scrolling is off.
            var cardsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Disabled,
                MaxHeight = 360,
                Content = cards
            };

            // ---- Pay as you go: label + subtitle left, chevron right ----
            var paygBtn = new Button
            {
                Height = 52, CornerRadius = new CornerRadius(13),
                Background = Brush("#0FFFFFFF"), BorderBrush = Brush("#1FFFFFFF"), BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 0, 16, 0)
            };

            // The text stack takes the remaining width and the chevron takes only what it needs.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = Localizer.L("pkg.payg"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 14.5, Foreground = Brush("#FFFFFF")
            });
            // A caller-supplied subtitle replaces the default one and is drawn green rather than
            // grey. A null, empty or whitespace value falls back to the localized default.
            text.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(paygSubtitle) ? Localizer.L("pkg.paygSub") : paygSubtitle,
                FontSize = 12, Foreground = string.IsNullOrWhiteSpace(paygSubtitle) ? Brush("#A8B0BA") : Brush("#34D399")
            });
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 0);
            g.Children.Add(text);

            var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 13, Foreground = Brush("#A8B0BA"), VerticalAlignment = VerticalAlignment.Center };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(chevron, 1);
            g.Children.Add(chevron);

            paygBtn.Content = g;
            // Like the package cards, this sets its result first and then hides the dialog.
            paygBtn.Click += (_, _) => { tcs.TrySetResult(new PackageChoice(PackageChoiceKind.PayAsYouGo)); dlg.Hide(); };

            // ---- Logout ----
            var logoutBtn = new Button
            {
                Content = Localizer.L("pkg.logout"), Height = 46, CornerRadius = new CornerRadius(13),
                Background = Brush("#00000000"), BorderThickness = new Thickness(0),
                Foreground = Brush("#FF6B6B"), FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The logout choice uses the same set-then-hide order, so Closing cannot overwrite it
            // with Cancelled.
            logoutBtn.Click += (_, _) => { tcs.TrySetResult(new PackageChoice(PackageChoiceKind.Logout)); dlg.Hide(); };

            // The content stacks header, package list, pay-as-you-go and logout from top to
            // bottom, at a fixed width of 420.
            dlg.Content = new StackPanel
            {
                Width = 420, Spacing = 12,
                Children = { header, cardsScroll, paygBtn, logoutBtn }
            };

            // The show operation is started but not awaited yet, because the answer comes from
            // tcs, which a button may complete while the dialog is still open.
            var showOp = dlg.ShowAsync();
            // This waits for whichever completes first: a button handler or the Closing event.
            var choice = await tcs.Task;
            // The show operation is then awaited so the dialog finishes closing. Any exception
            // from it is discarded, since the choice is already known.
            try { await showOp; } catch { }
            return choice;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the caller sees an ordinary cancellation.
            AgentLogger.Warn("PackagePickerDialog failed: " + ex.Message);
            return new PackageChoice(PackageChoiceKind.Cancelled);
        }
    }

    /// <summary>
    /// One package card — semibold white name and neutral duration on the left,
    /// green price right-aligned. Long names are trimmed with an ellipsis.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Button BuildPackageCard(PackageDto p, string currency,
        System.Func<string, SolidColorBrush> B, bool affordable = true)
    {
        // The name/duration column stretches and trims, while the price column sizes to its
        // content, so the price is not squeezed by long names.
        var row = new Microsoft.UI.Xaml.Controls.Grid { VerticalAlignment = VerticalAlignment.Center };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textCol = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        textCol.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(p.Name) ? Localizer.L("dash.tariff") : p.Name,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, Foreground = B("#FFFFFF"),
            TextTrimming = TextTrimming.CharacterEllipsis                       // very long names get cut off
        });
        // For unaffordable packages, the localized insufficient-funds note is appended to the
        // duration and the line turns red.
        textCol.Children.Add(new TextBlock
        {
            Text = affordable
                ? FormatDuration(p.PackageDuration)
                : FormatDuration(p.PackageDuration) + " · " + Localizer.L("pkg.insufficient"),
            FontSize = 12.5, Foreground = affordable ? B("#A8B0BA") : B("#FF6B6B")
        });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(textCol, 0);
        row.Children.Add(textCol);

        // The price is formatted with the same currency as the header's balance line, so the two
        // can be compared directly.
        var price = new TextBlock
        {
            Text = CurrencyFormatter.Format(p.PackagePrice, currency),
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFontBlack"],
            FontWeight = Microsoft.UI.Text.FontWeights.Black, FontSize = 19, Foreground = B("#34D399"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(price, 1);
        row.Children.Add(price);

        // The card is returned as a Button so ShowAsync can either attach a Click handler or
        // disable hit testing. Stretched content lets the price column reach the right edge.
        return new Microsoft.UI.Xaml.Controls.Button
        {
            Content = row,
            Height = 68,
            CornerRadius = new CornerRadius(14),
            Background = B("#0FFFFFFF"),
            BorderBrush = B("#1FFFFFFF"), BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Converts a duration in minutes into a short localized label for the card's second line.
    /// </summary>
    private static string FormatDuration(int minutes)
    {
        // Zero or negative durations give an empty label.
        if (minutes <= 0) return "";
        // Durations under an hour stay in minutes, so 45 gives "45" followed by the short minute
        // unit.
        if (minutes < 60) return $"{minutes} {Localizer.L("common.minShort")}";
        // Longer durations become hours with at most one decimal: 90 gives 1.5, 120 gives 2, and
        // 100 gives 1.7 after rounding.
        return $"{(minutes / 60.0):0.#} {Localizer.L("common.hourShort")}";
    }

    /// <summary>
    /// Creates a new brush on every call from the colour parsed by ColorUtil.Hex. It is passed to
    /// BuildPackageCard as its B parameter.
    /// </summary>
    internal static SolidColorBrush Brush(string hex) => new SolidColorBrush(ColorUtil.Hex(hex));
}
