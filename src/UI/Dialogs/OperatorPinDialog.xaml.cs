/*
 * Prompts for a PIN and checks it with the server while the dialog stays open. The primary-button
 * handler rejects short input, calls the verification API, and either lets the dialog close with
 * VerifiedOperator set or cancels the close and shows an error; RequestAsync reads that property
 * only on a Primary result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using App = mimeNo.App;

namespace mimeNo.UI.Dialogs;

/// <summary>
/// Asks the operator for their personal PIN and verifies it against the server. Returns the
/// <see cref="VerifyPinResponse"/> on success, null if cancelled.
/// </summary>
public sealed partial class OperatorPinDialog : ContentDialog
{
    public VerifyPinResponse? VerifiedOperator { get; private set; }

    public OperatorPinDialog()
    {
        InitializeComponent();
        PrimaryButtonClick += OnPrimary;
    }

    private async void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Holds the close decision until the async check finishes; the finally block completes it
        // on every path, early returns included.
        var deferral = args.GetDeferral();
        try
        {
            var pin = PinInput.Password?.Trim() ?? string.Empty;
            // Checked after trimming: "  12 " becomes "12", length 2, and is rejected without a
            // server call.
            if (pin.Length < 3)
            {
                ShowError(Localizer.L("pin.tooShort"));
                args.Cancel = true;
                return;
            }

            SetBusy(true);
            // Stays null if the call throws, which selects the server-unavailable message instead
            // of the wrong-PIN one.
            VerifyPinResponse? response = null;
            try
            {
                response = await App.AgentApi.VerifyOperatorPinAsync(pin);
            }
            catch (Exception ex)
            {
                AgentLogger.Warn($"verify-pin threw: {ex.Message}");
            }
            SetBusy(false);

            if (response is not null && response.Ok)
            {
                VerifiedOperator = response;
                return;                              // dialog closes with Primary; VerifiedOperator set
            }

            // A response with Ok false means a wrong PIN; the input is cleared and refocused for
            // another try.
            ShowError(response is null ? Localizer.L("pin.serverUnavail") : Localizer.L("pin.wrong"));
            args.Cancel = true;
            PinInput.Password = string.Empty;
            PinInput.Focus(FocusState.Programmatic);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        Spinner.IsActive = busy;
        PinInput.IsEnabled = !busy;
        // Both buttons are disabled during the request, so the dialog cannot be resubmitted or
        // cancelled mid-check.
        IsPrimaryButtonEnabled = !busy;
        IsSecondaryButtonEnabled = !busy;
    }

    /// <summary>
    /// Shows the dialog and returns the verified operator, or null when
    /// the user cancels.
    /// </summary>
    public static async Task<VerifyPinResponse?> RequestAsync(XamlRoot root)
    {
        var dlg = new OperatorPinDialog { XamlRoot = root };
        return await dlg.ShowAsync() == ContentDialogResult.Primary ? dlg.VerifiedOperator : null;
    }
}
