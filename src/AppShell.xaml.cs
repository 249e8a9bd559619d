namespace DaltaNia;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // Both pages' routes come from their Shell content; a global route under the same name
        // makes Shell's modal pops throw on ambiguous matches, so no toast would ever close.
    }
}
