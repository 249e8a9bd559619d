/*
 * MAUI view loaded from its XAML; ClosePopup only hides it, without removing it.
 */
using Microsoft.Maui.Controls;

namespace DaltaNia.Views;

public partial class SettingsMenuPopup : ContentView
{
    public SettingsMenuPopup()
    {
        InitializeComponent();
    }

    public void ClosePopup()
    {
        IsVisible = false;
    }
}
