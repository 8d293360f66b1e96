using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>JSON Schema fragments for the MCP discovery surface.</summary>
public static class McpSchema
{
    /// <summary>
    /// Null members are left out, so optional limits passed as null, such as minLength, pattern or
    /// required, disappear from the emitted schema.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Closed (additionalProperties: false) object schema with required properties.</summary>
    public static JsonElement Object(object properties, params string[] required) => Element(new
    {
        type = "object",
        properties,
        required = required.Length == 0 ? null : PropertyNames(required, properties),
        additionalProperties = false,
    });

    /// <summary>
    /// Required names go through the same camelCase policy as the anonymous-type properties, so
    /// "TimeoutMs" is listed as "timeoutMs" and matches its property. Dictionary keys are written as
    /// they are, and so are the names required of them.
    /// </summary>
    private static string[] PropertyNames(IEnumerable<string> names, object? properties)
        => names.Select(name => properties is System.Collections.IDictionary ? name : Options.PropertyNamingPolicy?.ConvertName(name) ?? name).ToArray();

    /// <summary>
    /// Closed and with no properties, so only an empty object conforms.
    /// </summary>
    public static JsonElement Empty() => Object(new { });

    public static object String(string description, int? minLength = null, int? maxLength = null, string? pattern = null)
        => new { type = "string", description, minLength, maxLength, pattern };

    public static object Integer(string description, int? minimum = null, int? maximum = null)
        => new { type = "integer", description, minimum, maximum };

    public static object Number(string description, double? minimum = null, double? maximum = null)
        => new { type = "number", description, minimum, maximum };

    public static object Boolean(string description) => new { type = "boolean", description };

    public static object Enum(string description, params string[] values) => new { type = "string", description, @enum = values };

    public static object Array(string description, object items, int? minItems = null, int? maxItems = null)
        => new { type = "array", description, items, minItems, maxItems };

    // Open object (additionalProperties: true) for free-form payloads such as
    // block, layout and style objects.
    public static object RawObject(string description, object? properties = null, string[]? required = null)
        => new
        {
            type = "object", description, properties,
            required = required == null ? null : PropertyNames(required, properties),
            additionalProperties = true,
        };

    public static object Nullable(object schema)
    {
        // Round-tripped through JSON so any schema object becomes an editable dictionary. The
        // schema must have a "type" key, or the indexer throws.
        var dictionary = JsonSerializer.Deserialize<Dictionary<string, object?>>(Element(schema).GetRawText()) ?? new();
        // For example, { type: "integer" } becomes { type: ["integer", "null"] }.
        dictionary["type"] = new[] { dictionary["type"]?.ToString() ?? "string", "null" };
        return dictionary;
    }

    public static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, Options);
}
