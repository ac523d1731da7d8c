/*
 * Holds app-wide shared services, the signed-in user and the shopping cart as static members.
 * CartChanged fires on every add, removal or replacement in the cart, and NotifyCartChanged lets
 * callers raise it for changes the collection does not report.
 */
using System.Collections.ObjectModel;
using Dalmenix.Shop.Models;

namespace Dalmenix.Shop.Services;

public static class Session
{
    public static ApiClient Api { get; } = new();
    public static CatalogCacheService Catalog { get; } = new();
    public static ImageCacheService Images { get; } = new();
    public static UserInfo? User { get; set; }
    public static ObservableCollection<CartLine> Cart { get; } = new();
    public static event EventHandler? CartChanged;
    static Session()
    {
        Cart.CollectionChanged += (_, _) => CartChanged?.Invoke(null, EventArgs.Empty);
    }
    public static void NotifyCartChanged() => CartChanged?.Invoke(null, EventArgs.Empty);
}
