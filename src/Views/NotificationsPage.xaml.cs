using DaltaNia.ViewModels;

namespace DaltaNia.Views;

public partial class NotificationsPage : ContentPage
{
    private readonly NotificationsViewModel _viewModel;

    public NotificationsPage(NotificationsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        // The settings popup binds with "{Binding}", so it takes this view model as its own
        // context.
        BindingContext = viewModel;
        
        // Add event handler to listen for requests to close the popup
        _viewModel.ClosePopupRequested += (s, e) =>
        {
            // Hides the whole overlay, dimmed background included, when the view model asks.
            settingsPopupContainer.IsVisible = false;
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // Runs on every appearance, not only the first, so returning to this page calls the view
        // model again.
        _viewModel.OnAppearing();
    }
    
    // Handle settings button click to show popup
    private void OnSettingsButtonClicked(object sender, EventArgs e)
    {
        // Toggle popup visibility
        try
        {
            settingsPopupContainer.IsVisible = !settingsPopupContainer.IsVisible;
        }
        catch (Exception)
        {
        }
    }
    
    // Handle tap on popup background (outside the popup) to close it
    private void OnPopupBackgroundTapped(object sender, EventArgs e)
    {
        // Close the popup when tapping outside of it
        settingsPopupContainer.IsVisible = false;
    }
}
