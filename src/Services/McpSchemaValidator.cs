/*
 * Checks a JSON argument value against a subset of JSON Schema keywords and returns the first
 * problem as a readable message, or null when nothing fails. Validate tests the type first. It
 * then applies the object, string, array or number keywords that fit the value's actual kind,
 * recursing into declared properties and array items with a longer path. MatchesType resolves the
 * "type" keyword, including a list of allowed types.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dorravel.Workspace.App.Mcp.Services;

public static class McpSchemaValidator
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins. For example, take properties {"n":
    /// {"type": "integer", "minimum": 1}} and the value {"N": 0}. "N" matches "n" ignoring case and
    /// 0 passes the type check, so the result is "arguments.N is below the minimum." The path uses
    /// the value's own spelling of the name.
    /// </summary>
    public static string Validate(JsonElement schema, JsonElement value, string path = "arguments")
    {
        if (schema.TryGetProperty("type", out var type) && !MatchesType(type, value)) return $"{path} has the wrong JSON type.";
        if (value.ValueKind == JsonValueKind.Object)
        {
            // The allowed set ignores case, so an argument whose name differs from a declared
            // property only in case is accepted.
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
                foreach (var property in properties.EnumerateObject()) allowed.Add(property.Name);
            // Unknown names are rejected only when additionalProperties is literally false; an
            // absent key or a schema object lets them through.
            if (schema.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind == JsonValueKind.False)
                foreach (var property in value.EnumerateObject()) if (!allowed.Contains(property.Name)) return $"{path}.{property.Name} is not an allowed argument.";
            if (schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
                foreach (var item in required.EnumerateArray())
                {
                    var name = item.GetString();
                    // A required argument that is present but set to null counts as missing. Names
                    // are compared ignoring case here too.
                    if (name is not null && !value.EnumerateObject().Any(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind != JsonValueKind.Null)) return $"{path}.{name} is required.";
                }
            // Only declared properties are checked in depth, their names matched ignoring case as
            // above. Errors carry the full path, such as "arguments.items[2].name".
            if (schema.TryGetProperty("properties", out properties))
                foreach (var property in properties.EnumerateObject())
                    foreach (var child in value.EnumerateObject().Where(item => item.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase))) { var error = Validate(property.Value, child.Value, $"{path}.{child.Name}"); if (error is not null) return error; }
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            // Lengths come from string.Length, so they count UTF-16 code units rather than visible
            // characters.
            var text = value.GetString() ?? string.Empty;
            if (schema.TryGetProperty("minLength", out var min) && text.Length < min.GetInt32()) return $"{path} is too short.";
            if (schema.TryGetProperty("maxLength", out var max) && text.Length > max.GetInt32()) return $"{path} is too long.";
            // Regex.IsMatch finds the pattern anywhere in the text, so the whole text must match
            // only if the pattern is anchored with ^ and $.
            if (schema.TryGetProperty("pattern", out var pattern) && !Regex.IsMatch(text, pattern.GetString() ?? string.Empty)) return $"{path} has an invalid format.";
            // Enum values are compared ordinally and with case, unlike the property names above.
            if (schema.TryGetProperty("enum", out var values) && !values.EnumerateArray().Any(item => item.GetString() == text)) return $"{path} is not one of the allowed values.";
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var count = value.GetArrayLength();
            if (schema.TryGetProperty("minItems", out var min) && count < min.GetInt32()) return $"{path} has too few items.";
            if (schema.TryGetProperty("maxItems", out var max) && count > max.GetInt32()) return $"{path} has too many items.";
            // Every item is checked against the same items schema, and the index in the path
            // starts at 0.
            if (schema.TryGetProperty("items", out var items))
            {
                var index = 0;
                foreach (var item in value.EnumerateArray()) { var error = Validate(items, item, $"{path}[{index++}]"); if (error is not null) return error; }
            }
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            // Both bounds are inclusive and compared as doubles, so a value equal to minimum or
            // maximum passes.
            var number = value.GetDouble();
            if (schema.TryGetProperty("minimum", out var min) && number < min.GetDouble()) return $"{path} is below the minimum.";
            if (schema.TryGetProperty("maximum", out var max) && number > max.GetDouble()) return $"{path} is above the maximum.";
        }
        return null;
    }
    /// <summary>
    /// A list of types passes if any entry matches. "integer" needs a number readable as a 64-bit
    /// integer, so 1.5 fails. Any unrecognized type name passes.
    /// </summary>
    private static bool MatchesType(JsonElement type, JsonElement value) => type.ValueKind == JsonValueKind.Array
        ? type.EnumerateArray().Any(item => MatchesType(item, value))
        : (type.GetString() switch
        {
            "object" => value.ValueKind == JsonValueKind.Object,
            "array" => value.ValueKind == JsonValueKind.Array,
            "string" => value.ValueKind == JsonValueKind.String,
            "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            "number" => value.ValueKind == JsonValueKind.Number,
            "null" => value.ValueKind == JsonValueKind.Null,
            _ => true,
        });
}
