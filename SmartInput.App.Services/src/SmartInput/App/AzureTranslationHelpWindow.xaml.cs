/*
 * Help dialog for Azure translation that closes from its button and opens clicked links outside
 * the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace SmartInput.App;

public partial class AzureTranslationHelpWindow : Window
{
    public AzureTranslationHelpWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWebsiteNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URL to the default browser.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
