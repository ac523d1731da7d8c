/*
 * Immutable record pairing gross and net decimal prices with their formatted strings and a
 * discount flag.
 */
namespace Dalmenix.Shop.Models;

public sealed record PriceInfo(decimal gross, decimal net, bool has_discount,
                               string gross_formatted, string net_formatted);
