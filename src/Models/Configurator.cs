/*
 * Immutable records hold a product configurator's variants, camera types, cables, defaults,
 * optional per-angle and per-length choices and count limits.
 */
using System.Collections.Generic;

namespace Dalmenix.Shop.Models;

public sealed record SingleCameraOption(string angle, Dictionary<string, SingleCameraVariant> variants);

public sealed record ExtensionCableOption(string length, SingleCameraVariant variant);

/// <summary>
/// Omitted optional lists and the capabilities map default to null, not empty, and the counts
/// default to 1 through 4.
/// </summary>
public sealed record Configurator(
    string product_type,
    List<ConfigVariant> variants,
    List<CameraType> camera_types,
    List<string> cables,
    string default_type,
    string default_cable,
    string fixed_camera = "",
    List<SingleCameraOption> single_camera_options = null,
    List<ExtensionCableOption> extension_cable_options = null,
    int schema_version = 3,
    int min_count = 1,
    int max_count = 4,
    Dictionary<string, bool> capabilities = null);
