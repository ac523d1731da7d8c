/*
 * Shows a finished checkout: the order number, the requisition text, the total and the ordered
 * lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using Dalmenix.Shop.Models;
namespace Dalmenix.Shop.Views;
public partial class ReceiptWindow : Window
{
    public ReceiptWindow(CheckoutResponse response, string requisition, IEnumerable<CartLine> lines)
    {
        InitializeComponent(); OrderNumber.Text = response.order_number; Requisition.Text = requisition;
        // The total arrives HTML-encoded; decoding it and replacing leftover non-breaking-space
        // entities leaves plain text.
        Total.Text = WebUtility.HtmlDecode(response.total).Replace("&nbsp;", " ");
        Lines.ItemsSource = lines.ToList();
    }
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
