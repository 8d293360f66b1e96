/*
 * Reads typed values from an MCP tool's JSON arguments object and shapes them into backend action
 * bodies. The scalar readers treat a missing property and an explicit JSON null the same way. They
 * report bad input by throwing ArgumentException with a message that names the argument.
 */
using System.Text.Json;

namespace Dorravel.Workspace.App.Mcp.Services;

public static class McpArgs
{
    /// <summary>
    /// A whitespace-only value passes when the argument is optional but counts as missing when it
    /// is required; maxLength counts UTF-16 code units.
    /// </summary>
    public static string String(JsonElement args, string name, bool required = false, int maxLength = 128)
    {
        if (!args.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            if (required) throw new ArgumentException(name + " is required.");
            return string.Empty;
        }
        if (element.ValueKind != JsonValueKind.String) throw new ArgumentException(name + " must be a string.");
        var value = element.GetString() ?? string.Empty;
        if (required && string.IsNullOrWhiteSpace(value)) throw new ArgumentException(name + " is required.");
        if (value.Length > maxLength) throw new ArgumentException($"{name} is too long (maximum {maxLength}).");
        return value;
    }

    /// <summary>
    /// Returns null for a missing or null value; a number that does not fit Int32, such as 1.5 or
    /// 3000000000, throws, as does a value outside the inclusive range.
    /// </summary>
    public static int? Int(JsonElement args, string name, int minimum = int.MinValue, int maximum = int.MaxValue)
    {
        if (!args.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return null;
        if (!element.TryGetInt32(out var value) || value < minimum || value > maximum)
            throw new ArgumentException($"{name} must be an integer from {minimum} to {maximum}.");
        return value;
    }

    public static bool Bool(JsonElement args, string name, bool fallback = false)
    {
        if (!args.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return fallback;
        // Only JSON true and false are accepted; the string "true" or the number 1 throws.
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new ArgumentException(name + " must be a boolean.");
        return element.GetBoolean();
    }

    /// <summary>
    /// Converts an MCP tool's arguments into a backend action body, skipping
    /// excluded properties. Property names are renamed through the given map
    /// or turned from snake_case into PascalCase (page_id -> PageId).
    /// </summary>
    public static Dictionary<string, object?> Data(
        JsonElement args, IReadOnlyDictionary<string, string>? names = null,
        params string[] exclude)
    {
        // Exclusions match original argument names, ignoring case; if two arguments map to the
        // same key, the later one overwrites the earlier.
        var skip = exclude.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var data = new Dictionary<string, object?>();
        foreach (var property in args.EnumerateObject())
        {
            if (skip.Contains(property.Name)) continue;
            var key = names is not null && names.TryGetValue(property.Name, out var mapped)
                ? mapped : Pascal(property.Name);
            data[key] = property.Value.Clone();
        }
        return data;
    }

    /// <summary>
    /// Copies only the listed arguments under their new keys; absent ones are left out, but a
    /// present JSON null is kept as a cloned null element.
    /// </summary>
    public static Dictionary<string, object?> Only(
        JsonElement args, params (string Arg, string Key)[] fields)
    {
        var data = new Dictionary<string, object?>();
        foreach (var field in fields)
            if (args.TryGetProperty(field.Arg, out var element))
                data[field.Key] = element.Clone();
        return data;
    }

    /// <summary>
    /// Empty parts from doubled or edge underscores are dropped, and each part keeps its remaining
    /// case: page__ID becomes PageID.
    /// </summary>
    public static string Pascal(string value)
        => string.Concat(value.Split('_', StringSplitOptions.RemoveEmptyEntries)
           .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));

    /// <summary>
    /// The first name in this fixed order that is present as a string wins, so project_id beats
    /// page_id; ids that are not strings are skipped.
    /// </summary>
    public static string TargetId(JsonElement args)
    {
        foreach (var name in new[]
        {
            "project_id", "page_id", "post_id", "media_id", "brand_kit_id", "theme_id",
            "part_id", "render_id"
        })
            if (args.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String)
                return element.GetString() ?? string.Empty;
        return string.Empty;
    }
}
