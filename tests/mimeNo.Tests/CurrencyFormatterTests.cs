/*
 * CurrencyFormatter groups thousands with spaces and appends the currency, using UZS when the
 * currency is null or empty; whole amounts show no decimals and fractional ones round to two.
 */
using mimeNo.Core.Helpers;
using Xunit;

namespace mimeNo.Tests;

public class CurrencyFormatterTests
{
    [Fact]
    public void FormatsAmountsAsThePagesShowThem()
    {
        Assert.Equal("12 500 UZS", CurrencyFormatter.Format(12500, null));
        Assert.Equal("1 250 000 USD", CurrencyFormatter.Format(1_250_000m, "USD"));
        Assert.Equal("166.67 UZS", CurrencyFormatter.Format(166.666m, ""));
        Assert.Equal("950", CurrencyFormatter.Num(950));
        Assert.Equal("1 234 568", 1_234_567.89m.ToString("N0", CurrencyFormatter.SpaceGrouped));
    }
}
