/*
 * Shows a titled document or video address inside the window and can hand the same path or URL to
 * the system's default program. Errors from loading or launching are shown in a message box
 * instead of being thrown.
 */
using System.Diagnostics;
using System.Windows;

namespace Dalmenix.Shop.Views;

public partial class DocumentViewerWindow : Window
{
    private readonly string _pathOrUrl;

    public DocumentViewerWindow(string title, string pathOrUrl, bool isVideo = false)
    {
        InitializeComponent();
        ViewerTitle.Text = title;
        _pathOrUrl = pathOrUrl;
        ViewerStatus.Text = isVideo ? "Video" : "Dokumentvisning";
        // Navigation waits for Loaded so that loading starts once the window is shown.
        Loaded += (_, _) => Navigate();
    }

    private void Navigate()
    {
        try
        {
            Browser.Navigate(_pathOrUrl);
        }
        catch (Exception ex)
        {
            ViewerStatus.Text = "Kunne ikke vise indholdet i programmet.";
            MessageBox.Show(ex.Message, "Visningsfejl", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void External_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets Windows choose the program registered for the file type or URL
            // instead of starting the path as an executable.
            Process.Start(new ProcessStartInfo(_pathOrUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kunne ikke åbne", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
