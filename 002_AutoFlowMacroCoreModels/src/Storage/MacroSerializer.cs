using System.Text.Json;
using System.Text.Json.Serialization;
using AutoFlowMacro.Core.Models;

namespace AutoFlowMacro.Core.Storage;

/// <summary>
/// Reads and writes macros as indented JSON: blocks carry the <c>$type</c> discriminators declared
/// on <see cref="MacroBlock"/> and enums are written by name. The string forms serve the
/// clipboard, the inspector and the bridge.
/// </summary>
public static class MacroSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        AllowOutOfOrderMetadataProperties = true,
        // A missing or null list (a group without Children, say) is refused rather than loaded.
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static async Task<MacroScript> LoadAsync(string path)
    {
        var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        return Read<MacroScript>(json, $"'{Path.GetFileName(path)}' is not a macro file");
    }

    public static async Task SaveAsync(MacroScript script, string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(path, Serialize(script)).ConfigureAwait(false);
    }

    public static string Serialize(MacroScript script) => JsonSerializer.Serialize(script, Options);

    public static MacroScript Deserialize(string json) => Read<MacroScript>(json, "Not a macro");

    public static string SerializeBlocks(IEnumerable<MacroBlock> blocks) =>
        JsonSerializer.Serialize(blocks.ToList(), Options);

    public static IReadOnlyList<MacroBlock> DeserializeBlocks(string json) =>
        Read<List<MacroBlock>>(json, "Not a list of macro blocks");

    public static string SerializeBlock(MacroBlock block) => JsonSerializer.Serialize(block, Options);

    public static MacroBlock DeserializeBlock(string json) => Read<MacroBlock>(json, "Not a macro block");

    private static T Read<T>(string json, string what) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options)
                   ?? throw new InvalidDataException($"{what}: the JSON is null.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new InvalidDataException($"{what}: {ex.Message}", ex);
        }
    }
}
