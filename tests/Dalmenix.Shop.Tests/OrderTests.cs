/*
 * Tests checkout, order history and order detail against the stub site. A shared helper builds a
 * two-line cart: a plain lamp line and a configured camera kit. Expected money strings are rebuilt
 * from the cart's own LineTotal through Kroner, so the server's 25% VAT arithmetic and formatting
 * are compared with the client's. Route tests change a stub setting through
 * StubSite.WithSettingAsync, which clears the setting again afterwards.
 */
using System.Globalization;
using Dalmenix.Shop.Models;

namespace Dalmenix.Shop.Tests;

/// <summary>
/// Checkout with its fallback routes, the order history and an order's detail.
/// </summary>
public class OrderTests
{
    /// <summary>
    /// Formats amounts the way the server does: da-DK, two decimals and a " kr." suffix, so 3495
    /// becomes "3.495,00 kr.".
    /// </summary>
    private static string Kroner(decimal amount) => amount.ToString("N2", new CultureInfo("da-DK")) + " kr.";

    private static async Task<List<CartLine>> CartAsync(Services.ApiClient api)
    {
        var lamp = (await api.ProductsAsync("LED-40")).items.Single();
        // The configured price of 3495 replaces this product's own price in the cart line and in
        // the order detail checked below.
        var kit = await api.ProductAsync(101);
        var cameras = new List<CameraSelection> { new("Plastic Dome", "90°", "10 m"), new("IR Bullet", "120°", "5 m") };
        return [new CartLine(lamp, 2), new CartLine(kit, 1, new ProductConfiguration("camera_kit", 2, "CAM-KIT-2", 3495m, cameras), "Til traktor 2")];
    }

    [Fact]
    public async Task Checkout_CreatesTheOrder_WithConfiguredPrices_AndTotalsWithVat()
    {
        var api = await StubSite.SignInAsync();
        var cart = await CartAsync(api);
        var received = await api.CheckoutAsync(cart, "REK-100");
        Assert.True(received.success);
        // Net is the sum of the line totals: 2 × the lamp price plus 1 × 3495. The received total
        // must equal net × 1.25.
        var net = cart.Sum(x => x.LineTotal);
        Assert.Equal(Kroner(net * 1.25m), received.total);

        // Orders are listed newest first, so the order just placed is First.
        var latest = (await api.OrdersAsync()).First();
        Assert.Equal(received.order_id, latest.id);
        Assert.Equal("REK-100", latest.requisition);
        Assert.Equal("Afventer", latest.status);

        var detail = await api.OrderAsync(received.order_id);
        // Order() makes the comparison independent of the sequence in which the order lines come
        // back.
        Assert.Equal(["Bakkamera kit", "LED arbejdslampe 40W"], detail.items.Select(x => x.name).Order());
        Assert.Equal(Kroner(3495m), detail.items.Single(x => x.name == "Bakkamera kit").total);
        Assert.Equal(Kroner(net), detail.subtotal);
        // Tax is 25% of net, and subtotal plus tax gives the total.
        Assert.Equal(Kroner(net * 0.25m), detail.tax);
        Assert.Equal(Kroner(net * 1.25m), detail.total);
    }

    [Fact]
    public async Task Checkout_BlankRequisition_FallbackRoute_AndNoRoute()
    {
        var api = await StubSite.SignInAsync();
        var cart = await CartAsync(api);
        // A whitespace-only requisition is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.CheckoutAsync(cart, " "));

        // With the stub's order route switched to the alternative, checkout must still succeed.
        // The requisition check after the block confirms that the order really arrived.
        await StubSite.WithSettingAsync("SHOP_STUB_ORDER_ROUTE", "orders/create", async () =>
            Assert.True((await api.CheckoutAsync(cart, "REK-FALLBACK")).success));
        Assert.Equal("REK-FALLBACK", (await api.OrdersAsync()).First().requisition);

        // When the stub offers no order route at all, checkout fails with an
        // InvalidOperationException naming the missing order service.
        await StubSite.WithSettingAsync("SHOP_STUB_ORDER_ROUTE", "none", async () =>
        {
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CheckoutAsync(cart, "REK-NONE"));
            Assert.Contains("Ordreservice findes ikke", missing.Message);
        });
    }

    [Fact]
    public async Task OrderHistory_StatusesAndReorderability_AndOtherAccountsOrdersHidden()
    {
        var api = await StubSite.SignInAsync();
        var orders = await api.OrdersAsync();
        // The history must be sorted by id, descending.
        Assert.Equal(orders.OrderByDescending(o => o.id).Select(o => o.id), orders.Select(o => o.id));
        // Every status shown must be one of these four labels.
        Assert.Subset(orders.Select(o => o.status).ToHashSet(), new HashSet<string> { "Afventer", "Behandles", "Gennemført", "Annulleret" });

        var withGone = await api.OrderAsync(5001);
        // A line whose product is gone keeps its name but has a null product and cannot be
        // reordered, while a line for a current product can be.
        Assert.Null(withGone.items.Single(x => x.name == "Udgået kameraholder").product);
        Assert.False(withGone.items.Single(x => x.name == "Udgået kameraholder").can_reorder);
        Assert.True(withGone.items.Single(x => x.name == "LED arbejdslampe 40W").can_reorder);
        Assert.Equal("Lagervej 3", withGone.shipping.address_1);
        // Here the product still exists and yet can_reorder is false, so reorderability depends on
        // more than the product being present.
        var notForSale = (await api.OrderAsync(5003)).items.Single(x => x.name == "SD-kort 64 GB");
        Assert.NotNull(notForSale.product);
        Assert.False(notForSale.can_reorder);

        // Order 5005 belongs to another account, so it is absent from the list and refused by id.
        Assert.DoesNotContain(orders, o => o.id == 5005);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.OrderAsync(5005));
    }
}
