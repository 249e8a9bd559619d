/*
 * Base class that raises PropertyChanged for bindings; Title and IsBusy go through SetProperty, so
 * listeners hear only of real changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaNia.ViewModels;

public class BaseViewModel : INotifyPropertyChanged
{
    private string _title;
    private bool _isBusy;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// Stores the value and raises PropertyChanged; returns false when the value is unchanged.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // This uses default equality for T, so setting IsBusy to its current value, or a string to
        // an equal string, raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        // The name comes from the calling setter's CallerMemberName, for example "Title", not
        // "SetProperty".
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
