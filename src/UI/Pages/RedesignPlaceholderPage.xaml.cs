using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace mimeNo.UI.Pages;

/// <summary>
/// Temporary route target for menu entries whose redesigned screen has not
/// shipped yet. Displays the label passed as the navigation parameter.
/// </summary>
public sealed partial class RedesignPlaceholderPage : Page
{
    public RedesignPlaceholderPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing or non-string parameter leaves the label text as set in the page markup.
        if (e.Parameter is string label)
        {
            ScreenLabel.Text = label;
        }
    }
}
