namespace Dalmenix.Shop.Models;

/// <summary>Config-platforma option grupy (cuvanti, formata, itd).</summary>
public sealed record ConfigOption(string value, string label);
