using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ModelContextProtocol.Protocol;

namespace Dorravel.Workspace.App.Mcp.Services;

public static class McpResults
{
    /// <summary>
    /// Counted in UTF-16 characters of the serialized JSON.
    /// </summary>
    private const int MaxResultChars = 60_000;

    public static CallToolResult Text(string message, bool isError = true) => new()
    {
        IsError = isError,
        Content = new List<ContentBlock> { new TextContentBlock { Text = message } },
    };

    /// <summary>Serializes a redacted projection into a bounded text result.</summary>
    public static CallToolResult Data(object? value)
    {
        var json = JsonSerializer.Serialize(Redact(value), McpSchema.Options);
        // A note follows the cut text, so the result exceeds the cap and is no longer valid JSON.
        // For example, 75,000 characters become the first 60,000 plus "of 75000 characters".
        if (json.Length > MaxResultChars) json = json[..MaxResultChars] + "\n…[truncated at " + MaxResultChars + " of " + json.Length + " characters — narrow the query or page with limit/offset]";
        return Text(json, false);
    }

    // Secret redaction. Sensitive property names are dropped from results, and the
    // structural rules (internal hosts, cloud keys, credential-shaped runs) clean up
    // free-text details.

    // Matches a sensitive property name; scalar values under such a name are omitted.
    private static readonly Regex Sensitive = new(@"(password|secret|token|jwt|openbao|apikey|api_key|privatekey|private_key|credential|accesscode)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Only scheme URLs carry userinfo; the host capture ends at / ? # or whitespace,
    // so an '@' in a path or query cannot swallow the host. Userinfo may be
    // percent-encoded ("pat:x-oauth-basic%40github.com@host"), so there is no '@'
    // exclusion inside the class.
    private static readonly Regex Url = new(@"[a-z][a-z0-9+.-]*://([^/\s?#]+)\S*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex InternalHost = new(@"\b(?:[a-z0-9-]+\.)+(?:internal|local|amazonaws\.com|r2\.cloudflarestorage\.com|railway\.internal)\b(?::\d+)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PrivateIp = new(@"\b(?:10|127|192\.168|172\.(?:1[6-9]|2\d|3[01]))(?:\.\d{1,3}){2,3}\b(?::\d+)?", RegexOptions.Compiled);
    private static readonly Regex CloudKey = new(@"\b(?:AKIA|ASIA)[A-Z0-9]{12,}\b", RegexOptions.Compiled);
    // key=value (or key: value) constructions are invisible to the credential-run rule
    // below, which requires digits to dodge ordinary English.
    private static readonly Regex AssignedSecret = new(@"\b(key|secret|token|password|signature|credential)s?\s*[=:]\s*\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // A single unbroken >=24-char run holding at least one digit AND one letter is
    // token-shaped; ordinary English is separated by spaces and never matches.
    private static readonly Regex CredentialRun = new(@"\b(?=[A-Za-z0-9+/_-]*\d)(?=[A-Za-z0-9+/_-]*[A-Za-z])[A-Za-z0-9+/_-]{24,}={0,2}", RegexOptions.Compiled);

    public static object? Redact(object? value) => value is JsonElement element ? RedactElement(element) : RedactElement(McpSchema.Element(value));

    private static object? RedactElement(JsonElement element, bool sensitive = false)
    {
        if (element.ValueKind == JsonValueKind.Array) return element.EnumerateArray().Where(item => !sensitive || item.ValueKind is JsonValueKind.Object or JsonValueKind.Array).Select(item => RedactElement(item, sensitive)).ToArray();
        if (element.ValueKind == JsonValueKind.Object)
        {
            var result = new Dictionary<string, object?>();
            foreach (var property in element.EnumerateObject())
            {
                var nested = property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
                var secretName = Sensitive.IsMatch(property.Name);
                // Names match by substring, so scalars such as "tokenCount" or "userPassword" are
                // dropped too. Objects and arrays under such names are kept and redacted
                // recursively, without the scalars of those arrays.
                if (!secretName || nested) result[property.Name] = RedactElement(property.Value, secretName);
                // else: value omitted entirely.
            }
            return result;
        }
        // Numbers are cloned so they outlive the source document. Null and undefined become null.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.Clone(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    public static string SafeDetail(object? raw)
    {
        // Non-string and blank input yield an empty string.
        if (raw is not string text || string.IsNullOrWhiteSpace(text)) return string.Empty;
        text = Url.Replace(text, match => ReplaceUserInfo(match.Groups[1].Value));
        text = InternalHost.Replace(text, "[internal host]");
        text = PrivateIp.Replace(text, "[internal host]");
        // Runs before the generic rule, which needs 24 characters, so 16-character keys are caught
        // as well.
        text = CloudKey.Replace(text, "[secret]");
        // Runs before the credential-run rule so the name survives. "passwords: hunter2" becomes
        // "password=[secret]", with the plural and the separator normalized.
        text = AssignedSecret.Replace(text, "$1=[secret]");
        text = CredentialRun.Replace(text, "[secret]");
        // Capped at 500 characters plus an ellipsis.
        return text.Length <= 500 ? text : text[..500] + "…";
    }

    // Userinfo precedes the last '@' of the URL authority; only the host after it is kept.
    private static string ReplaceUserInfo(string host)
    {
        // Splitting at the last '@' keeps only the host even when the userinfo holds a literal
        // '@'.
        var at = host.LastIndexOf('@');
        return at < 0 ? host : host[(at + 1)..];
    }
}
