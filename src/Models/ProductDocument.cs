/*
 * Immutable record holding a product document's title, link, type and file details.
 */
namespace Dalmenix.Shop.Models;

public sealed record ProductDocument(string title, string url, string type, string file_name, string file_size);
