/*
 * Maps PhotoEditSettings to a JSON object and back, storing only values that differ from the
 * unedited state. Update edits an existing JsonObject in place and leaves alone any key it does
 * not own; Serialize and ToNode both run it on an empty object. Deserialize turns malformed JSON
 * into InvalidDataException, and the private helpers reject wrongly typed values.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

/// <summary>Converts photo edits to and from JSON.</summary>
internal static partial class PhotoEditsJson
{
    /// <summary>
    /// Only these keys are cleared before rewriting, so any other key inside the adjustments object
    /// survives.
    /// </summary>
    private static readonly string[] adjustmentNames =
    [
        "brightness", "contrast", "saturation", "warmth", "sharpen"
    ];

    /// <summary>
    /// Unedited settings give null rather than a JSON string, so nothing is stored for an untouched
    /// photo.
    /// </summary>
    public static string? Serialize(PhotoEditSettings edits) =>
        edits == PhotoEditSettings.Original ? null : ToNode(edits).ToJsonString();

    /// <summary>Adds renderable edits while preserving unknown fields from future app versions.</summary>
    public static void Update(JsonObject node, PhotoEditSettings edits)
    {
        // Owned keys are cleared first so that a value switched off since the last save, such as a
        // flip, does not linger.
        node.Remove("straighten");
        node.Remove("crop");
        node.Remove("quarterTurns");
        node.Remove("flipHorizontal");
        node.Remove("flipVertical");
        if (edits.QuarterTurns != 0) node["quarterTurns"] = (double)edits.QuarterTurns;
        if (edits.FlipHorizontal) node["flipHorizontal"] = true;
        if (edits.FlipVertical) node["flipVertical"] = true;
        // Straighten and crop are written as a pair, and only when the settings differ from
        // Original.
        if (edits != PhotoEditSettings.Original)
        {
            node["straighten"] = edits.RotationDegrees;
            node["crop"] = new JsonObject
            {
                ["x"] = edits.Crop.X, ["y"] = edits.Crop.Y,
                ["width"] = edits.Crop.Width, ["height"] = edits.Crop.Height
            };
        }

        // Reusing the stored object keeps its unknown keys; a missing or non-object value is
        // replaced with a fresh object.
        var adjustmentsNode = node["adjustments"] as JsonObject ?? new JsonObject();
        foreach (var name in adjustmentNames) adjustmentsNode.Remove(name);

        // All five values are written together once the adjustments differ from None.
        if (edits.Adjustments != PhotoAdjustments.None)
        {
            adjustmentsNode["brightness"] = edits.Adjustments.Brightness;
            adjustmentsNode["contrast"] = edits.Adjustments.Contrast;
            adjustmentsNode["saturation"] = edits.Adjustments.Saturation;
            adjustmentsNode["warmth"] = edits.Adjustments.Warmth;
            adjustmentsNode["sharpen"] = edits.Adjustments.Sharpen;
        }

        // An empty object is dropped. Only a freshly created object, which has no parent yet,
        // needs attaching, because a reused one is already in the tree.
        if (adjustmentsNode.Count == 0)
            node.Remove("adjustments");
        else if (adjustmentsNode.Parent is null)
            node["adjustments"] = adjustmentsNode;
    }

    public static PhotoEditSettings Deserialize(string? json)
    {
        try
        {
            // Null or blank input means no stored edits.
            return string.IsNullOrWhiteSpace(json)
                ? PhotoEditSettings.Original
                : Read(JsonNode.Parse(json)!);
        }
        catch (JsonException exception)
        {
            // The parse error is kept as the inner exception.
            throw new InvalidDataException("De opgeslagen bewerkingen bevatten ongeldige JSON.", exception);
        }
    }

    public static JsonObject ToNode(PhotoEditSettings edits)
    {
        var node = new JsonObject();
        Update(node, edits);
        return node;
    }

    /// <summary>
    /// A missing property reads as 0. A present one, including JSON null, must pass Number or it
    /// throws.
    /// </summary>
    private static double Optional(JsonObject node, string name) =>
        node.TryGetPropertyValue(name, out var value) ? Number(value!) : 0;

    /// <summary>
    /// A missing flag reads as false, while any value that is not a JSON boolean, such as the
    /// string "true", throws.
    /// </summary>
    private static bool Boolean(JsonObject node, string name) =>
        !node.TryGetPropertyValue(name, out var value)
            ? false
            : value is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out var result)
                ? result
                : throw new InvalidDataException("Een spiegelinstelling moet true of false zijn.");

    private static double Number(JsonNode node)
    {
        // NaN and infinities are rejected along with non-numeric values, so only finite numbers
        // are returned.
        if (node is not JsonValue value || !value.TryGetValue<double>(out var number) || !double.IsFinite(number))
        {
            throw new InvalidDataException("Bewerkingen moeten geldige numerieke waarden bevatten.");
        }

        return number;
    }
}
