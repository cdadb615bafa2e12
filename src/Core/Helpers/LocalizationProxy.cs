using System.ComponentModel;

namespace mimeNo.Core.Helpers;

// Bindable indexer over Localizer: LocalizationProxy.Instance["key"] returns the translated
// string; RaiseAll refreshes every binding to the indexer.
public sealed class LocalizationProxy : INotifyPropertyChanged
{
    public static LocalizationProxy Instance { get; } = new();
    private LocalizationProxy() { }

    public string this[string key] => Localizer.L(key);

    public event PropertyChangedEventHandler? PropertyChanged;

    public void RaiseAll()
    {
        // "Item[]" is the name bindings watch for indexer changes, so one event refreshes every
        // key at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
