using System.Collections.Generic;

namespace Dalmenix.Shop.Models;

/// <summary>
/// One order with its lines. Amounts and dates stay preformatted strings, as in OrderSummary.
/// </summary>
public sealed record OrderDetail(
    int id,
    string number,
    string date,
    string time,
    string status,
    string requisition,
    string ordered_by_name,
    bool ordered_by_employee,
    Address shipping,
    List<OrderLine> items,
    string subtotal,
    string tax,
    string total);

/// <summary>
/// product is null when the product is gone; total is the line's preformatted amount.
/// </summary>
public sealed record OrderLine(string name, int quantity, bool can_reorder, Product? product, string total)
{
    public override string ToString() => $"{quantity} × {name}   {total}";
}
