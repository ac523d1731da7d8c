/*
 * Pairs one page of products with its page number and total page and item counts.
 */
using System.Collections.Generic;

namespace Dalmenix.Shop.Models
{
    public sealed record ProductPage(List<Product> items, int page, int total_pages, int total_items);
}
