/*
 * Turns a configured product into Danish display text. Summary gives a one-line label chosen by
 * product_type, and DetailLines gives one line per chosen option. Any product_type not matched
 * explicitly falls through to listing the cameras collection, so cameras must be non-null for
 * those types.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalmenix.Shop.Models;

public sealed record ProductConfiguration(
    string product_type,
    int count,
    string sku,
    decimal price,
    List<CameraSelection> cameras,
    string single_angle = "",
    string cable_option = "",
    string cable_length = "",
    string fixed_camera = "")
{
    /// <summary>
    /// The plural suffix appears only when count exceeds one, so zero or negative counts read as
    /// singular; for example, screens with count 3 gives "3 skærme".
    /// </summary>
    public string Summary => product_type switch
    {
        "screens" => $"{count} skærm{(count <= 1 ? "" : "e")}",
        "wireless" => $"{count} trådløst kamera{(count <= 1 ? "" : "er")}",
        "single_camera_cable" => $"{single_angle} · {(cable_option == "with" ? $"Med kabel {cable_length}" : "Uden kabel")}",
        "extension_cable" => cable_length,
        "camera_fixed_cable" => $"{count} kamera{(count <= 1 ? "" : "er")} · {fixed_camera}",
        _ => $"{count} kamera{(count <= 1 ? "" : "er")}",
    };

    public List<string> DetailLines
    {
        get
        {
            var lines = new List<string>();
            if (product_type == "extension_cable") lines.Add($"Kabellængde: {cable_length}");
            else if (product_type == "screens") lines.Add($"Valgt antal skærme: {count} stk.");
            else if (product_type == "wireless") lines.Add($"Valgt antal kameraer: {count} stk.");
            else if (product_type == "single_camera_cable")
            {
                if (!string.IsNullOrWhiteSpace(fixed_camera)) lines.Add($"Kamera: {fixed_camera}");
                if (!string.IsNullOrWhiteSpace(single_angle)) lines.Add($"Kameravinkel: {single_angle}");
                // The cable length is appended only when cable_option is exactly "with" and the
                // length is non-blank.
                lines.Add(cable_option == "with" ? "Kabel: Med kabel" + (string.IsNullOrWhiteSpace(cable_length) ? "" : $" · {cable_length}") : "Kabel: Uden kabel");
            }
            else
            {
                for (var i = 0; i < cameras.Count; i++)
                {
                    var camera = cameras[i];
                    // Blank camera fields are dropped so the joined text has no empty segments;
                    // for example, a camera with only type and cable gives "type · cable".
                    var detail = new[] { camera.type, camera.angle, camera.cable }.Where(x => !string.IsNullOrWhiteSpace(x));
                    lines.Add($"Kamera {i + 1}: {string.Join(" · ", detail)}");
                }
            }
            return lines;
        }
    }
}
