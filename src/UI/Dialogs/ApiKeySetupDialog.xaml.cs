using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;

namespace mimeNo.UI.Dialogs;

/// <summary>
/// App-access setup dialog.
///
/// Lets the operator paste a new AgentKey. Saving persists the key, then — once the server
/// confirms it accepts the key — the agent relaunches so the new key takes effect across
/// all subsystems.
/// </summary>
public sealed partial class ApiKeySetupDialog : ContentDialog
{
    /// <summary>
    /// Anchored 8-4-4-4-12 hex form; braces, parentheses or extra characters do not match.
    /// </summary>
    private static readonly Regex GuidPattern = new(
        @"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");

    public ApiKeySetupDialog()
    {
        InitializeComponent();
        StationText.Text = $"PC: {App.ConfigManager.Current.PcLabel}  ·  {Environment.MachineName}";
        ServerText.Text = App.ConfigManager.Current.ServerUrl;
        CurrentKeyText.Text = Localizer.L("apikey.current") + MaskKey(App.ConfigManager.Current.AgentKey);
        // Focus the input once the dialog has loaded.
        Loaded += (_, _) => AgentKeyInput.Focus(FocusState.Programmatic);
    }

    private void OnInputChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Input is trimmed, so surrounding whitespace from a paste still enables Save.
        SaveBtn.IsEnabled = GuidPattern.IsMatch(AgentKeyInput.Text?.Trim() ?? string.Empty);
        HideError();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Hide();

    private async void OnSaveClick(object sender, RoutedEventArgs e) => await ApplyAsync();

    private async Task ApplyAsync()
    {
        string key = AgentKeyInput.Text?.Trim() ?? string.Empty;
        // Checked again here so a key reaching this point without a fresh text change is still
        // validated.
        if (!GuidPattern.IsMatch(key))
        {
            ShowError(Localizer.L("apikey.badFormat"));
            return;
        }

        string previousKey = App.ConfigManager.Current.AgentKey;
        // Comparison ignores case, so the current key typed in other letter case is treated as
        // already in use.
        if (string.Equals(previousKey, key, StringComparison.OrdinalIgnoreCase))
        {
            ShowError(Localizer.L("apikey.inUse"));
            return;
        }

        // Disables input, Save and Cancel so the dialog can't be closed or resubmitted mid-probe.
        SetBusy(true);

        // Persist the new key before the probe so the authentication below uses it.
        if (!App.ConfigManager.SetAgentKey(key))
        {
            ShowError(Localizer.L("apikey.saveFailed"));
            SetBusy(false);
            return;
        }

        // Drop the current session and re-authenticate with the key as it now stands in
        // config. A server rejection surfaces as a 401 AgentAuthException; an unreachable
        // server yields no token.
        App.AgentAuth.Invalidate();
        try
        {
            var token = await App.AgentAuth.EnsureValidAsync();
            if (string.IsNullOrEmpty(token))
            {
                // Auth server unreachable. Revert the key so a future retry starts from a
                // clean state.
                RestorePreviousKey(previousKey);
                ShowError(Localizer.L("apikey.serverDown"));
                SetBusy(false);
                return;
            }
        }
        catch (AgentAuthException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Server rejected this key. Revert to the previous credential.
            RestorePreviousKey(previousKey);
            ShowError(Localizer.L("apikey.rejected"));
            SetBusy(false);
            return;
        }
        catch (Exception ex)
        {
            // Unexpected — treat as transient so the operator can retry without losing
            // their previous working credential.
            AgentLogger.Warn("API-key update auth failed: " + ex.Message);
            RestorePreviousKey(previousKey);
            ShowError(Localizer.L("apikey.authError") + ex.Message);
            SetBusy(false);
            return;
        }

        // Key validated against the server. Relaunch so every subsystem starts with it.
        AgentLogger.Info("AgentKey updated by operator — relaunching to apply.");
        // The new instance is started first, logs are flushed, then this process is killed;
        // killing skips normal shutdown, so unflushed log entries would be lost.
        StartupManager.RelaunchSelf();
        // A flush failure is ignored so it can't stop the kill.
        try { Serilog.Log.CloseAndFlush(); } catch { }
        Process.GetCurrentProcess().Kill();
    }

    private static void RestorePreviousKey(string previousKey)
    {
        // An empty previous key is cleared rather than stored as an empty value.
        if (!string.IsNullOrEmpty(previousKey))
            App.ConfigManager.SetAgentKey(previousKey);
        else
            App.ConfigManager.ClearAgentKey();

        // Drop any cached session state for the rejected key so the next operation
        // re-authenticates against the credential now in config.
        App.AgentAuth.Invalidate();

        AgentLogger.Info("API-key update rolled back — previous key restored.");
    }

    private static string MaskKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return Localizer.L("apikey.notConfigured");
        // Keys of 8 characters or fewer are fully masked, since the 8-character prefix would show
        // them whole.
        if (key.Length <= 8) return "••••";
        // A 36-character GUID shows its first 8 and last 4 characters around an ellipsis.
        return key[..8] + "…" + key[^4..];
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorBorder.Visibility = Visibility.Collapsed;

    private void SetBusy(bool busy)
    {
        Spinner.IsActive = busy;
        Spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        AgentKeyInput.IsEnabled = !busy;
        // Save is re-enabled only if the current input still matches the pattern.
        SaveBtn.IsEnabled = !busy && GuidPattern.IsMatch(AgentKeyInput.Text?.Trim() ?? string.Empty);
        CancelBtn.IsEnabled = !busy;
    }

    public static async Task RequestAsync(XamlRoot root)
    {
        // WinUI 3 needs XamlRoot set before ShowAsync, so callers pass the root of their window.
        var dlg = new ApiKeySetupDialog { XamlRoot = root };
        await dlg.ShowAsync();
    }
}
