/*
 * Lets an operator recover after the backend rejects the station's credentials. The page shows a
 * reason passed in by navigation. Retry asks App.AgentAuth for a token: success signals
 * App.RaiseAgentProvisioned, and an unknown-key 401 resets credentials and goes to provisioning.
 * Other failures keep the user here with a message and attempt time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Net;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;

namespace mimeNo.UI.Pages
{
    /// <summary>
    /// Shown when the backend rejects the station's credentials (401).
    /// Offers a retry and a way back to provisioning.
    /// </summary>
    public sealed partial class StationUnauthorizedPage : Page
    {
        public StationUnauthorizedPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Only a non-blank string parameter replaces the reason; anything else leaves the text
            // defined in markup.
            if (e.Parameter is string reason && !string.IsNullOrWhiteSpace(reason))
            {
                ReasonText.Text = reason;
            }
        }

        private async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled for the whole attempt, and the finally block re-enables
            // them even when the handler returns early after navigating or signalling success.
            SetBusy(true);
            try
            {
                string? token = null;
                try
                {
                    // If the key is unknown to the backend, EnsureValidAsync
                    // throws AgentAuthException(IsKeyUnknown=true) and we
                    // route to ProvisioningRequiredPage. Otherwise we stay
                    // here and update LastAttemptText.
                    token = await App.AgentAuth.EnsureValidAsync();
                }
                catch (AgentAuthException aex) when (aex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 for a key the backend still knows leaves token null, so execution
                    // falls through to stamping the attempt time.
                    if (aex.IsKeyUnknown)
                    {
                        AgentLogger.Info("Retry: backend reports key unknown — clearing CredStore, routing to provisioning.");
                        // The stored key and the auth service's state are both reset before
                        // navigating, so provisioning starts without the rejected key.
                        App.ConfigManager.ClearAgentKey();
                        App.AgentAuth.Invalidate();
                        Frame?.Navigate(typeof(ProvisioningRequiredPage));
                        return;
                    }

                    ReasonText.Text = "Ключ всё ещё отклонён сервером. Обратитесь к администратору.";
                }
                catch (Exception ex)
                {
                    // Any other exception lands here and shows its message, including an
                    // AgentAuthException whose status is not 401.
                    AgentLogger.Warn($"Retry auth failed: {ex.Message}");
                    ReasonText.Text = $"Ошибка соединения: {ex.Message}";
                }

                if (!string.IsNullOrEmpty(token))
                {
                    AgentLogger.Info("Station re-authorized — exiting unauthorized screen.");
                    App.RaiseAgentProvisioned();
                    return;
                }

                LastAttemptText.Text = $"Последняя попытка: {DateTime.Now:HH:mm:ss}";
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            RetrySpinner.IsActive = busy;
            RetrySpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            RetryIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            RetryBtn.IsEnabled = !busy;
            ReprovisionBtn.IsEnabled = !busy;
        }

        private void OnReprovisionClick(object sender, RoutedEventArgs e)
        {
            // Unlike the key-unknown path, this leaves the stored key in place and only
            // invalidates the auth service before going to provisioning.
            App.AgentAuth.Invalidate();
            Frame?.Navigate(typeof(ProvisioningRequiredPage));
        }
    }
}
