namespace mimeNo.UI.Services;

/// <summary>The look of an in-app toast: icon, accent and how long it stays.</summary>
public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}
