/*
 * Splash page whose only behaviour is showing a status line its caller sets.
 */
namespace mimeNo.UI.Pages;

using Microsoft.UI.Xaml.Controls;

public sealed partial class SplashPage : Page
{
    public SplashPage() => this.InitializeComponent();

    /// <summary>Updates the visible status line.</summary>
    public void SetStatus(string text)
    {
        StatusText.Text = text;
    }
}
