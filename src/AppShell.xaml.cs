using DaltaNia.Views;

namespace DaltaNia;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // Registra le route per la navigazione
        Routing.RegisterRoute(nameof(NotificationsPage), typeof(NotificationsPage));
        // Both pages are also declared as Shell content with the same route names.
        Routing.RegisterRoute(nameof(LoginPage), typeof(LoginPage));
    }
}
