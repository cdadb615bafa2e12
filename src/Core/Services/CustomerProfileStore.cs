using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.UI.Services;

namespace mimeNo.Core.Services
{
	/// <summary>
	/// Holds the logged-in customer's profile and wallet balance for the UI.
	/// </summary>
	public class CustomerProfileStore
	{
		private readonly CustomerService _customerService;

		/// <summary>Current profile for the UI; null when not signed in.</summary>
		public CustomerProfile Current { get; private set; }

		/// <summary>Raised on every profile change, including un-seed (null = signed out).</summary>
		public event Action<CustomerProfile> ProfileChanged;

		/// <summary>Current wallet balance.</summary>
		public long Balance { get; private set; }

		/// <summary>Raised when <see cref="Balance"/> changes.</summary>
		public event Action<long> BalanceChanged;

		/// <summary>
		/// True once a balance fetch has resolved at least once this session — lets readers
		/// tell a real zero balance from "not loaded yet". Reset on Clear().
		/// </summary>
		public bool BalanceLoaded { get; private set; }

		// Guards the login generation and its cancellation source.
		private readonly object _loginGate = new();
		private readonly object _refreshGate = new();  // in-flight RefreshAsync coalescing
		private long _loginGeneration;
		private CancellationTokenSource _loginCts;     // cancelled on superseding login / sign-out
		private Task<bool> _inflightRefresh;

		public CustomerProfileStore(CustomerService customerService)
		{
			_customerService = customerService;
		}

		public void Set(CustomerProfile profile)
		{
			Current = profile;
			ProfileChanged?.Invoke(profile);
		}

		public void SetBalance(long balance)
		{
			Balance = balance;
			// BalanceLoaded is set before the event so handlers can tell a real zero from "not
			// loaded".
			BalanceLoaded = true;
			BalanceChanged?.Invoke(balance);
		}

		// Publishes Balance = 0 via BalanceChanged before ProfileChanged(null), and wipes
		// StatsLoaded so a following sign-in does not inherit the previous account's state.
		public void Clear()
		{
			CancelLoginWork();
			Balance = 0;
			BalanceLoaded = false;
			// Listeners see the zero balance while Current still holds the old profile, because
			// Set(null) runs last.
			BalanceChanged?.Invoke(0);
			StatsLoaded = false;
			Set(null); // raises ProfileChanged(null)
		}

		public bool StatsLoaded { get; private set; }

		/// <summary>
		/// Opens a fresh authentication attempt: cancels any background work from the
		/// previous attempt and mints a new cancellation source. Returns the new generation
		/// for currency checks and the token of the attempt.
		/// </summary>
		public (long generation, CancellationToken token) BeginLogin()
		{
			lock (_refreshGate) _inflightRefresh = null; // the next refresh is this attempt's own
			lock (_loginGate)
			{
				try
				{
					// Cancel runs before Dispose so the old attempt's token observers are
					// signalled. The empty catch lets a throwing callback still end with a new
					// source minted.
					_loginCts?.Cancel();
					_loginCts?.Dispose();
				}
				catch
				{
				}
				_loginCts = new CancellationTokenSource();
				// Each attempt gets a fresh generation; background results captured under an older
				// number fail IsCurrentLogin and are dropped.
				_loginGeneration++;
				return (_loginGeneration, _loginCts.Token);
			}
		}

		private void CancelLoginWork()
		{
			lock (_loginGate)
			{
				try
				{
					_loginCts?.Cancel();
					_loginCts?.Dispose();
				}
				catch
				{
				}
				// With no source left, the next BeginLogin's null-conditional calls do nothing.
				_loginCts = null;
				// Make any captured-but-not-cancelled background result fail its guard.
				_loginGeneration++;
			}
			lock (_refreshGate) _inflightRefresh = null; // the next refresh is the next login's own
		}

		private bool IsCurrentLogin(long generation)
		{
			lock (_loginGate)
				return generation == _loginGeneration;
		}

