namespace mimeNo.UI.Services;

/// <summary>The look of an in-app toast: icon, accent and how long it stays.</summary>
public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>One-line toasts with no detail text, drawn by <see cref="NotificationService"/>.</summary>
public static class ToastService
{
    public static void ShowInfo(string message) => NotificationService.ShowInfo(message);
}
