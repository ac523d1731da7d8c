/*
 * Holds optional type, angle and cable choices as one immutable, value-compared record.
 */
namespace Dalmenix.Shop.Models
{
    public sealed record CameraSelection(
        string? type,
        string? angle,
        string? cable
    );
}
