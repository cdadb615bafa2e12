using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Windows.System;

namespace mimeNo.UI.Pages;

/// <summary>
/// Startup page shown when <c>AgentKey</c> is missing or invalid. HARD BLOCK: no Dashboard boot
/// must proceed until GetAuthToken succeeds.
/// </summary>
public sealed partial class ProvisioningRequiredPage : Page
{
    /// <summary>
    /// The whole trimmed input must be the 8-4-4-4-12 hex form. Surrounding whitespace is trimmed
    /// before matching, but braces or any prefix fail.
    /// </summary>
    private static readonly Regex GuidPattern = new(
        @"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");

    // Initial-enrollment countdown. Cancelled when the page
    // navigates away (OnNavigatedFrom).
    private CancellationTokenSource? _enrollCts;

    /// <summary>
    /// True while the token field is shown. It decides which check OnInputChanged applies and which
    /// path SubmitAsync takes.
    /// </summary>
    private bool _tokenMode;

    public ProvisioningRequiredPage()
    {
        InitializeComponent();
        HostnameText.Text = "PC: " + Environment.MachineName;
        // NonActivatingWindow (z-order watchdog) means the window never becomes
        // foreground/active on the Activated event — only on the content's Loaded
        // event, once UIA tree and focus target are realized. Focusing here makes
        // the very first paint from a non-focused state land with a caret in the
        // field, instead of requiring a window-focus toggle (alt-tab etc.) first.
        Loaded += (_, _) => AgentKeyInput.Focus(FocusState.Programmatic);
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A true parameter opens the page straight into the waiting view. Any other parameter, or
        // none, leaves key entry.
        if (e.Parameter is bool pending && pending)
        {
            EnterEnrollMode();
        }
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Stops polling so a late outcome cannot update this page or raise AgentProvisioned after
        // it has been left.
        _enrollCts?.Cancel();
        base.OnNavigatedFrom(e);
    }

    // Initial-enrollment block: the non-dismissible header +
    // spinner with a status-text countdown.
    private void EnterEnrollMode()
    {
        // Hide every input so nothing can be submitted while the poll runs.
        KeyFieldPanel.Visibility = Visibility.Collapsed;
        TokenFieldPanel.Visibility = Visibility.Collapsed;
        ModeSwitchBtn.Visibility = Visibility.Collapsed;
        SubmitBtn.Visibility = Visibility.Collapsed;
        FooterHint.Visibility = Visibility.Collapsed;
        EnrollPanel.Visibility = Visibility.Visible;
        EnrollSpinner.IsActive = true;
        EnrollStatusText.Text = Localizer.L("prov.enroll.connecting");

        // A fresh source on each entry, because a rejected enrollment can lead back here through
        // the token path.
        _enrollCts = new CancellationTokenSource();
        // Not awaited. RunEnrollAsync catches exceptions from the poll itself and logs them.
        _ = RunEnrollAsync(_enrollCts.Token);
    }

