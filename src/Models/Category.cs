/*
 * Immutable category record; equality compares id, name, parent and slug, and slug is empty when
 * omitted.
 */
namespace Dalmenix.Shop.Models;

public sealed record Category(int id, string name, int parent, string slug = "");
