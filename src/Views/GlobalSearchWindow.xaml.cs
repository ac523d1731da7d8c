/*
 * Shows catalog products matching a typed query and opens the chosen one. Each keystroke restarts
 * a 140 ms timer, and when the timer fires, Refresh asks Session.Catalog.Search for up to 60
 * results and selects the first. Down arrow moves into the list. Enter, a double click or a
 * window-level Enter opens the selection in a modal ProductWindow.
 */
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dalmenix.Shop.Views;

public partial class GlobalSearchWindow
{
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(140) };

    public GlobalSearchWindow()
    {
        InitializeComponent();
        // The first refresh runs on load, so the list is filled before any typing.
        Loaded += (_, _) => { Query.Focus(); Refresh(); };
        // Stopping first makes each pause cause one search, not one per interval.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Refresh(); };
    }

    private void Query_TextChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        // Stop then Start restarts the countdown, so typing four letters quickly runs a single
        // search 140 ms after the last key.
        _debounce.Start();
    }

    private void Refresh()
    {
        Results.ItemsSource = Session.Catalog.Search(Query.Text, 60);
        if (Results.Items.Count > 0) Results.SelectedIndex = 0;
    }

    private void Query_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && Results.Items.Count > 0)
        {
            Results.Focus();
            // Keeps the current selection; if none (-1), selects the first item.
            Results.SelectedIndex = Math.Max(0, Results.SelectedIndex);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            OpenSelected();
            e.Handled = true;
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
        else if (e.Key == Key.Enter) OpenSelected();
    }

    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        if (Results.SelectedItem is not Product product) return;
        new ProductWindow(product) { Owner = this }.ShowDialog();
    }
}
