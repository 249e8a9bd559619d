using System.Text.RegularExpressions;
using DaltaNia.ViewModels;

namespace DaltaNia.Views;

public partial class LoginPage : ContentPage
{
    private readonly LoginViewModel _viewModel;
    private bool _isUpdatingText;

    public LoginPage(LoginViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _viewModel = viewModel;
    }

    private void OnNotifierIdTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingText) return;

        var entry = (Entry)sender;
        var newValue = e.NewTextValue;

        // A cleared field has nothing to filter; the Text binding has already emptied NotifierId.
        if (string.IsNullOrEmpty(newValue)) return;

        // Remove invalid characters and convert to uppercase
        var filteredValue = Regex.Replace(newValue.ToUpper(), @"[^A-Z0-9]", "");

        // Only update if there are changes to avoid recursion
        if (newValue != filteredValue)
        {
            // Setting entry.Text re-raises TextChanged synchronously; the flag makes that nested
            // call return early so the filter runs once per user edit.
            _isUpdatingText = true;
            entry.Text = filteredValue;
            _isUpdatingText = false;
        }

        // Update the ViewModel
        _viewModel.NotifierId = filteredValue;
    }
}