		/// <summary>True when a login generation is still current AND <paramref name="customerId"/>
		/// is the id of the current profile.</summary>
		public bool IsCurrentCustomer(long generation, string customerId) =>
			IsCurrentLogin(generation)
				&& string.Equals(Current?.Id, customerId, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Fast identity refresh for the post-login run under its own 15 s budget. Publishes
		/// the identity profile via Set, keeping the stats of the same account. A Transient
		/// outcome is retried once; the last outcome is returned.
		/// </summary>
		public async Task<(CustomerService.IdentityStatus status, CustomerProfile profile)>
			RefreshIdentityAsync(long generation, CancellationToken ct)
		{
			using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// The 15 s budget covers both attempts and the back-off delay together, not each one
			// separately.
			budget.CancelAfter(TimeSpan.FromSeconds(15));
			var last = CustomerService.IdentityStatus.Transient;
			for (int attempt = 1; attempt <= 2; attempt++)
			{
				try
				{
					var (status, profile, ms) = await _customerService.GetIdentityAsync(budget.Token);
					AgentLogger.Info($"login step 'identity': {status} in {ms}ms (attempt {attempt}, gen {generation}).");
					last = status;
					if (status == CustomerService.IdentityStatus.Ok && profile != null)
					{
						// A superseded attempt must not publish, so it reports Transient with no
						// profile instead of calling Set.
						if (!IsCurrentLogin(generation))
							return (CustomerService.IdentityStatus.Transient, null); // superseded mid-attempt
						// The identity-only profile carries no stats; keep the
						// same account's, otherwise leave them unset.
						var prev = Current;
						// Ids compare case-insensitively here and in every currency check.
						if (prev != null && string.Equals(prev.Id, profile.Id, StringComparison.OrdinalIgnoreCase))
							CopyStats(prev, profile);
						else
							StatsLoaded = false;
						Set(profile);
						return (status, profile);
					}
					if (status != CustomerService.IdentityStatus.Transient)
						break;
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					// The filter separates the caller's cancellation, which propagates, from the
					// budget's own timeout, which ends with Transient.
					throw; // external cancellation wins over the budget classification
				}
				catch (OperationCanceledException)
				{
					// Identity budget spent.
					last = CustomerService.IdentityStatus.Transient;
					break;
				}
				if (attempt == 1)
				{
					// Jittered back-off of 700 to 1299 ms, since Next's upper bound is exclusive.
					// It is cancelled by the budget as well.
					try { await Task.Delay(TimeSpan.FromMilliseconds(700 + Random.Shared.Next(0, 600)), budget.Token); }
					catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
					catch (OperationCanceledException) { break; } // identity budget spent
				}
			}
			// Never established: sign out, unless superseded.
			if (IsCurrentLogin(generation))
				Set(null);
			return (last, null);
		}

		/// <summary>
		/// Loads the full profile in the background and publishes it once, unless the
		/// attempt was cancelled or superseded, or the result belongs to another customer.
		/// Failures are logged only.
		/// </summary>
		public async Task RefreshFullInBackgroundAsync(long generation, string customerId, CancellationToken ct)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				var full = await _customerService.GetMeAsync();
				// Current must still hold the same customer too, so a sign-out or a different
				// seeded profile also discards the result.
				if (ct.IsCancellationRequested
					|| !IsCurrentLogin(generation)
					|| !string.Equals(full.Id, customerId, StringComparison.OrdinalIgnoreCase)
					|| !string.Equals(Current?.Id, customerId, StringComparison.OrdinalIgnoreCase))
				{
					AgentLogger.Debug("login step 'full-profile': arrived for an earlier login — discarded.");
					return;
				}
				// StatsLoaded is set before Set so ProfileChanged handlers already read true.
				StatsLoaded = true;
				Set(full);
				AgentLogger.Info($"login step 'full-profile': ok in {sw.ElapsedMilliseconds}ms (gen {generation}).");
			}
			catch (Exception ex)
			{
				AgentLogger.Info($"login step 'full-profile': failed in {sw.ElapsedMilliseconds}ms — {ex.Message} (session unaffected).");
			}
		}

		// Stat properties carried over from the previous profile of the same account.
		private static readonly string[] StatMemberNames =
		{
			"Level", "Stats", "Xp", "XpForNextLevel", "GlobalRank",
			"TotalPlaySeconds", "FavoriteGame", "ReferralCode", "Achievements",
			"WinRate"
		};

		private static void CopyStats(CustomerProfile from, CustomerProfile to)
		{
			foreach (var p in typeof(CustomerProfile).GetProperties())
			{
				if (!p.CanRead || !p.CanWrite) continue;
				// Names match property names exactly and case-sensitively. A renamed stat property
				// silently stops being carried over.
				if (Array.IndexOf(StatMemberNames, p.Name) < 0)
					continue;
				try { p.SetValue(to, p.GetValue(from)); } catch { /* failed accessor — skip */ }
			}
		}

