using System;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace mimeNo.UI.Dialogs;

/// <summary>The operator PIN prompt: the caller's title and prompt, a PIN box and Enter / Cancel.
/// Returns the PIN as typed (trimmed), or <c>null</c> when cancelled. Checking the PIN is the caller's job.</summary>
public static class LoginPinDialog
{
    public static async Task<string?> ShowAsync(XamlRoot xamlRoot, string title, string prompt)
    {
        var pinBox = new PasswordBox { PlaceholderText = "PIN" };
        var dlg = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = title,
            Content = new StackPanel { Spacing = 12, Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, pinBox } },
            PrimaryButtonText = Localizer.L("pin.enterBtn"),
            CloseButtonText = Localizer.L("common.cancel"),
            // Enter in the PIN box presses the primary button.
            DefaultButton = ContentDialogButton.Primary,
        };
        try { return await dlg.ShowAsync() == ContentDialogResult.Primary ? pinBox.Password?.Trim() : null; }
        catch (Exception ex) { AgentLogger.Warn($"LoginPinDialog failed: {ex.Message}"); return null; }
    }
}
