namespace Dalmenix.Shop.Models;

/// <summary>
/// The newest version the site offers; download_url may be blank.
/// </summary>
public sealed record UpdateInfo(string latest_version, string release_notes, string download_url);
