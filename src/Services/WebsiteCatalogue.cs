/*
 * Loads the embedded Website Studio block catalogue once, on first use, and exposes its Blocks,
 * Style and PageFonts sections plus a lookup of a block definition by its type.
 */
using System.Text.Json.Nodes;

namespace Dorravel.Workspace.App.Mcp.Services;

public static class WebsiteCatalogue
{
    /// <summary>
    /// Lazy parses only on first access and, by default, runs Load once even across threads.
    /// </summary>
    private static readonly Lazy<JsonObject> Value = new(Load);

    public static JsonObject Data => Value.Value;
    public static JsonArray Blocks => (JsonArray)Data["Blocks"]!;
    public static JsonObject Style => (JsonObject)Data["Style"]!;
    public static JsonObject PageFonts => (JsonObject)Data["PageFonts"]!;

    /// <summary>
    /// Returns the first match, or null; a block without a string type matches an empty type
    /// argument.
    /// </summary>
    public static JsonObject? Definition(string type) =>
        Blocks.OfType<JsonObject>().FirstOrDefault(block => String(block["type"]) == type);

    /// <summary>
    /// Numbers, booleans, objects and null all yield an empty string, not their text.
    /// </summary>
    public static string String(JsonNode? value) =>
        value is JsonValue js && js.TryGetValue<string>(out var text) ? text ?? string.Empty : string.Empty;

    private static JsonObject Load()
    {
        using var stream = typeof(WebsiteCatalogue).Assembly.GetManifestResourceStream(
            "Dorravel.Workspace.App.Mcp.WebsiteBlocks.json") ?? throw new InvalidOperationException(
                "The Website Studio block catalogue is missing.");
        // A top-level JSON null literal falls through to the invalid error.
        return JsonNode.Parse(stream)?.AsObject() ?? throw new InvalidOperationException(
            "The Website Studio block catalogue is invalid.");
    }
}
