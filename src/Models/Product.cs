/*
 * Describes one catalog product as an immutable record whose lowercase parameter names become its
 * property names, with prices carried as strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalmenix.Shop.Models
{
    /// <summary>
    /// Gallery, manuals and the button label are optional and must stay last; the label defaults to
    /// "Download Manual" when omitted.
    /// </summary>
    public sealed record Product(
        int id,
        string sku,
        string name,
        string price,
        string regular_price,
        string currency,
        string image,
        bool purchasable,
        string type,
        string short_description,
        string description,
        PriceInfo pricing,
        Configurator configurator,
        List<ProductDocument> documents,
        List<ProductVideo> videos,
        List<ProductDocument> downloads,
        List<string>? gallery = null,
        List<ProductDocument>? manuals = null,
        string? manual_button_label = "Download Manual"
    )
    {
        /// <summary>
        /// Joins sku and name with two spaces, so sku "A1" and name "Lens" give "A1  Lens".
        /// </summary>
        public override string ToString() => $"{sku}  {name}";
    }
}
