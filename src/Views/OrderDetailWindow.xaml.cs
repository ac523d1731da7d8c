/*
 * Shows one order's header, lines, delivery address and totals, and can put its reorderable lines
 * back into the session cart. The constructor fills every field once from the given OrderDetail.
 * Reorder_Click walks the stored lines, adds to or merges with cart entries and reports the result
 * in a message box.
 */
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;
using System.Windows;

namespace Dalmenix.Shop.Views;

public partial class OrderDetailWindow
{
    private readonly OrderDetail _order;

    public OrderDetailWindow(OrderDetail order)
    {
        InitializeComponent();
        _order = order;
        OrderTitle.Text = "Ordre #" + order.number;
        OrderMeta.Text = $"{order.date} kl. {order.time} · {order.status}";
        Lines.ItemsSource = order.items;
        Requisition.Text = "Rekvisitionsnummer: " + (string.IsNullOrWhiteSpace(order.requisition) ? "-" : order.requisition);
        // The employee's name is shown only when the order is flagged as placed by an employee and
        // the name isn't blank; otherwise the main account is shown.
        OrderedBy.Text = "Bestilt af: " + (order.ordered_by_employee && !string.IsNullOrWhiteSpace(order.ordered_by_name) ? order.ordered_by_name : "Hovedkonto");
        ShippingAddress.Text = "Leveringsadresse:\n" + Format(order.shipping);
        Subtotal.Text = order.subtotal;
        Tax.Text = order.tax;
        Total.Text = order.total;
    }

    /// <summary>
    /// Blank parts are dropped, and postcode and city share one line, trimmed so a missing one
    /// leaves no stray space.
    /// </summary>
    private static string Format(Address a)
        => string.Join("\n", new[] { a.company, a.address_1, a.address_2, (a.postcode + " " + a.city).Trim(), a.country }.Where(x => !string.IsNullOrWhiteSpace(x)));

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Reorder_Click(object sender, RoutedEventArgs e)
    {
        int added = 0;
        var unavailable = new List<string>();
        foreach (var line in _order.items)
        {
            // Lines that can't be reordered or have no product are only listed by name in the
            // final warning.
            if (!line.can_reorder || line.product is null) { unavailable.Add(line.name); continue; }
            // Only an unconfigured cart line for the same product is merged; configured lines stay
            // separate.
            var existing = Session.Cart.FirstOrDefault(x => x.Product.id == line.product.id && x.Configuration is null);
            if (existing is null)
                Session.Cart.Add(new CartLine(line.product, line.quantity, null, ""));
            else
            {
                int i = Session.Cart.IndexOf(existing);
                // The entry is replaced by an updated copy at the same index; for example, 2 in
                // the cart plus 3 ordered gives one line of 5.
                Session.Cart[i] = existing with { Quantity = existing.Quantity + line.quantity };
            }
            // Counts units, not lines, so two lines of 3 report 6.
            added += line.quantity;
        }
        string message = added > 0 ? $"{added} vare(r) er lagt i kurven." : "Ingen varer kunne lægges i kurven.";
        if (unavailable.Count > 0) message += "\n\nKunne ikke genbestilles:\n- " + string.Join("\n- ", unavailable);
        MessageBox.Show(message, "Bestil igen", MessageBoxButton.OK, unavailable.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
}