		/// <summary>
		/// Instant seed from the freshly-created session so the UI has a name and phone
		/// to show until the real profile arrives. No-op when both are empty.
		/// </summary>
		public void SeedFromSession(string id, string name, string phone)
		{
			// Id may be null or empty here. IsCurrentCustomer then matches only an empty
			// customerId.
			if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone)) return;
			Set(new CustomerProfile
			{
				Id = id ?? string.Empty,
				Name = name ?? string.Empty,
				Username = name ?? string.Empty,
				Phone = phone ?? string.Empty
			});
		}

		public Task<bool> RefreshAsync()
		{
			// Concurrent callers share the refresh that is still in flight; once it has
			// completed, the next caller starts a fresh one.
			lock (_refreshGate)
			{
				// A completed task is never returned again, so a caller after completion triggers
				// a new fetch rather than a cached result.
				if (_inflightRefresh is { IsCompleted: false })
					return _inflightRefresh;
				_inflightRefresh = RefreshCoreAsync();
				return _inflightRefresh;
			}
		}

		/// <summary>
		/// Adopts the customer a session was just started for: the profile and the balance the
		/// start debited are loaded again.
		/// </summary>
		public async Task AdoptCustomerAsync(string customerId)
		{
			AgentLogger.Info($"Adopting customer {customerId} for the new session — refreshing profile and balance.");
			await RefreshAsync();
		}

		private async Task<bool> RefreshCoreAsync()
		{
			if (string.IsNullOrWhiteSpace(App.ConfigManager.Current.AuthToken))
			{
				AgentLogger.Debug("No customer token — skipping profile refresh (walk-in / not logged in).");
				// A cached profile without a token still gets its balance refreshed.
				if (!string.IsNullOrEmpty(Current?.Id))
					_ = RefreshBalanceAsync();
				return false;
			}

			long generation;
			lock (_loginGate) generation = _loginGeneration;
			try
			{
				var profile = await _customerService.GetMeAsync();
				// A sign-out or a newer login while the fetch ran drops the earlier account's profile.
				if (!IsCurrentLogin(generation))
					return false;
				StatsLoaded = true;
				Set(profile);
				// Discarding the task is tolerable because RefreshBalanceAsync catches and logs
				// its own failures.
				_ = RefreshBalanceAsync(); // independent endpoint; don't block the profile UI
				return true;
			}
			catch (Exception ex)
			{
				AgentLogger.Warn("Profile refresh failed: " + ex.Message);
				// The message is user-facing text shown in the UI language.
				NotificationService.ShowWarning("Не удалось загрузить профиль", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Refreshes the wallet balance for the current customer, falling back to the
		/// newest transaction's balance when the balance endpoint yields nothing.
		/// </summary>
		public async Task RefreshBalanceAsync()
		{
			try
			{
				var id = Current?.Id;
				long generation;
				lock (_loginGate) generation = _loginGeneration;
				if (!string.IsNullOrEmpty(id))
				{
					var amount = await App.AgentApi.GetCustomerBalanceAsync(id);
					// A null amount falls through to the transaction fallback rather than zeroing
					// the balance.
					if (amount.HasValue)
					{
						// A sign-out or another customer while the fetch ran drops the old balance.
						if (!IsCurrentCustomer(generation, id))
							return;
						Balance = amount.Value;
						BalanceLoaded = true;
						BalanceChanged?.Invoke(Balance);
						return;
					}
				}
				// Fallback: newest transaction's BalanceAfter.
				var txPage = await _customerService.GetTransactionsAsync(page: 1, limit: 1);
				// With limit 1 only the newest transaction is read. An empty page, or one that
				// arrives after a sign-out or for another customer, leaves Balance and
				// BalanceLoaded unchanged and raises no event.
				var latest = txPage?.Items is { Count: > 0 } ? txPage.Items[0] : null;
				if (latest != null && IsCurrentCustomer(generation, id))
				{
					Balance = latest.BalanceAfter;
					BalanceLoaded = true;
					BalanceChanged?.Invoke(Balance);
				}
			}
			catch (Exception ex)
			{
				AgentLogger.Debug("Balance refresh failed: " + ex.Message);
			}
		}
	}
}
