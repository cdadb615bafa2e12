/*
 * Page code-behind that only loads its XAML-defined layout and adds no further logic.
 */
using mimeNo.Core.Helpers;
using mimeNo.UI.Services;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace mimeNo.UI.Pages;

public sealed partial class SessionEndingPage : Page
{
    public SessionEndingPage() => InitializeComponent();
}
