/*
 * Turns a stored edits JSON node back into PhotoEditSettings. The quarter-turn count is validated
 * first. Crop and adjustments are each read as a nested object, falling back to their defaults
 * when the key is absent. Any ArgumentException raised while building the values is rethrown as
 * InvalidDataException, so every bad value surfaces as one exception type.
 */
using System.IO;
using System.Text.Json.Nodes;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

internal static partial class PhotoEditsJson
{
    /// <summary>
    /// The inverse of Update. Null is an unedited photo; a missing key takes its default, and any
    /// value of the wrong type or out of range is an InvalidDataException.
    /// </summary>
    internal static PhotoEditSettings Read(JsonNode? node)
    {
        // A null node is an unedited photo.
        if (node is null) return PhotoEditSettings.Original;
        if (node is not JsonObject edits) throw new InvalidDataException("Bewerkingen moeten een JSON-object zijn.");
        var turns = Optional(edits, "quarterTurns");
        // Only the counts 0 to 3 pass; this check sits outside the try so its own message is kept.
        if (turns is not (0 or 1 or 2 or 3)) throw new InvalidDataException("Het aantal kwartslagen moet 0, 1, 2 of 3 zijn.");
        try
        {
            // A crop key that is present but holds JSON null is not a JsonObject, so it throws
            // rather than falling back to Full.
            var crop = !edits.TryGetPropertyValue("crop", out var cropNode) ? CropRegion.Full
                : cropNode is JsonObject region
                    ? new CropRegion(Optional(region, "x"), Optional(region, "y"), Optional(region, "width"), Optional(region, "height"))
                    : throw new InvalidDataException("De uitsnede moet een JSON-object zijn.");
            var adjustments = !edits.TryGetPropertyValue("adjustments", out var adjustmentsNode) ? PhotoAdjustments.None
                : adjustmentsNode is JsonObject values
                    ? new PhotoAdjustments(Optional(values, "brightness"), Optional(values, "contrast"),
                        Optional(values, "saturation"), Optional(values, "warmth"), Optional(values, "sharpen"))
                    : throw new InvalidDataException("De aanpassingen moeten een JSON-object zijn.");
            return new PhotoEditSettings(crop, Optional(edits, "straighten"), adjustments, (int)turns,
                Boolean(edits, "flipHorizontal"), Boolean(edits, "flipVertical"));
        }
        catch (ArgumentException exception)
        {
            // Range violations raised while building crop, adjustments or settings end up here.
            throw new InvalidDataException("Bewerkingen bevatten een waarde buiten het toegestane bereik.", exception);
        }
    }
}
