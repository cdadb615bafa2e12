using System;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace mimeNo.UI.Dialogs;

/// <summary>A plain message with one OK button, shown on the app's main window
/// (<see cref="App.MainWindow"/>) in the dark dialog look of <see cref="ConfirmDialog"/>.</summary>
public sealed class MessageDialog
{
    private readonly string _content;
    private readonly string _title;

    public MessageDialog(string content, string title)
    {
        _content = content;
        _title = title;
    }

    /// <summary>Completes when the message is closed. Without a window on screen the message is only logged.</summary>
    public async Task ShowAsync()
    {
        var xamlRoot = App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot is null)
        {
            AgentLogger.Warn($"Message not shown (no window): {_title} — {_content}");
            return;
        }
        var dlg = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Background = new SolidColorBrush(ColorUtil.Hex("#14171B")),
            CornerRadius = new CornerRadius(22),
            Title = _title,
            Content = new TextBlock { Text = _content, FontSize = 14, Foreground = new SolidColorBrush(ColorUtil.Hex("#A8B0BA")), TextWrapping = TextWrapping.Wrap, LineHeight = 20, MaxWidth = 380 },
            CloseButtonText = Localizer.L("common.ok"),
            DefaultButton = ContentDialogButton.Close,
        };
        await dlg.ShowAsync();
    }
}
