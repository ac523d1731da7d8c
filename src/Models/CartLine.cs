/*
 * An immutable cart entry that derives prices and Danish display text; a chosen configuration
 * replaces the product's own net price and SKU.
 */
using System.Globalization;

namespace Dalmenix.Shop.Models;

public sealed record CartLine(
    Product Product,
    int Quantity,
    ProductConfiguration? Configuration = null,
    string Comment = "")
{
    public string CommentLabel => string.IsNullOrWhiteSpace(Comment) ? "" : $"Supplerende tekst: {Comment}";
    /// <summary>
    /// A configuration price of zero is still used; only a null configuration falls back to the net
    /// price.
    /// </summary>
    public decimal UnitPrice => Configuration?.price ?? Product.pricing.net;
    public decimal LineTotal => UnitPrice * Quantity;
    public string DisplaySku => Configuration?.sku ?? Product.sku;
    public string UnitPriceFormatted => UnitPrice.ToString("N2", new CultureInfo("da-DK")) + " kr.";
    public string LineTotalFormatted => LineTotal.ToString("N2", new CultureInfo("da-DK")) + " kr.";
}
