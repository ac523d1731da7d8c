/*
 * Immutable record pairing a product video's title and URL with its provider.
 */
namespace Dalmenix.Shop.Models;

public sealed record ProductVideo(string title, string url, string provider);
