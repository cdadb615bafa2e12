using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Services;
using mimeNo.UI;
using Serilog;

namespace mimeNo
{
    public partial class App : Application, IXamlMetadataProvider
    {
        private enum GateOutcome
        {
            Granted,
            Denied,
            Throttled,
            LockedOut,
        }

        private async Task CheckAuthorizationAsync()
        {
            if (!AgentAuth.IsConfigured)
            {
                // Fresh install (or credentials wiped): show the provisioning page.
                var enrollMode = Enroll.ShouldEnroll;
                AgentLogger.Info(enrollMode
                    ? "No AgentKey — enroll token present, starting auto-enrollment."
                    : "AgentKey not configured — showing provisioning page.");
                // The window is created through the dispatcher so it is built on the UI thread.
                // Nothing happens when no dispatcher is set.
                _dispatcher?.TryEnqueue(() => MainWindow = new SetupWindow(enrollMode));
                return;
            }

            string? rejectReason = null;
            string? token = null;
            try
            {
                token = await AgentAuth.EnsureValidAsync();
            }
            catch (AgentAuthException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Only a 401 whose key is unknown clears the stored key. Any other 401 is handled
                // below as a rejection, and startup stops there.
                if (ex.IsKeyUnknown)
                {
                    // Our AgentKey no longer maps to a station on the backend: clear it and drop
                    // back to the provisioning page.
                    AgentLogger.Info("Backend reports AgentKey unknown — clearing CredStore, routing to provisioning.");
                    ConfigManager.ClearAgentKey();
                    AgentAuth.Invalidate();
                    _dispatcher?.TryEnqueue(() => MainWindow = new SetupWindow());
                    return;
                }
                // AgentKey is the killswitch — reject instead of running unverified.
                rejectReason = Localizer.L("app.unauthorized");
            }
            catch (Exception ex)
            {
                // Network or 5xx failure: don't lock the station out — run in degraded mode.
                AgentLogger.Warn($"Agent auth network failure — continuing in offline mode: {ex.Message}");
            }

            // Set only by the 401 branch. The dialog ends startup without calling
            // ContinueAfterAgentGateAsync.
            if (rejectReason != null)
            {
                _dispatcher?.TryEnqueue(() =>
                {
                    // The unauthorized face offers a retry and a way back to provisioning.
                    _mainWindow?.AppFrame.Navigate(typeof(mimeNo.UI.Pages.StationUnauthorizedPage), rejectReason);
                    new MessageDialog(rejectReason, Localizer.L("app.notAuthorized")).ShowAsync().Forget();
                });
                return;
            }

            if (token == null)
                AgentLogger.Warn("Agent auth offline — proceeding with cached state.");

            await ContinueAfterAgentGateAsync();
        }

        #region Self-service login: profile, packages

        /// <summary>
        /// Fire-and-forget identity seed: after an unlock without a customer, read
        /// billing/current and, if it names a customer, apply that identity on the UI thread.
        /// </summary>
        private async Task SeedIdentityFromBillingAsync()
        {
            try
            {
                // Deliberately has NO status gate: a zero-balance customer still owns this
                // session and their branding.
                var dto = await AgentApi.GetCurrentBillingAsync();
                var customer = dto?.Customer; // POCO only — never touches the UI
                if (customer == null || string.IsNullOrEmpty(customer.Id))
                {
                    AgentLogger.Debug("Identity fallback: current billing carries no customer.");
                    return;
                }
                AgentLogger.Info($"Identity seeded from billing (unlock had no customer): {customer.Name ?? customer.Id}.");
                // The lambda captures dto and customer, which were read off the UI thread. The
                // null check above guarantees a customer id.
                _dispatcher?.TryEnqueue(() =>
                {
                    GameTracker.SetContext(dto?.SessionId, customer.Id);
                });
            }
            catch (Exception ex) { AgentLogger.Debug("Seed identity from billing failed: " + ex.Message); }
        }

