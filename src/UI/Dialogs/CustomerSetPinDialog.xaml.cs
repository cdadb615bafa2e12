/*
 * Code-behind for a XAML PIN dialog that stays open until the customer service accepts a valid
 * PIN. OnPrimary runs on the Save button. It holds a deferral while it validates the input and
 * awaits SetPinAsync, and it sets args.Cancel on every failure so the dialog stays up and shows
 * the error. PinSet becomes true only on an Ok outcome, and RequestAsync combines it with the
 * Primary result.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;

namespace mimeNo.UI.Dialogs;

/// <summary>
/// Set / change the customer PIN. Flow: type the new 4-digit PIN twice, then
/// it is sent through the customer service; the dialog stays open and shows
/// an error if the PIN is invalid, does not match or could not be saved.
/// </summary>
public sealed partial class CustomerSetPinDialog : ContentDialog
{
    public bool PinSet { get; private set; }

    public CustomerSetPinDialog()
    {
        this.InitializeComponent();
        ApplyTexts();
        PrimaryButtonClick += OnPrimary;
    }

    private void ApplyTexts()
    {
        Title = Localizer.L("setpin.title");
        PrimaryButtonText = Localizer.L("setpin.save");
        SecondaryButtonText = Localizer.L("setpin.cancel");
        SubtitleText.Text = Localizer.L("setpin.subtitle");
        NewPinLabel.Text = Localizer.L("setpin.new");
        RepeatPinLabel.Text = Localizer.L("setpin.repeat");
        HintText.Text = Localizer.L("setpin.hint");
    }

    private async void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The deferral makes the dialog wait for the awaited call before it acts on args.Cancel.
        // It is completed in finally, so it is released on every path, including exceptions.
        var deferral = args.GetDeferral();
        try
        {
            var newPin = PinInput.Password ?? "";
            var confirm = PinConfirmInput.Password ?? "";

            // The PIN must be exactly four characters, each a digit: "0427" passes, while "427"
            // and "04a7" fail before any service call.
            if (newPin.Length != 4 || !System.Linq.Enumerable.All(newPin, char.IsDigit))
            {
                ShowError(Localizer.L("setpin.errLen"));
                args.Cancel = true;
                return;
            }
            if (newPin != confirm)
            {
                ShowError(Localizer.L("setpin.errMismatch"));
                args.Cancel = true;
                return;
            }

            SetBusy(true);
            var outcome = await App.CustomerService.SetPinAsync(newPin, null);
            // Re-enabling the inputs before the switch lets the user edit and retry after any
            // error outcome; the catch block does the same when SetPinAsync throws.
            SetBusy(false);

            switch (outcome)
            {
                case SetCustomerPinOutcome.Ok:
                    PinSet = true;
                    break;
                case SetCustomerPinOutcome.Unauthorized:
                    ShowError(Localizer.L("setpin.errChange"));
                    args.Cancel = true;
                    break;
                case SetCustomerPinOutcome.NotDeployed:
                    ShowError(Localizer.L("setpin.errUnavail"));
                    args.Cancel = true;
                    break;
                // Any outcome other than the three named ones is reported as a network error.
                default:
                    ShowError(Localizer.L("setpin.errNet"));
                    args.Cancel = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"SetPinDialog primary threw: {ex.Message}");
            SetBusy(false);
            ShowError(Localizer.L("setpin.errGeneric"));
            args.Cancel = true;
        }
        finally { deferral.Complete(); }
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
        PinConfirmInput.IsEnabled = !busy;
        // Both buttons are disabled during the call, so a second Save or a Cancel cannot start
        // while the request is in flight.
        IsPrimaryButtonEnabled = !busy;
        IsSecondaryButtonEnabled = !busy;
    }

    /// <summary>Show the dialog modally; returns true if a new PIN was set.</summary>
    public static async Task<bool> RequestAsync(XamlRoot root)
    {
        var dlg = new CustomerSetPinDialog { XamlRoot = root };
        // ShowAsync returns Primary only when OnPrimary did not cancel the close, and PinSet
        // confirms that the service reported Ok.
        return await dlg.ShowAsync() == ContentDialogResult.Primary && dlg.PinSet;
    }
}
