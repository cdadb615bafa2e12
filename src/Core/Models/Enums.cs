namespace mimeNo.Core.Models;

/// <summary>Outcome of GET /agent/session/current/billing (see AgentApiClient.GetCurrentBillingResultAsync).</summary>
public enum BillingStatus
{
    /// <summary>A billing session exists; <see cref="BillingResult.Billing"/> holds it.</summary>
    Active,
    /// <summary>The backend reports no session for this station.</summary>
    NoSession,
    /// <summary>The request failed or the body did not parse; nothing is known.</summary>
    Error,
}

/// <summary>
/// The billing status under its other name: <see cref="Data"/> is a result that carries billing
/// data, i.e. <see cref="BillingStatus.Active"/>.
/// </summary>
public static class BillingResultStatus
{
    public const BillingStatus Data = BillingStatus.Active;
}

/// <summary>Outcome of a session start (plain or package).</summary>
public enum SessionStartOutcome
{
    /// <summary>The backend opened the session.</summary>
    Started,
    /// <summary>The same value as <see cref="Started"/>.</summary>
    Success = Started,
    /// <summary>402: the balance does not cover the start.</summary>
    InsufficientBalance,
    /// <summary>409, or a package start answered for another tariff.</summary>
    Conflict,
    /// <summary>404: the endpoint is not deployed.</summary>
    NotAvailable,
    Error,
}

/// <summary>Outcome of POST /agent/qr/rotate.</summary>
public enum QrRotateStatus
{
    /// <summary>A fresh nonce was issued.</summary>
    Ok,
    /// <summary>The same value as <see cref="Ok"/>.</summary>
    Rotated = Ok,
    /// <summary>The same value as <see cref="Ok"/>.</summary>
    Success = Ok,
    Error,
}

/// <summary>Outcome of POST /agent/game-session/start.</summary>
public enum GameSessionStartOutcome
{
    Ok,
    /// <summary>403 no_billing_session: nobody is billed for this play.</summary>
    NoBillingSession,
    Failed,
}

/// <summary>Outcome of the operator PIN check against the backend.</summary>
public enum OperatorVerifyOutcome
{
    Ok,
    WrongPin,
    Throttled,
    /// <summary>The backend could not be asked (transport failure or an unexpected status).</summary>
    Unreachable,
}

/// <summary>Outcome of POST /agent/customer/verify-pin.</summary>
public enum VerifyCustomerPinOutcome
{
    Ok,
    WrongPin,
    PinNotSet,
    NoSession,
    Throttled,
    NotDeployed,
    NetworkError,
}

/// <summary>Outcome of POST /agent/checkin (reservation confirmation code).</summary>
public enum CheckinOutcome
{
    Ok,
    WrongCode,
    NoReservation,
    Conflict,
    Throttled,
    NetworkError,
}

/// <summary>How the enrolment poll ended.</summary>
public enum EnrollOutcome
{
    Approved,
    Rejected,
    InvalidToken,
    Cancelled,
}

/// <summary>Kind of an app rule: allowed (whitelist) or blocked (blacklist).</summary>
public enum RuleType
{
    Allow,
    Block,
}

/// <summary>What the customer picked in the package picker.</summary>
public enum PackageChoiceKind
{
    /// <summary>A package (tariff) to start; <see cref="PackageChoice.TariffId"/> names it.</summary>
    Package,
    /// <summary>The same value as <see cref="Package"/>.</summary>
    StartTariff = Package,
    /// <summary>The same value as <see cref="Package"/>.</summary>
    Buy = Package,
    PayAsYouGo,
    Logout,
    Cancelled,
}
