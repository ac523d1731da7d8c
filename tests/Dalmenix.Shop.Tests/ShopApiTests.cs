/*
 * Tests ApiClient's sign-in and token handling, category and product browsing, search and product
 * details against the stub site that StubSite starts. Every test except the first signs in through
 * StubSite.SignInAsync with the default customer account.
 */
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Tests;

/// <summary>
/// Sign-in, browsing, search and product details, through ApiClient against the stub site.
/// </summary>
public class ShopApiTests
{
    [Fact]
    public async Task SignIn_SavedToken_AndLogOut()
    {
        var api = new ApiClient();
        var login = await api.LoginAsync("kunde", "kunde123");
        // LoginAsync stores the returned token on the client, and MeAsync then returns the same
        // user as the login response.
        Assert.Equal(login.token, api.Token);
        Assert.Equal("Hansens Maskiner ApS", login.user.name);
        Assert.Equal(login.user, await api.MeAsync());

        // The saved login: a new client with the stored token gets the same user.
        var again = new ApiClient();
        // SetToken alone is enough here: this client never calls LoginAsync.
        again.SetToken(login.token);
        Assert.Equal(login.user, await again.MeAsync());

        // A wrong password fails with an InvalidOperationException whose message the test checks.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => new ApiClient().LoginAsync("kunde", "forkert"));
        Assert.Contains("Forkert brugernavn eller adgangskode.", wrong.Message);

        // With an empty token the client is no longer signed in, so MeAsync throws.
        api.SetToken("");
        await Assert.ThrowsAsync<InvalidOperationException>(api.MeAsync);
    }

    [Fact]
    public async Task Browse_CategoryTree_SubcategoryProducts_AndPages()
    {
        var api = await StubSite.SignInAsync();
        var categories = await api.CategoriesAsync();
        // A top-level category has parent 0. Exactly one category must have this slug at the top
        // level, and at least one other category must sit under it.
        var landbrug = Assert.Single(categories, c => c.slug == "landbrug" && c.parent == 0);
        Assert.Contains(categories, c => c.parent == landbrug.id);

        // The top-level category's listing must include these two SKUs and must not include
        // LED-40.
        var inCategory = await api.ProductsAsync("", landbrug.id, 1);
        Assert.Contains(inCategory.items, p => p.sku == "PWR-12");
        Assert.Contains(inCategory.items, p => p.sku == "CAM-KIT");
        Assert.DoesNotContain(inCategory.items, p => p.sku == "LED-40");

        var first = await api.ProductsAsync("", 0, 1);
        var second = await api.ProductsAsync("", 0, 2);
        // Pages hold 24 items. With two pages, the second holds the remainder (30 items would give
        // 24 + 6), and no id may appear on both.
        Assert.Equal(2, first.total_pages);
        Assert.Equal(24, first.items.Count);
        Assert.Equal(first.total_items - 24, second.items.Count);
        Assert.Empty(first.items.Select(p => p.id).Intersect(second.items.Select(p => p.id)));
    }

    [Fact]
    public async Task Search_FindsBySkuAndByName_IgnoringCase()
    {
        var api = await StubSite.SignInAsync();
        // A lower-case SKU query still finds the upper-case SKU, and an upper-case word from the
        // name finds both lamps.
        Assert.Contains((await api.ProductsAsync("tpms-s")).items, p => p.sku == "TPMS-S");
        Assert.Equal(["LED-40", "LED-60"], (await api.ProductsAsync("ARBEJDSLAMPE")).items.Select(p => p.sku).Order());
    }

    [Fact]
    public async Task ProductDetails_SingleCameraVariantsKeyed_AndUnknownIdUnavailable()
    {
        var api = await StubSite.SignInAsync();
        var product = await api.ProductAsync(106);
        var options = product.configurator.single_camera_options;
        // Single-camera variants are keyed by cable option. The first option has both keys, while
        // the second has only "with".
        Assert.Equal(["with", "without"], options[0].variants.Keys.Order());
        Assert.Equal("SGL-CAM-90-K", options[0].variants["with"].sku);
        Assert.Equal(1195m, options[0].variants["with"].net_price);
        Assert.Equal(["with"], options[1].variants.Keys);
        Assert.Equal(2, (await api.ProductAsync(101)).gallery!.Count);

        // An unknown id raises the dedicated ProductDetailsUnavailableException.
        await Assert.ThrowsAsync<ProductDetailsUnavailableException>(() => api.ProductAsync(99999));
    }
}
