using mimeNo.UI.Pages;

namespace mimeNo.UI
{
    /// <summary>
    /// The kiosk window that shows <see cref="ProvisioningRequiredPage"/> while the station has no
    /// agent key: key entry, or with <c>enrollMode</c> the wait for the operator's approval. It
    /// closes once the station is provisioned and startup goes on in the main window.
    /// </summary>
    public sealed class SetupWindow : MainWindow
    {
        public SetupWindow() : this(false) { }

        public SetupWindow(bool enrollMode)
        {
            App.AgentProvisioned += OnProvisioned;
            Closed += (_, _) => App.AgentProvisioned -= OnProvisioned;
            AppFrame.Navigate(typeof(ProvisioningRequiredPage), enrollMode);
            Activate();
            // The main window is already pinned topmost on the splash: pin this one above it and take the focus.
            SetFaceTopmost(true);
        }

        private void OnProvisioned() => DispatcherQueue.TryEnqueue(Close);
    }
}
