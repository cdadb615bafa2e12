using mimeNo.Core.Helpers;
using Xunit;

namespace mimeNo.Tests;

// The colour tokens every themed dialog and page paints with (ColorUtil.Hex).
public class UiLogicTests
{
    [Fact]
    public void Hex_ReadsOpaqueAndAlphaFirstTokens()
    {
        Assert.Equal(Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x3B), ColorUtil.Hex("#FF3B3B"));
        Assert.Equal(Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF), ColorUtil.Hex("#1FFFFFFF"));
        Assert.Throws<FormatException>(() => ColorUtil.Hex("#12345"));
    }
}
