using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltelin.Storage;

public sealed partial class PhotoMetadataStore
{
    /// <summary>
    /// Returns the file's bytes (null when there is no file) and its root, whose "photos" object
    /// maps file names to their metadata; unknown keys are kept. A missing file gives a new root.
    /// </summary>
    private static (byte[]? Original, JsonObject Root) Read(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        byte[] bytes;
        try
        {
            RejectReference(path);
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return (null, new JsonObject { ["photos"] = new JsonObject() });
        }

        try
        {
            // Every entry is read once here, so a wrong favourite or edit value fails the whole file
            // instead of surfacing later.
            if (JsonNode.Parse(bytes) is JsonObject root && (root["photos"] ??= new JsonObject()) is JsonObject photos &&
                photos.All(item => item.Value is JsonObject))
            {
                foreach (var item in photos) _ = Metadata((JsonObject)item.Value!);
                return (bytes, root);
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException("Het metadata-bestand bevat ongeldige JSON: " + path, exception);
        }
        throw new InvalidDataException("Het metadata-bestand heeft een onbekende opbouw: " + path);
    }
}
