/*
 * View model for a sign-in screen with three flows: password login, phone registration with an
 * optional one-time code, and a password reset by SMS code that then logs in automatically. Each
 * flow checks its own bound fields first, raises its own busy flag, and calls either the
 * per-instance AuthService or the shared App.AgentApi client. Every outcome or caught exception
 * becomes a localized message in that flow's own error or info property. A successful login,
 * registration or reset stores the tokens and username in App.ConfigManager.Current, saves them,
 * and starts a profile refresh without awaiting it.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Services;
using mimeNo.Core.Helpers;

namespace mimeNo.UI.ViewModels;

public sealed class LoginViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Built once from the server URL as it stands at construction, and used only to request the
    /// registration code; all other calls go through App.AgentApi.
    /// </summary>
    private readonly AuthService _authService;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private bool _isPasswordVisible;

    // Registration
    private string _regPhone = string.Empty;
    private string _regName = string.Empty;
    private string _regUsername = string.Empty;
    private string _regPassword = string.Empty;
    private string _regCode = string.Empty;
    /// <summary>
    /// Busy flag for the registration code request only; IsRegistering covers the registration call
    /// itself.
    /// </summary>
    private bool _isRequestingOtp;
    private string _otpInfo = string.Empty;

    // Forgot password
    private string _pwPhone = string.Empty;
    private string _pwCode = string.Empty;
    private string _pwNewPassword = string.Empty;
    /// <summary>
    /// One busy flag shared by both reset steps, requesting the code and setting the new password.
    /// </summary>
    private bool _isPwWorking;
    private string _pwInfo = string.Empty;
    private string _pwError = string.Empty;

    /// <summary>
    /// Busy flag for LoginAsync only, set before the call and cleared in its finally block.
    /// </summary>
    private bool _isLoading;
    private string _errorMessage = string.Empty;
    private bool _isRegistering;
    private string _registerError = string.Empty;

    public LoginViewModel()
    {
        _authService = new AuthService(App.ConfigManager.Current.ServerUrl);
    }

    public string Username
    {
        get => _username;
        set => Set(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => Set(ref _password, value);
    }

    public bool IsPasswordVisible
    {
        get => _isPasswordVisible;
        set => Set(ref _isPasswordVisible, value);
    }

    public string RegPhone
    {
        get => _regPhone;
        set => Set(ref _regPhone, value);
    }

    public string RegName
    {
        get => _regName;
        set => Set(ref _regName, value);
    }

    public string RegUsername
    {
        get => _regUsername;
        set => Set(ref _regUsername, value);
    }

    public string RegPassword
    {
        get => _regPassword;
        set => Set(ref _regPassword, value);
    }

    public string RegCode
    {
        get => _regCode;
        set => Set(ref _regCode, value);
    }

    public bool IsRequestingOtp
    {
        get => _isRequestingOtp;
        set => Set(ref _isRequestingOtp, value);
    }

    public string OtpInfo
    {
        get => _otpInfo;
        set => Set(ref _otpInfo, value);
    }

    public string PwPhone
    {
        get => _pwPhone;
        set => Set(ref _pwPhone, value);
    }

    public string PwCode
    {
        get => _pwCode;
        set => Set(ref _pwCode, value);
    }

    public string PwNewPassword
    {
        get => _pwNewPassword;
        set => Set(ref _pwNewPassword, value);
    }

    public bool IsPwWorking
    {
        get => _isPwWorking;
        set => Set(ref _isPwWorking, value);
    }

    public string PwInfo
    {
        get => _pwInfo;
        set => Set(ref _pwInfo, value);
    }

    public string PwError
    {
        get => _pwError;
        set => Set(ref _pwError, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => Set(ref _isLoading, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => Set(ref _errorMessage, value);
    }

    public bool IsRegistering
    {
        get => _isRegistering;
        set => Set(ref _isRegistering, value);
    }

    public string RegisterError
    {
        get => _registerError;
        set => Set(ref _registerError, value);
    }

    /// <summary>
    /// Returns true only when tokens were received and stored. Empty fields fail before any network
    /// call. The username is trimmed but the password is sent as typed.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = Localizer.L("login.err.noUsername");
            return false;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = Localizer.L("login.err.noPassword");
            return false;
        }

        IsLoading = true;
        // Clears the previous failure so a stale message doesn't stay visible during the new
        // attempt.
        ErrorMessage = string.Empty;

        // 20-секундный таймаут — дальше показываем «сервер недоступен»,
        // а кнопка снова активна.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            var tokens = await App.AgentApi.CustomerLoginAsync(Username.Trim(), Password, cts.Token);
            ApplyCustomerTokens(tokens, Username.Trim());
            return true;
        }
        catch (AuthException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 shows the server's own text when it sent one, otherwise the stock
            // bad-credentials message.
            ErrorMessage = string.IsNullOrWhiteSpace(ex.Message)
                ? Localizer.L("login.err.badCredentials")
                : ex.Message;
            return false;
        }
        catch (AuthException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
        {
            // A 400 shows the server's message verbatim.
            ErrorMessage = ex.Message;
            return false;
        }
        catch (AuthException)
        {
            // Any other AuthException status reaches this catch, because the filtered catches
            // above are tried first.
            ErrorMessage = Localizer.L("login.err.server");
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // If the call honours the token, the 20-second cancellation ends up here as an
            // OperationCanceledException, as does an HttpRequestException.
            ErrorMessage = Localizer.L("login.serverUnavailable");
            return false;
        }
        catch (Exception ex)
        {
            // The localized template receives the exception text as its first argument.
            ErrorMessage = string.Format(Localizer.L("login.err.generic"), ex.Message);
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Has no catch block, so an exception from the service reaches the caller after the busy flag
    /// is reset.
    /// </summary>
    public async Task RequestOtpAsync()
    {
        if (string.IsNullOrWhiteSpace(RegPhone))
        {
            RegisterError = Localizer.L("reg.err.phone");
            return;
        }

        IsRequestingOtp = true;
        RegisterError = string.Empty;
        OtpInfo = string.Empty;
        try
        {
            var (result, message) = await _authService.RequestRegisterOtpAsync(RegPhone.Trim());
            // Only Sent produces an info message. PhoneTaken and GatewayDown get fixed texts, and
            // any other result shows the server message or, when that is null, a generic one.
            switch (result)
            {
                case AuthService.RegisterOtpResult.Sent:
                    OtpInfo = Localizer.L("reg.otp.sent");
                    break;
                case AuthService.RegisterOtpResult.PhoneTaken:
                    RegisterError = Localizer.L("reg.otp.taken");
                    break;
                case AuthService.RegisterOtpResult.GatewayDown:
                    RegisterError = Localizer.L("reg.otp.gatewayDown");
                    break;
                default:
                    RegisterError = message ?? Localizer.L("reg.otp.error");
                    break;
            }
        }
        finally
        {
            IsRequestingOtp = false;
        }
    }

    /// <summary>
    /// Checks phone, name, login and password in that order, and only the first failure is
    /// reported. The phone here only needs to be non-blank, unlike the reset flow.
    /// </summary>
    public async Task<bool> RegisterAsync()
    {
        if (string.IsNullOrWhiteSpace(RegPhone))
        {
            RegisterError = Localizer.L("reg.err.phone");
            return false;
        }
        if (string.IsNullOrWhiteSpace(RegName))
        {
            RegisterError = Localizer.L("reg.err.name");
            return false;
        }
        if (string.IsNullOrWhiteSpace(RegUsername))
        {
            RegisterError = Localizer.L("reg.err.login");
            return false;
        }
        if (string.IsNullOrWhiteSpace(RegPassword))
        {
            RegisterError = Localizer.L("reg.err.password");
            return false;
        }

        IsRegistering = true;
        RegisterError = string.Empty;

        try
        {
            // A blank code is sent as null rather than as an empty string.
            var tokens = await App.AgentApi.RegisterCustomerAsync(
                RegPhone.Trim(), RegName.Trim(), RegUsername.Trim(), RegPassword,
                string.IsNullOrWhiteSpace(RegCode) ? null : RegCode.Trim());

            // Does the same token storage as ApplyCustomerTokens, but written inline.
            var cfg = App.ConfigManager.Current;
            cfg.AuthToken = tokens.AccessToken;
            cfg.RefreshToken = tokens.RefreshToken;
            cfg.LoggedInUsername = RegUsername.Trim();
            App.ConfigManager.Save();

            // Runs as a discarded task, so true is returned before the profile loads and its
            // failures aren't observed here.
            _ = App.CustomerProfileStore.RefreshAsync();
            return true;
        }
        catch (AuthException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
        {
            RegisterError = ex.Message;
            return false;
        }
        catch (AuthException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
        {
            // A 409 maps to the account-exists message and not to the server's text.
            RegisterError = Localizer.L("reg.err.exists");
            return false;
        }
        catch (AuthException)
        {
            RegisterError = Localizer.L("reg.err.server");
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            // This flow passes no cancellation token and catches TaskCanceledException and
            // TimeoutException, not OperationCanceledException in general.
            RegisterError = Localizer.L("login.err.noConnection");
            return false;
        }
        catch (Exception ex)
        {
            RegisterError = string.Format(Localizer.L("reg.err.generic"), ex.Message);
            return false;
        }
        finally
        {
            IsRegistering = false;
        }
    }

    /// <summary>
    /// Needs a full phone number in the IsValidPhone format before any request is sent. Only Sent
    /// and GatewayDown have their own messages.
    /// </summary>
    public async Task RequestPasswordOtpAsync()
    {
        if (!IsValidPhone(PwPhone))
        {
            PwError = Localizer.L("reg.err.phone");
            return;
        }

        IsPwWorking = true;
        PwError = string.Empty;
        PwInfo = string.Empty;
        try
        {
            var (result, message) = await App.AgentApi.RequestCustomerPasswordOtpAsync(PwPhone.Trim());
            switch (result)
            {
                case AgentApiClient.PasswordOtpResult.Sent:
                    PwInfo = Localizer.L("reg.otp.sent");
                    break;
                case AgentApiClient.PasswordOtpResult.GatewayDown:
                    PwError = Localizer.L("reg.otp.gatewayDown");
                    break;
                default:
                    PwError = message ?? Localizer.L("reg.otp.error");
                    break;
            }
        }
        finally
        {
            IsPwWorking = false;
        }
    }

    /// <summary>
    /// The code must be exactly six characters after trimming. A null code gives a null length,
    /// which is not 6, so it fails the check. For example, " 123456 " passes and "12345" fails.
    /// </summary>
    public async Task<bool> SetPasswordAndLoginAsync()
    {
        if (!IsValidPhone(PwPhone))
        {
            PwError = Localizer.L("reg.err.phone");
            return false;
        }
        if (PwCode?.Trim().Length != 6)
        {
            PwError = Localizer.L("pw.err.code");
            return false;
        }
        if (!IsStrongPassword(PwNewPassword))
        {
            PwError = Localizer.L("pw.err.weak");
            return false;
        }

        IsPwWorking = true;
        PwError = string.Empty;
        try
        {
            var (setOk, setMessage) = await App.AgentApi.SetCustomerPasswordAsync(
                PwPhone.Trim(), PwCode.Trim(), PwNewPassword);

            // A set that the server rejects stops here, and no login is attempted.
            if (!setOk)
            {
                PwError = setMessage ?? Localizer.L("pw.err.set");
                return false;
            }

            // Logs in with the phone number as the username, and no timeout token is passed. The
            // phone is also what gets stored as LoggedInUsername.
            var tokens = await App.AgentApi.CustomerLoginAsync(PwPhone.Trim(), PwNewPassword);
            ApplyCustomerTokens(tokens, PwPhone.Trim());
            return true;
        }
        catch (AuthException ex)
        {
            // Any AuthException status ends up here. A blank message falls back to the generic
            // set-password text.
            PwError = string.IsNullOrWhiteSpace(ex.Message) ? Localizer.L("pw.err.set") : ex.Message;
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            PwError = Localizer.L("login.err.noConnection");
            return false;
        }
        catch (Exception ex)
        {
            PwError = ex.Message;
            return false;
        }
        finally
        {
            IsPwWorking = false;
        }
    }

    /// <summary>
    /// Fields are assigned before Save so that the saved config contains them. The profile refresh
    /// starts afterwards and is not awaited.
    /// </summary>
    private static void ApplyCustomerTokens(AuthTokens tokens, string username)
    {
        var cfg = App.ConfigManager.Current;
        cfg.AuthToken = tokens.AccessToken;
        cfg.RefreshToken = tokens.RefreshToken;
        cfg.LoggedInUsername = username;
        App.ConfigManager.Save();
        _ = App.CustomerProfileStore.RefreshAsync();
    }

    /// <summary>
    /// Accepts +998 followed by exactly nine digits, checked after trimming. For example, "
    /// +998901234567 " passes, while "998901234567" and "+99890123456" fail.
    /// </summary>
    private static bool IsValidPhone(string? p)
        => !string.IsNullOrWhiteSpace(p) && System.Text.RegularExpressions.Regex.IsMatch(p.Trim(), @"^\+998\d{9}$");

    /// <summary>
    /// Needs at least 8 characters, counted untrimmed, plus at least one lowercase letter, one
    /// uppercase letter and one digit anywhere. For example, "Passw0rd" passes and "password1"
    /// fails because it has no uppercase letter.
    /// </summary>
    private static bool IsStrongPassword(string? p)
        => !string.IsNullOrEmpty(p) && p.Length >= 8
           && System.Text.RegularExpressions.Regex.IsMatch(p, @"(?=.*[a-z])(?=.*[A-Z])(?=.*\d)");

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Compares with object.Equals, so strings are compared by value, and setting an equal value
    /// raises no event. The event name comes from CallerMemberName, which is the calling property's
    /// name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
