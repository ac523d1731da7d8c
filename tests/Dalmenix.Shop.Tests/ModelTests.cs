/*
 * Checks the model rules without any network. It covers CartLine's price, SKU and formatting,
 * where an attached ProductConfiguration takes over both price and SKU. It also covers
 * ProductConfiguration's Summary and DetailLines text for each configuration type. Amounts are
 * formatted as Danish kroner, with a dot for thousands and a comma for decimals.
 */
using Dalmenix.Shop.Models;

namespace Dalmenix.Shop.Tests;

/// <summary>
/// The rules that the cart, checkout and receipt rest on.
/// </summary>
public class ModelTests
{
    [Fact]
    public void CartLine_ConfigurationOverridesPriceAndSku_EvenAtZero()
    {
        var product = StubSite.Product(1, "CAM-KIT", "Bakkamera kit", net: 100m);
        // Without a configuration the line uses the product's net price: 3 × 100 = 300, which
        // formats as "300,00 kr.".
        var plain = new CartLine(product, 3);
        Assert.Equal(100m, plain.UnitPrice);
        Assert.Equal(300m, plain.LineTotal);
        Assert.Equal("CAM-KIT", plain.DisplaySku);
        Assert.Equal("300,00 kr.", plain.LineTotalFormatted);

        // A configuration priced at 0 still overrides the product's 100, so 2 × 0 = 0. Zero is not
        // treated as unset.
        var free = new CartLine(product, 2, new ProductConfiguration("camera_kit", 1, "CAM-KIT-1", 0m, []));
        Assert.Equal(0m, free.LineTotal);
        Assert.Equal("CAM-KIT-1", free.DisplaySku);
        // The with-copy changes price and quantity without altering plain or free. 1234.5 formats
        // as "1.234,50 kr.", which shows the thousands dot.
        Assert.Equal("1.234,50 kr.", (plain with { Configuration = free.Configuration! with { price = 1234.5m }, Quantity = 1 }).UnitPriceFormatted);
    }

    /// <summary>
    /// Counted types choose the singular or plural noun from the count: 1 gives the singular and 2
    /// or 3 the plural. The detail line repeats the count in both cases.
    /// </summary>
    [Theory]
    [InlineData("screens", 1, "1 skærm", "Valgt antal skærme: 1 stk.")]
    [InlineData("screens", 2, "2 skærme", "Valgt antal skærme: 2 stk.")]
    [InlineData("wireless", 1, "1 trådløst kamera", "Valgt antal kameraer: 1 stk.")]
    [InlineData("wireless", 3, "3 trådløst kameraer", "Valgt antal kameraer: 3 stk.")]
    public void Configuration_CountedTypes(string type, int count, string summary, string detail)
    {
        var configuration = new ProductConfiguration(type, count, "SKU", 1m, []);
        Assert.Equal(summary, configuration.Summary);
        Assert.Equal([detail], configuration.DetailLines);
    }

    [Fact]
    public void Configuration_CameraKits_SingleCamera_AndExtensionCable()
    {
        // Every field of the second camera is null or empty, so its detail line is only the prefix
        // with nothing after it.
        List<CameraSelection> cameras = [new("Plastic Dome", "90°", "10 m"), new(null, "", null)];
        var kit = new ProductConfiguration("camera_kit", 2, "CAM-KIT-2", 1m, cameras);
        Assert.Equal("2 kameraer", kit.Summary);
        Assert.Equal(["Kamera 1: Plastic Dome · 90° · 10 m", "Kamera 2: "], kit.DetailLines);
        // With count 1 the kit summary switches to the singular noun.
        Assert.Equal("1 kamera", (kit with { count = 1, cameras = [cameras[0]] }).Summary);

        // For a fixed-cable kit, the fixed camera's name follows the count in the summary. The
        // detail lines list only the selected cameras.
        var fixedCable = new ProductConfiguration("camera_fixed_cable", 1, "CAM-FIX-1", 1m, [cameras[0]], fixed_camera: "Mini Dome");
        Assert.Equal("1 kamera · Mini Dome", fixedCable.Summary);
        Assert.Equal("2 kameraer · Mini Dome", (fixedCable with { count = 2 }).Summary);
        Assert.Equal(["Kamera 1: Plastic Dome · 90° · 10 m"], fixedCable.DetailLines);

        // The positional arguments after the empty camera list set the angle, the cable option,
        // the cable length and the fixed camera.
        var single = new ProductConfiguration("single_camera_cable", 1, "SGL", 1m, [], "90°", "with", "20 m", "AHD Dome");
        Assert.Equal("90° · Med kabel 20 m", single.Summary);
        Assert.Equal(["Kamera: AHD Dome", "Kameravinkel: 90°", "Kabel: Med kabel · 20 m"], single.DetailLines);
        // Choosing "without" and clearing the length and the fixed camera drops both the length
        // and the camera line.
        var without = single with { cable_option = "without", cable_length = "", fixed_camera = "" };
        Assert.Equal("90° · Uden kabel", without.Summary);
        Assert.Equal(["Kameravinkel: 90°", "Kabel: Uden kabel"], without.DetailLines);
        // A whitespace-only length counts as absent, so the cable line stops after the option.
        Assert.Equal(["Kamera: AHD Dome", "Kameravinkel: 90°", "Kabel: Med kabel"], (single with { cable_length = " " }).DetailLines);

        // An extension cable shows only its length, in the summary and in the detail line.
        var extension = new ProductConfiguration("extension_cable", 1, "EXT-5", 1m, [], cable_length: "5 m");
        Assert.Equal("5 m", extension.Summary);
        Assert.Equal(["Kabellængde: 5 m"], extension.DetailLines);
    }
}
