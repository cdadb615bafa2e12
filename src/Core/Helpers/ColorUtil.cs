using System.Globalization;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Colour tokens as the pages write them: "#RRGGBB" (opaque) or "#AARRGGBB" (alpha first, as XAML
/// reads it). The leading '#' is optional.
/// </summary>
public static class ColorUtil
{
    /// <summary>"#FF3B3B" → (255, 255, 59, 59); "#1FFFFFFF" → (31, 255, 255, 255).</summary>
    public static Windows.UI.Color Hex(string hex)
    {
        var s = (hex ?? string.Empty).Trim().TrimStart('#');
        // Six digits carry no alpha and are opaque; eight carry the alpha first.
        if (s.Length == 6) s = "FF" + s;
        if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            throw new FormatException($"Not a #RRGGBB or #AARRGGBB colour: '{hex}'");
        return Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
