namespace Dalmenix.Shop.Models;

/// <summary>Multi-camera: tacna varijanta sa SKU/cenom/slikom (kupljeno zasebno).</summary>
public sealed record SingleCameraVariant(
    string sku,
    decimal gross_price,
    decimal net_price,
    string gross_formatted,
    string net_formatted,
    string image,
    bool has_discount);
