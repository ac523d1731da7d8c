namespace Dalmenix.Shop.Models;

/// <summary>Single konfigurabilna kamera: kombinacija CAMTYPE + CAMANGLE -> tacna varijanta.</summary>
public sealed record ConfigVariant(
    int count,
    string sku,
    decimal gross_price,
    decimal net_price,
    string gross_formatted,
    string net_formatted,
    string image,
    bool has_discount,
    string label = "");
