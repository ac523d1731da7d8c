/*
 * Gathers a status snapshot for support: the app version, the logged-in customer, catalog counts
 * from Session and the log path. It then checks whether the API is reachable by timing one awaited
 * Session.Api.MeAsync call. The same RefreshAsync runs when the window loads and on each Refresh
 * click.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Views
{
    public partial class SystemStatusWindow : Window
    {
        public SystemStatusWindow()
        {
            InitializeComponent();
            Loaded += async (_, _) => await RefreshAsync();
        }

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            // The button stays disabled during the check so clicks cannot start overlapping
            // checks; the finally block re-enables it even when the API call throws.
            RefreshButton.IsEnabled = false;
            ApiStatus.Text = "Kontrollerer...";
            ApiLatency.Text = "–";

            // If the assembly has no version, the fixed text "2.0.0" is shown instead.
            AppVersion.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.0.0";
            Customer.Text = Session.User?.name ?? "Ikke logget ind";
            ProductCount.Text = Session.Catalog.Products.Count.ToString();
            CategoryCount.Text = Session.Catalog.Categories.Count.ToString();
            // Cache state depends only on the product count; zero products shows "Tom" even when
            // categories exist.
            CacheStatus.Text = Session.Catalog.Products.Count > 0 ? "Klar" : "Tom";
            LogPath.Text = LogService.LogDirectory;
            CheckedAt.Text = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");

            try
            {
                // The stopwatch times only the MeAsync round trip. Its result is discarded, so the
                // call serves purely as a reachability probe.
                var sw = Stopwatch.StartNew();
                await Session.Api.MeAsync();
                sw.Stop();
                ApiStatus.Text = "Online ✓";
                ApiLatency.Text = $"{sw.ElapsedMilliseconds} ms";
                LogService.Info($"Systemstatus: API online ({sw.ElapsedMilliseconds} ms).");
            }
            catch (Exception ex)
            {
                ApiStatus.Text = "Offline / fejl";
                ApiLatency.Text = "–";
                LogService.Error("Systemstatus kunne ikke kontakte API.", ex);
            }
            finally
            {
                RefreshButton.IsEnabled = true;
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
