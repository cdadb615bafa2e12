using System;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace mimeNo.UI.Dialogs;

/// <summary>What the customer picked when their package ran out.</summary>
public enum PackageEndChoice
{
    /// <summary>Keep playing, charged per minute from the balance: back to the game.</summary>
    Continue,
    /// <summary>Pick and buy a new package.</summary>
    BuyNew,
    /// <summary>End the session and log out.</summary>
    Finish,
}

/// <summary>The "package ended" prompt: new package, finish, or continue from the balance. Closing it any
/// other way counts as <see cref="PackageEndChoice.Continue"/>.</summary>
public static class PackageEndDialog
{
    public static async Task<PackageEndChoice> ShowAsync(XamlRoot xamlRoot)
    {
        var dlg = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = Localizer.L("pkgend.title"),
            Content = new TextBlock { Text = Localizer.L("pkgend.body"), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = Localizer.L("pkgend.buyNew"),
            SecondaryButtonText = Localizer.L("pkgend.finish"),
            CloseButtonText = Localizer.L("pkgend.continue"),
            DefaultButton = ContentDialogButton.Primary,
        };
        try
        {
            return await dlg.ShowAsync() switch
            {
                ContentDialogResult.Primary => PackageEndChoice.BuyNew,
                ContentDialogResult.Secondary => PackageEndChoice.Finish,
                _ => PackageEndChoice.Continue,
            };
        }
        catch (Exception ex) { AgentLogger.Warn($"PackageEndDialog failed: {ex.Message}"); return PackageEndChoice.Continue; }
    }
}