    private async Task RunEnrollAsync(CancellationToken ct)
    {
        EnrollOutcome outcome;
        try
        {
            outcome = await App.Enroll.PollUntilResolvedAsync(status =>
            {
                // Status text is updated through the dispatcher so the callback never touches
                // controls directly.
                DispatcherQueue.TryEnqueue(() => EnrollStatusText.Text = StatusText(status));
            }, ct);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Enroll flow: " + ex.Message);
            return; // cancelled (navigated away) or unexpected error
        }

        // The poll can return normally after cancellation was requested, so leaving the page still
        // wins.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // The outcome changes controls and app state, so it is handled on the UI thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (outcome == EnrollOutcome.Approved)
            {
                AgentLogger.Info("Enrollment approved — advancing startup flow.");
                // The AuthStep token validation runs before the enrollment block, so
                // Authorized may have already been cached as false. Drop that verdict
                // and raise the event UNCONDITIONALLY — otherwise Dashboard boot could
                // stall forever because the UI never re-entered the AuthStep.
                App.AgentAuth.Invalidate();
                App.RaiseAgentProvisioned();
                return;
            }
            // Any other outcome leaves the spinner running with the last status text.
            if (outcome == EnrollOutcome.Rejected || outcome == EnrollOutcome.InvalidToken)
            {
                EnrollSpinner.IsActive = false;
                EnrollStatusText.Text = Localizer.L(
                    outcome == EnrollOutcome.InvalidToken ? "prov.enroll.invalidToken" : "prov.enroll.rejected");
                // Safety net: the agent key box becomes available as a legacy
                // fallback; the Exit button remains the primary recovery path.
                KeyFieldPanel.Visibility = Visibility.Visible;
                SubmitBtn.Visibility = Visibility.Visible;
                FooterHint.Visibility = Visibility.Visible;
                ModeSwitchBtn.Visibility = Visibility.Visible;
                // Back to key mode so the restored panel and the switch label agree.
                _tokenMode = false;
                ModeSwitchText.Text = Localizer.L("prov.useEnrollToken");
                ModeSwitchIcon.Glyph = "";
                // Recompute Submit for the current key text. The event args are not read, so null
                // is passed.
                OnInputChanged(this, null!);
            }
        });
    }

    /// <summary>
    /// An unknown status falls back to the "connecting" text.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "PENDING" => Localizer.L("prov.enroll.pending"),
        "APPROVED" => Localizer.L("prov.enroll.approved"),
        "REJECTED" => Localizer.L("prov.enroll.rejected"),
        _ => Localizer.L("prov.enroll.connecting"),
    };

    // ── MODE SWITCH ────────────────────────────────────────────────────────

    private void OnToggleModeClick(object sender, RoutedEventArgs e)
    {
        _tokenMode = !_tokenMode;
        KeyFieldPanel.Visibility = _tokenMode ? Visibility.Collapsed : Visibility.Visible;
        TokenFieldPanel.Visibility = _tokenMode ? Visibility.Visible : Visibility.Collapsed;
        ModeSwitchText.Text = Localizer.L(_tokenMode ? "prov.useAgentKey" : "prov.useEnrollToken");
        ModeSwitchIcon.Glyph = _tokenMode ? "\uE192" : "\uE8D7";
        HideError();
        // Re-run validation so Submit reflects the field that just became visible.
        OnInputChanged(sender, null!);
        (_tokenMode ? EnrollTokenInput : AgentKeyInput).Focus(FocusState.Programmatic);
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        if (_tokenMode)
        {
            var len = (EnrollTokenInput.Text?.Trim() ?? string.Empty).Length;
            // Only a length floor of 8 trimmed characters applies here. The token content itself
            // is not checked on this page.
            SubmitBtn.IsEnabled = len >= 8;
        }
        else
        {
            var value = AgentKeyInput.Text?.Trim() ?? string.Empty;
            // Submit is enabled only for a well-formed key.
            SubmitBtn.IsEnabled = GuidPattern.IsMatch(value);
        }
        HideError();
    }

    private void OnInputKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter && SubmitBtn.IsEnabled)
        {
            // Enter takes the same path as clicking, under the same enabled gate.
            _ = SubmitAsync();
        }
    }

    private async void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        await SubmitAsync();
    }

    private void SubmitEnrollToken()
    {
        var token = EnrollTokenInput.Text?.Trim() ?? string.Empty;
        // The same 8-character floor as OnInputChanged, checked again at submit time.
        if (token.Length < 8)
        {
            return;
        }
        try
        {
            // The token is persisted before enrollment restarts. If saving throws, the page stays
            // in token mode with an error and no poll starts.
            App.ConfigManager.Current.EnrollToken = token;
            App.ConfigManager.Save();
            AgentLogger.Info("Enroll token entered on the provisioning page — restarting enrollment.");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Saving the enroll token failed: " + ex.Message);
            ShowError(Localizer.L("prov.tokenSaveFailed"));
            return;
        }

        // Clear token mode to match the enrollment view, which hides both fields.
        _tokenMode = false;
        TokenFieldPanel.Visibility = Visibility.Collapsed;
        ModeSwitchText.Text = Localizer.L("prov.useEnrollToken");
        ModeSwitchIcon.Glyph = "";
        EnterEnrollMode();
    }

    private async void OnExitAgentClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures are only logged. An async void handler must not let an exception escape.
            await App.RequestStopFromProvisioningAsync();
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Stop from provisioning failed: " + ex.Message);
        }
    }

    private async Task SubmitAsync()
    {
        if (_tokenMode)
        {
            SubmitEnrollToken();
            return;
        }
        var provided = AgentKeyInput.Text?.Trim() ?? string.Empty;
        // Re-validate here, whatever triggered the submit.
        if (!GuidPattern.IsMatch(provided))
        {
            ShowError("Неверный формат ключа (требуется UUID)");
            return;
        }

        // Input stays locked from the save until the server verdict, so the key cannot change in
        // between.
        SetBusy(true);
        try
        {
            // Persist BEFORE remote auth (AgentApi.SendHandshake reads AgentKey from CredStore).
            if (!App.ConfigManager.SetAgentKey(provided))
            {
                ShowError("Не удалось сохранить ключ в Credential Manager");
                return;
            }
            // Fresh verdict from the server for the just-entered key (AgentWatchdog
            // last-known-good semantics are for background polling — not here).
            App.AgentAuth.Invalidate();
            // Every failure after the key was saved rolls the key back.
            try
            {
                var token = await App.AgentAuth.EnsureValidAsync();
                // An empty token without an exception is reported as an unreachable server.
                if (string.IsNullOrEmpty(token))
                {
                    // Live auth failed on the very key the operator just typed — roll it
                    // back so a stale/invalid value does not survive in the credential
                    // store.
                    RollbackKey();
                    ShowError("Сервер недоступен. Проверьте интернет и попробуйте ещё раз");
                    return;
                }
            }
            catch (AgentAuthException authEx) when (authEx.StatusCode == HttpStatusCode.Unauthorized)
            {
                // 401 = authoritative rejection: the key was just persisted but the
                // backend refuses it. Truly bad key → roll back so the stale value
                // does not survive in the credential store.
                RollbackKey();
                ShowError("Ключ отклонён сервером (недействителен, отозван или станция отключена)");
                return;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Provisioning auth failed: " + ex.Message);
                RollbackKey();
                ShowError("Ошибка авторизации: " + ex.Message);
                return;
            }

            AgentLogger.Info("Provisioning successful — AgentKey accepted by backend.");
            // App.xaml.cs owns the AgentProvisioned listener. It raises a Dashboard
            // re-check by switching to the Dashboard gate, so this page must not try
            // to enter the instance-guarded boot path here.
            App.RaiseAgentProvisioned();
        }
        finally
        {
            // Runs on every return path. Submit comes back only if the key text is still a valid
            // UUID.
            SetBusy(false);
        }
    }

    private static void RollbackKey()
    {
        // The stored key and the cached verdict are cleared together, so no verdict outlives the
        // key.
        App.ConfigManager.ClearAgentKey();
        App.AgentAuth.Invalidate();
        AgentLogger.Info("Provisioning rolled back — AgentKey cleared from CredStore.");
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorBorder.Visibility = Visibility.Collapsed;
    }

    private void SetBusy(bool busy)
    {
        SubmitSpinner.IsActive = busy;
        SubmitSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        AgentKeyInput.IsEnabled = !busy;
        SubmitBtn.IsEnabled = !busy && GuidPattern.IsMatch(AgentKeyInput.Text?.Trim() ?? string.Empty);
    }
}
