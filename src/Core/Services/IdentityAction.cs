namespace mimeNo.Core.Services;

/// <summary>What <see cref="StationIdentity.Decide"/> tells enrolment to do with the stored machine id.</summary>
public enum IdentityAction
{
    /// <summary>Same machine (or nothing to compare): keep the id.</summary>
    Keep,
    /// <summary>The hardware changed under the id (a cloned image): mint a new id and enrol again.</summary>
    Reset,
}
