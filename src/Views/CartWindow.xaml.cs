/*
 * Shows the shared session cart, lets the user change quantities, edit or remove lines, and
 * submits the cart as an order. Every edit goes through Session.Cart, and RefreshTotal then
 * redraws the list and recomputes net, 25 % VAT and gross totals. Checkout locks itself with
 * _isSubmitting. It clears the cart only after the API accepts the order, then closes the window
 * and opens a receipt built from a copy of the lines.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Views;

public partial class CartWindow : Window
{
    /// <summary>
    /// True while an order is being sent. It blocks repeat checkouts and stops
    /// Requisition_TextChanged from turning the button back on.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// A fixed Danish culture makes amounts format as, for example, 1.234,50 whatever the Windows
    /// locale is.
    /// </summary>
    private readonly CultureInfo _culture = new CultureInfo("da-DK");
    public CartWindow()
    {
        InitializeComponent();
        Lines.ItemsSource = Session.Cart;
        // Totals follow every change to the shared cart, including changes made from other
        // windows, until this window closes.
        NotifyCollectionChangedEventHandler refresh = (_, _) => RefreshTotal();
        Session.Cart.CollectionChanged += refresh;
        Closed += (_, _) => Session.Cart.CollectionChanged -= refresh;
        var shipping = Session.User?.shipping;
        // Without a logged-in user or shipping data, the address box stays empty.
        Address.Text = shipping is null ? "" : $"{shipping.company}\n{shipping.address_1}\n{shipping.postcode} {shipping.city}";
        RefreshTotal();
    }
    private void Remove_Click(object sender, RoutedEventArgs e) { if ((sender as Button)?.Tag is CartLine l) Session.Cart.Remove(l); RefreshTotal(); }
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not CartLine line) return;
        int i = Session.Cart.IndexOf(line);
        if (i < 0) return;
        // The editor receives the line and its position in the cart. After the modal dialog
        // closes, the list and totals are redrawn whatever it changed.
        var w = new ProductWindow(line, i) { Owner = this };
        w.ShowDialog();
        Lines.Items.Refresh();
        RefreshTotal();
    }
    /// <summary>
    /// The line is replaced at its index by a copy with the new quantity rather than changed in
    /// place.
    /// </summary>
    private void Increase_Click(object sender, RoutedEventArgs e) { if ((sender as Button)?.Tag is not CartLine x) return; int i = Session.Cart.IndexOf(x); if (i >= 0) Session.Cart[i] = x with { Quantity = x.Quantity + 1 }; RefreshTotal(); }
    /// <summary>
    /// A quantity of 1 or less removes the line instead of dropping it to zero.
    /// </summary>
    private void Decrease_Click(object sender, RoutedEventArgs e) { if ((sender as Button)?.Tag is not CartLine x) return; int i = Session.Cart.IndexOf(x); if (i < 0) return; if (x.Quantity <= 1) Session.Cart.Remove(x); else Session.Cart[i] = x with { Quantity = x.Quantity - 1 }; RefreshTotal(); }
    private void RefreshTotal()
    {
        Lines.Items.Refresh();
        // Example: lines totalling 100,00 give VAT 25,00 and a total of 125,00 kr. An empty cart
        // shows 0,00 in all three fields.
        var net = Session.Cart.Sum(x => x.LineTotal); var vat = net * 0.25m;
        Subtotal.Text = net.ToString("N2", _culture) + " kr."; VatTotal.Text = vat.ToString("N2", _culture) + " kr."; CartTotal.Text = (net + vat).ToString("N2", _culture) + " kr.";
    }
    private void Requisition_TextChanged(object sender, TextChangedEventArgs e)
    {
        bool filled = !string.IsNullOrWhiteSpace(Requisition.Text);
        RequisitionError.Visibility = filled ? Visibility.Collapsed : Visibility.Visible;
        // Checkout is possible only with a non-blank requisition, a non-empty cart and no
        // submission running.
        CheckoutButton.IsEnabled = filled && !_isSubmitting && Session.Cart.Count > 0;
    }
    private async void Checkout_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting) return;
        if (Session.Cart.Count == 0) { MessageBox.Show("Kurven er tom."); return; }
        if (string.IsNullOrWhiteSpace(Requisition.Text)) { RequisitionError.Visibility = Visibility.Visible; Requisition.Focus(); return; }

        // Lås checkout straks, så en dobbeltklik ikke kan skabe dublet-ordrer. Knappen forbliver
        // synlig med statustekst under hele den reelle afsendelse.
        _isSubmitting = true;
        CheckoutButton.IsEnabled = false;
        CheckoutButton.Content = "SENDER ORDRE...";
        CheckoutButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(98, 104, 113));
        CheckoutStatus.Text = "Ordren behandles. Luk ikke vinduet og klik ikke igen.";
        Requisition.IsEnabled = false;

        try
        {
            var received = await Session.Api.CheckoutAsync(Session.Cart, Requisition.Text.Trim());
            CheckoutButton.Content = "ORDRE SENDT ✓";
            CheckoutButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(35, 134, 74));
            CheckoutStatus.Text = "Ordren er modtaget.";

            // The lines are copied before Clear so the receipt still has them. The receipt's owner
            // is this window's owner because this window closes before the receipt is shown.
            var snapshot = Session.Cart.ToList();
            var requisition = Requisition.Text.Trim();
            var receipt = new ReceiptWindow(received, requisition, snapshot) { Owner = Owner };
            Session.Cart.Clear();
            Close();
            receipt.ShowDialog();
        }
        catch (Exception ex)
        {
            _isSubmitting = false;
            CheckoutButton.Content = "PRØV IGEN";
            CheckoutButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(237, 28, 36));
            CheckoutStatus.Text = "Ordren blev ikke sendt. Kontrollér fejlen og prøv igen.";
            Requisition.IsEnabled = true;
            // After a failure, the button comes back only if the requisition is still filled and
            // the cart still has lines.
            CheckoutButton.IsEnabled = !string.IsNullOrWhiteSpace(Requisition.Text) && Session.Cart.Count > 0;
            MessageBox.Show(ex.Message, "Ordren kunne ikke sendes");
        }
    }
}
