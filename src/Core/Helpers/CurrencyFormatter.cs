using System.Globalization;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Money and counts as the pages show them: digits grouped by three with a space
/// ("12 500"), a point before at most two decimals, and the club's currency code after the
/// amount ("12 500 UZS").
/// </summary>
public static class CurrencyFormatter
{
    /// <summary>The currency shown when the theme names none (as ThemeApplier's ClubCurrency).</summary>
    private const string DefaultCurrency = "UZS";

    /// <summary>Invariant number format with a space as the group separator.</summary>
    public static readonly NumberFormatInfo SpaceGrouped = CreateSpaceGrouped();

    /// <summary>An amount with its currency: 12500 → "12 500 UZS", 12.5 → "12.5 UZS".</summary>
    public static string Format(decimal amount, string? currency) =>
        Num(amount) + " " + (string.IsNullOrWhiteSpace(currency) ? DefaultCurrency : currency.Trim());

    /// <summary>A number grouped by spaces, decimals only when present: 1250000 → "1 250 000".</summary>
    public static string Num(decimal value) => value.ToString("#,0.##", SpaceGrouped);

    private static NumberFormatInfo CreateSpaceGrouped()
    {
        var nfi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        nfi.NumberGroupSeparator = " ";
        nfi.NumberDecimalSeparator = ".";
        return NumberFormatInfo.ReadOnly(nfi);
    }
}
