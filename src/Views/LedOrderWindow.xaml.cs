/*
 * Hosts the shop's LED order page in an embedded WebView2 browser and hands it the signed-in
 * customer's billing details. OpenAsync creates the browser once, with a profile folder under
 * local app data, wires the navigation and message handlers, then navigates to the resolver URL.
 * After each successful navigation, and again whenever the page posts a message containing the
 * ready marker, SendCustomerData posts the details as JSON. A failed start or load replaces the
 * browser with an error panel, and Retry or Reload start over.
 */
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Dalmenix.Shop.Views;

public partial class LedOrderWindow
{
    /// <summary>
    /// Built from ApiClient.SiteUrl, so it also sets the scheme and host that SendCustomerData
    /// compares the current page with.
    /// </summary>
    private static readonly Uri LedResolverUrl = new(ApiClient.SiteUrl, "?dalmenix_led_order=1");
    /// <summary>
    /// Set only after the browser core exists and its handlers are attached; it prevents attaching
    /// them twice and sending data too early.
    /// </summary>
    private bool _ready;

    public LedOrderWindow()
    {
        InitializeComponent();
        Loaded += LedOrderWindow_Loaded;
    }

    private async void LedOrderWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await OpenAsync();
    }

    private async Task OpenAsync()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Visible;
        StatusText.Text = "Indlæser dalmenix.dk...";

        try
        {
            // Setup runs once per window; after a failed setup, _ready stays false, so a retry
            // repeats it.
            if (!_ready)
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dalmenix.dk", "Shop", "WebView2");
                Directory.CreateDirectory(root);
                // A null folder lets WebView2 use the installed runtime, while the given folder
                // holds this app's cookies and cache.
                var environment = await CoreWebView2Environment.CreateAsync(null, root);
                await Browser.EnsureCoreWebView2Async(environment);
                Browser.CoreWebView2.NavigationCompleted += Browser_NavigationCompleted;
                Browser.CoreWebView2.WebMessageReceived += Browser_WebMessageReceived;
                Browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _ready = true;
            }

            Browser.CoreWebView2.Navigate(LedResolverUrl.ToString());
        }
        catch (Exception ex)
        {
            ShowError("Webvisningen kunne ikke startes. Kontrollér at Microsoft Edge WebView2 Runtime er installeret, og at der er internetforbindelse.\n\n" + ex.Message);
            LogService.Error("LED-bestillingssiden kunne ikke åbnes.", ex);
        }
    }

    private void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            ShowError($"dalmenix.dk kunne ikke indlæses ({e.WebErrorStatus}).");
            return;
        }

        StatusText.Text = "LED-bestilling · Kundeoplysninger udfyldes automatisk";
        // Data is posted after each successful load of a page on the shop's site. It is sent again
        // when the page says it is ready, in case its script starts listening later.
        SendCustomerData();
    }

    private void Browser_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // A case-insensitive substring test on the raw JSON, so any message containing the
            // marker triggers a resend; exceptions here are swallowed.
            if (e.WebMessageAsJson.Contains("dalmenix-led-ready", StringComparison.OrdinalIgnoreCase))
                SendCustomerData();
        }
        catch { }
    }

    private void SendCustomerData()
    {
        // Does nothing until setup has finished and a user is signed in.
        if (!_ready || Browser.CoreWebView2 is null || Session.User is null) return;
        try
        {
            // Only a page from the shop's own site gets the data, not one a link led to elsewhere.
            if (Uri.Compare(new Uri(Browser.CoreWebView2.Source), LedResolverUrl, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0) return;
            UserInfo user = Session.User;
            Address billing = user.billing;
            // Missing billing fields become empty strings, and a blank billing email falls back to
            // the account email, so every key is present in the message.
            var message = new
            {
                type = "dalmenix-b2b",
                customer = new
                {
                    company = billing.company ?? "",
                    first_name = billing.first_name ?? "",
                    last_name = billing.last_name ?? "",
                    email = string.IsNullOrWhiteSpace(billing.email) ? user.email : billing.email,
                    phone = billing.phone ?? "",
                    address_1 = billing.address_1 ?? "",
                    address_2 = billing.address_2 ?? "",
                    postcode = billing.postcode ?? "",
                    city = billing.city ?? ""
                }
            };
            Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (Exception ex)
        {
            LogService.Warning("Kundeoplysninger kunne ikke sendes til LED-formularen: " + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        StatusText.Text = "Kunne ikke indlæse siden";
        ErrorText.Text = message;
        Browser.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Once the browser exists, reloading the page is enough; otherwise the whole setup is
        // tried again.
        if (_ready && Browser.CoreWebView2 is not null) Browser.Reload();
        else _ = OpenAsync();
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => _ = OpenAsync();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