        /// <summary>
        /// The customer authenticated locally on the launcher.
        /// Resolve their identity, engage an already active session of theirs, gate on a zero
        /// balance, then offer their packages (or start open play when they have none).
        /// </summary>
        private async Task StartSelfServiceSessionAsync()
        {
            var swFlow = Stopwatch.StartNew();
            string? customerId = null;
            try
            {
                // Identity first, off the UI thread. Runs on the login generation + cancel
                // fence: a logout or a newer login aborts this flow.
                var (gen, ct) = CustomerProfileStore.BeginLogin();
                var (identity, profile) = await CustomerProfileStore.RefreshIdentityAsync(gen, ct);
                customerId = profile?.Id;
                if (string.IsNullOrEmpty(customerId))
                {
                    AgentLogger.Warn($"self-service session: identity {identity} after {swFlow.ElapsedMilliseconds}ms — no session opened.");
                    _dispatcher?.TryEnqueue(() => _ = new MessageDialog(
                        Localizer.L("login.identityFailBody"), Localizer.L("login.identityFailTitle")).ShowAsync());
                    return;
                }

                // Full identity loads in the background, generation-gated.
                CustomerProfileStore.RefreshFullInBackgroundAsync(gen, customerId, ct);

                // Billing status BEFORE packages. A transient error gets up to two
                // more reads (1 s, then 2 s apart).
                var billingSw = Stopwatch.StartNew();
                var bres = await AgentApi.GetCurrentBillingResultAsync();
                // Task.Delay takes the login token, so a logout or newer login during a back-off
                // throws OperationCanceledException, which is caught below and ends the flow
                // quietly rather than warning.
                for (var attempt = 1; bres.Status == BillingStatus.Error && attempt <= 2; attempt++)
                {
                    await Task.Delay(1000 * attempt, ct);
                    bres = await AgentApi.GetCurrentBillingResultAsync();
                }
                AgentLogger.Info($"login step 'billing': {bres.Status} in {billingSw.ElapsedMilliseconds}ms.");
                // The billing reads are awaited, so another login or logout may have won
                // meanwhile. Acting on a superseded generation would engage or start a session for
                // the wrong customer.
                if (!CustomerProfileStore.IsCurrentCustomer(gen, customerId))
                {
                    AgentLogger.Info("self-service: superseded by a newer login/logout — stopping.");
                    return;
                }
                // Only an explicit Active session of this customer is engaged directly.
                if (bres.Status == BillingStatus.Active && bres.Billing != null
                    && string.Equals(bres.Billing.Customer?.Id, customerId, StringComparison.OrdinalIgnoreCase))
                {
                    AgentLogger.Info("self-service: this customer's session is already active — engaging it, skipping the picker.");
                    if (!string.IsNullOrEmpty(bres.Billing.SessionId))
                        GameTracker.SetContext(bres.Billing.SessionId, customerId);
                    BillingPoller.Start();
                    return;
                }

                // Balance gate BEFORE showing the picker. An unknown balance falls through.
                var balanceSw = Stopwatch.StartNew();
                // Stays false when the balance is unknown or the fetch throws, so the picker is
                // still offered in those cases.
                bool zeroBalance = false;
                try
                {
                    var bal = await AgentApi.GetCustomerBalanceAsync(customerId);
                    AgentLogger.Info($"login step 'balance': {(bal.HasValue ? "ok" : "unknown")} in {balanceSw.ElapsedMilliseconds}ms.");
                    if (bal.HasValue)
                    {
                        // A logout or newer login while the fetch ran keeps this balance off the store.
                        if (CustomerProfileStore.IsCurrentCustomer(gen, customerId))
                            CustomerProfileStore.SetBalance(bal.Value);
                        // A negative balance also counts as zero here, so an overdrawn customer
                        // gets the top-up gate too.
                        zeroBalance = bal.Value <= 0;
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Debug("pre-gate balance fetch failed (falling through): " + ex.Message);
                }
                if (zeroBalance)
                {
                    AgentLogger.Info("self-service: customer balance confirmed zero — showing the top-up gate instead of the package picker.");
                    // The gate's callback starts a plain session, but only adopts the customer if
                    // this login is still the current one.
                    _dispatcher?.TryEnqueue(() => _ = ShowZeroBalanceGateAsync(customerId, async () =>
                    {
                        await AgentApi.RequestSessionStartAsync(customerId);
                        if (!CustomerProfileStore.IsCurrentCustomer(gen, customerId)) return;
                        await CustomerProfileStore.AdoptCustomerAsync(customerId);
                    }));
                    return;
                }

                // Packages.
                int? tariffDuration = null;
                var packagesSw = Stopwatch.StartNew();
                var packages = await AgentApi.GetPackagesAsync(customerId);
                AgentLogger.Info($"login step 'packages': {packages?.Length ?? 0} in {packagesSw.ElapsedMilliseconds}ms.");
                var sessionStartSw = Stopwatch.StartNew();
                SessionStartResult startResult;

                // A null or empty package list opens plain play with no picker.
                if (packages != null && packages.Length > 0)
                {
                    var choice = await ShowPackagePickerAsync(packages);

                    if (choice.Kind == PackageChoiceKind.Logout)
                    {
                        AgentLogger.Info("Package picker: player chose to exit — no session opened.");
                        LogoutToLogin();
                        return;
                    }
                    // The picker waits on the player, so the generation is checked again after it
                    // returns. Logout is handled first because it ends this login either way.
                    if (!CustomerProfileStore.IsCurrentCustomer(gen, customerId)) return;

                    sessionStartSw.Restart();
                    // A StartTariff choice without a tariff id falls through to a plain session
                    // start, the same as open play.
                    if (choice.Kind == PackageChoiceKind.StartTariff && !string.IsNullOrEmpty(choice.TariffId))
                    {
                        // If the chosen id is not in the list, tariffDuration stays null and no
                        // end time is set.
                        tariffDuration = Array.Find(packages, p => p.Id == choice.TariffId)?.PackageDuration;
                        startResult = await AgentApi.StartPackageSessionAsync(customerId, choice.TariffId);
                    }
                    else
                    {
                        startResult = await AgentApi.RequestSessionStartAsync(customerId);
                    }
                }
                else
                {
                    // No packages for this customer: open play through a plain session start.
                    if (!CustomerProfileStore.IsCurrentCustomer(gen, customerId)) return;
                    startResult = await AgentApi.RequestSessionStartAsync(customerId);
                }
                AgentLogger.Info($"login step 'session-start': {startResult.Outcome} in {sessionStartSw.ElapsedMilliseconds}ms " +
                                 $"(login total {swFlow.ElapsedMilliseconds}ms).");

                if (startResult.Outcome == SessionStartOutcome.Started)
                {
                    // Context, end time, balance and poller are set up here straight away instead
                    // of after the unlock push.
                    AgentLogger.Info("Session started — engaging directly (not waiting for the unlock socket push).");
                    try
                    {
                        // Fetch the new session so a package with a term has a known end time.
                        var fresh = await AgentApi.GetCurrentBillingAsync();
                        if (fresh != null)
                        {
                            if (!string.IsNullOrEmpty(fresh.SessionId))
                                GameTracker.SetContext(fresh.SessionId, customerId);

                            // Only a positive package duration sets an end time; open play has none.
                            if (tariffDuration is int dur && dur > 0)
                            {
                                SessionEndsAt = UtcTime.AsUtc(fresh.StartedAt).AddMinutes(dur);
                            }
                        }
                    }
                    catch (Exception perFetchEx) { AgentLogger.Debug("post-start billing fetch: " + perFetchEx.Message); }
                    try { await CustomerProfileStore.RefreshBalanceAsync(); }
                    catch (Exception balEx) { AgentLogger.Debug("post-start balance refresh: " + balEx.Message); }
                    // The poller starts even when the fetch or balance refresh above failed.
                    BillingPoller.Start();
                }
                else if (startResult.Outcome == SessionStartOutcome.InsufficientBalance)
                {
                    // The gate is shown without a start callback here.
                    _dispatcher?.TryEnqueue(() => _ = ShowZeroBalanceGateAsync(customerId));
                }
                else if (startResult.Outcome == SessionStartOutcome.Conflict)
                {
                    _dispatcher?.TryEnqueue(() => _ = ShowPackagesNotAvailableScreenAsync(
                        Localizer.L("packages.startConflictTitle"),
                        Localizer.L("packages.startConflictLead"),
                        new[] { Localizer.L("packages.startConflictStep1"), Localizer.L("packages.startConflictStep2"), Localizer.L("packages.startConflictStep3") }));
                }
                else if (startResult.Outcome == SessionStartOutcome.Error)
                {
                    // If the retries are not accepted, the station is locked instead of being left
                    // usable with no billed session.
                    if (!await RetrySessionStartAsync(customerId))
                    {
                        AgentLogger.Warn("session/start kept failing after retries — locking the station (no free play).");
                        // No active session means the station must not hand out free time.
                        _dispatcher?.TryEnqueue(() => { NotificationService.ShowWarning(Localizer.L("unbilled.title"), Localizer.L("session.startFailedBody")); LogoutToLogin(); });
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from the login token, either from a logout or from a newer
                // login.
                AgentLogger.Info($"self-service: login cancelled after {swFlow.ElapsedMilliseconds}ms (logout or a newer login).");
            }
            catch (Exception ex)
            {
                AgentLogger.Warn($"self-service session start failed after {swFlow.ElapsedMilliseconds}ms: {ex.Message}");
                _dispatcher?.TryEnqueue(() => NotificationService.ShowWarning(
                    Localizer.L("login.identityFailTitle"), Localizer.L("login.identityFailNetwork")));
            }
        }
        #endregion
    }
}
