using System;

namespace mimeNo.Core.Services;

/// <summary>
/// Which customer token the login settings were last applied for, the language
/// remembered with it, and whether that token chose a language on this PC.
/// </summary>
public sealed class LoginSettingsState
{
    private string? _appliedForToken;
    private string? _appliedLanguage;
    private string? _languageChosenForToken;

    public static bool HasCustomer(string? token) => !string.IsNullOrEmpty(token);

    public bool AlreadyApplied(string? token, out string? language)
    {
        language = _appliedLanguage;
        // The state starts unset, and HasCustomer is checked first, so the first real token never
        // matches.
        return string.Equals(_appliedForToken, token, StringComparison.Ordinal);
    }

    /// <summary>
    /// Marks the token as applied. Returns the restored language, or null when the
    /// token already chose one on this PC.
    /// </summary>
    public string? Completed(string? token, string? restoredLanguage)
    {
        _appliedForToken = token;
        // A language this token picked on the PC wins. _appliedLanguage keeps the picked one, so a
        // later AlreadyApplied hands it back.
        if (string.Equals(_languageChosenForToken, token, StringComparison.Ordinal))
            return null;
        _appliedLanguage = restoredLanguage;
        return restoredLanguage;
    }

    public void LanguageChosen(string? token, string? language)
    {
        // Overwrites the remembered language even when a different token was the one applied.
        _appliedLanguage = language;
        _languageChosenForToken = token;
    }
}
