/*
 * Shows orders fetched through Session.Api as cards that the user can filter by text and status,
 * open in detail, or copy into the cart. The window fetches all orders once when it loads and
 * keeps them in _orders. ApplyFilter rebuilds the card list from that cached list on each search
 * or status change, without another request. Viewing and reordering both fetch the full order
 * first, with the window disabled while they run. Reordering merges eligible lines into
 * Session.Cart and reports what was added and what was skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Views;

public partial class OrderHistoryWindow : Window
{
    /// <summary>
    /// Holds the orders from the last successful load. Filtering reads only from here, so it
    /// changes only when LoadAsync runs again.
    /// </summary>
    private List<OrderSummary> _orders = new();

    /// <summary>
    /// Wraps one order with display text and a status colour pair. Each card is bound as a list
    /// item and also reaches the buttons' Tag, which is how the click handlers get the order back.
    /// </summary>
    private sealed class OrderCard
    {
        public OrderSummary Order { get; }
        public string NumberTitle => "Ordre #" + Order.number;
        public string DateTitle => "Dato: " + Order.date;
        public string Status => Order.status;
        public string Requisition => string.IsNullOrWhiteSpace(Order.requisition) ? "-" : Order.requisition;
        /// <summary>
        /// Shows the employee's name only when the order is flagged as placed by an employee and
        /// that name is not blank; otherwise it shows the main-account label.
        /// </summary>
        public string OrderedBy => Order.ordered_by_employee && !string.IsNullOrWhiteSpace(Order.ordered_by_name) ? Order.ordered_by_name : "Hovedkonto";
        public string Total => OrderHistoryWindow.Plain(Order.total);
        public System.Windows.Media.Brush StatusBackground { get; }
        public System.Windows.Media.Brush StatusForeground { get; }
        public OrderCard(OrderSummary order)
        {
            Order = order;
            // Colours are chosen by lowercase substring checks in order: the first pair of
            // substrings gives green tones, the second red tones, and anything else amber.
            var status = order.status.ToLowerInvariant();
            if (status.Contains("gennem") || status.Contains("afslut"))
            {
                StatusBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 247, 235));
                StatusForeground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 118, 72));
            }
            else if (status.Contains("annull") || status.Contains("fejl"))
            {
                StatusBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 232, 232));
                StatusForeground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(177, 35, 35));
            }
            else
            {
                StatusBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 244, 214));
                StatusForeground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(143, 91, 0));
            }
        }
    }

    public OrderHistoryWindow()
    {
        InitializeComponent();
        // Loading waits for Loaded so the named controls exist; LoadAsync catches its own
        // exceptions, so this async lambda does not surface them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        LoadingText.Visibility = Visibility.Visible;
        EmptyText.Visibility = Visibility.Collapsed;
        try
        {
            // If the request fails, _orders keeps its previous contents and the list is not
            // rebuilt.
            _orders = await Session.Api.OrdersAsync();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ordrehistorik");
        }
        finally
        {
            LoadingText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Decodes entities before stripping tags, so "&amp;lt;b&amp;gt;100 kr&amp;lt;/b&amp;gt;"
    /// becomes "&lt;b&gt;100 kr&lt;/b&gt;" and then "100 kr"; null yields an empty string.
    /// </summary>
    private static string Plain(string? value) => Regex.Replace(WebUtility.HtmlDecode(value ?? ""), "<[^>]+>", "").Trim();

    private void ApplyFilter()
    {
        var q = SearchBox.Text.Trim();
        // With no selection, the "Alle statusser" text turns status filtering off; otherwise the
        // item's text must equal the order status, ignoring case.
        var status = (StatusFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle statusser";
        // An empty query matches every order; otherwise the query must appear in the number or the
        // requisition, ignoring case.
        var filtered = _orders.Where(o =>
            (q == "" || o.number.Contains(q, StringComparison.OrdinalIgnoreCase) || (o.requisition ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)) &&
            (status == "Alle statusser" || o.status.Equals(status, StringComparison.OrdinalIgnoreCase))
        ).Select(o => new OrderCard(o)).ToList();
        OrdersList.ItemsSource = filtered;
        EmptyText.Visibility = filtered.Any() ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Search_Click(object sender, RoutedEventArgs e) => ApplyFilter();
    private void SearchBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) ApplyFilter(); }
    /// <summary>
    /// The IsLoaded guard prevents filtering on a selection change that fires while the window is
    /// still being built.
    /// </summary>
    private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ApplyFilter(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private async void View_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is OrderCard item) await OpenDetail(item.Order, false);
    }
    private async void Reorder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is OrderCard item) await OpenDetail(item.Order, true);
    }

    private async System.Threading.Tasks.Task OpenDetail(OrderSummary summary, bool reorder)
    {
        // Disabling the window blocks further clicks until the request and any detail dialog have
        // finished.
        IsEnabled = false;
        try
        {
            var detail = await Session.Api.OrderAsync(summary.id);
            if (reorder)
            {
                AddAgain(detail);
            }
            else
            {
                new OrderDetailWindow(detail) { Owner = this }.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ordre");
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private static void AddAgain(OrderDetail detail)
    {
        var added = 0;
        var skipped = new List<string>();
        foreach (var line in detail.items)
        {
            if (!line.can_reorder || line.product == null)
            {
                skipped.Add(line.name);
                continue;
            }
            // Merges only into an unconfigured line for the same product id. For example, a cart
            // line with quantity 2 plus a reorder of 3 is replaced at the same index with quantity
            // 5.
            var existing = Session.Cart.FirstOrDefault(x => x.Product.id == line.product.id && x.Configuration is null);
            if (existing is null)
            {
                Session.Cart.Add(new CartLine(line.product, line.quantity, Comment: ""));
            }
            else
            {
                var index = Session.Cart.IndexOf(existing);
                Session.Cart[index] = existing with { Quantity = existing.Quantity + line.quantity };
            }
            // Counts units, not lines, so two lines of 3 report 6.
            added += line.quantity;
        }
        var summary = added > 0 ? $"{added} vare(r) er lagt i kurven." : "Ingen varer kunne lægges i kurven.";
        if (skipped.Count > 0) summary += "\n\nKunne ikke genbestilles:\n- " + string.Join("\n- ", skipped);
        MessageBox.Show(summary, "Bestil igen", MessageBoxButton.OK, skipped.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null check covers TextChanged firing before SearchHint is assigned during
        // initialisation.
        if (SearchHint != null) SearchHint.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }
}
