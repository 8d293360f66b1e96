/*
 * Builds the OAuth protected resource metadata for the MCP endpoint and the matching
 * WWW-Authenticate Bearer header. Both derive their URLs from BaseUrl, which honours forwarded
 * headers. Both also take their scope list from RequestedScopes, which runs the authorization
 * server's metadata action on each call and filters its scopes_supported. A failed action or a
 * response of unexpected shape only empties the scope list, so the resource and authorization
 * server URLs are still produced.
 */
using System.Linq;
using Dorravel.Workspace.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>
/// OAuth 2.0 Protected Resource Metadata (RFC 9728) and the matching
/// WWW-Authenticate challenge for the MCP endpoint, so an OAuth MCP client
/// can discover the Workspace's own authorization server.
/// </summary>
public static class McpOAuthDiscovery
{
    public const string McpPath = "/mcp";

    /// <summary>Path (relative to Workspace base URL) clients fetch; must match
    /// the <c>resource_metadata</c> URL advertised in the 401 challenge.</summary>
    public const string MetadataPath = "/.well-known/oauth-protected-resource/mcp";

    /// <summary>Action that returns the authorization server's metadata,
    /// including its scopes_supported catalog.</summary>
    private const string AuthorizationServerMetadataAction = "HWS_PLUGIN_OAUTH2_OAUTHLINK_GET_AUTHORIZATION_SERVER_METADATA";

    /// <summary>Standard scopes advertised when the authorization server supports them.</summary>
    private static readonly string[] BaseScopes = ["openid", "offline_access"];

    /// <param name="componentContext">
    /// Used to ask the authorization server for its scopes_supported
    /// (namespaced "component_code:action_name" entries).
    /// Yields no scopes if that action is unavailable.
    /// </param>
    public static async Task<Dictionary<string, object?>> ProtectedResourceMetadata(
        IComponentContext componentContext, HttpContext http)
    {
        var authServer = BaseUrl(http);
        // The resource is this same origin plus /mcp, and the only authorization server listed is
        // that origin.
        return new Dictionary<string, object?>
        {
            ["resource"] = authServer + McpPath,
            // The Workspace's own authorization server.
            ["authorization_servers"] = new[] { authServer },
            ["scopes_supported"] = await RequestedScopes(componentContext),
            ["bearer_methods_supported"] = new[] { "header" },
            ["resource_name"] = "Dorravel Workspace"
        };
    }

    /// <summary>
    /// Sets an RFC 9728 WWW-Authenticate challenge, including the
    /// protected-resource metadata URL and the scopes a client should request.
    /// </summary>
    public static async Task Challenge(IComponentContext componentContext, HttpContext http)
    {
        // Any Authorization value starting with Bearer adds error=invalid_token; with no header,
        // or a non-Bearer one, the challenge carries no error.
        var invalidToken = http.Request.Headers.Authorization.ToString()
            .StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
        var parts = new List<string> { "realm=\"OAuth\"" };
        if (invalidToken) parts.Add("error=\"invalid_token\"");
        parts.Add("resource_metadata=\"" + BaseUrl(http) + MetadataPath + "\"");
        var scopes = await RequestedScopes(componentContext);
        // The scope attribute is left out entirely when no scopes survive filtering.
        if (scopes.Count > 0) parts.Add("scope=\"" + string.Join(' ', scopes) + "\"");
        // Produces a header such as Bearer realm="OAuth", error="invalid_token",
        // resource_metadata="<base>/.well-known/oauth-protected-resource/mcp", scope="openid
        // offline_access".
        http.Response.Headers.WWWAuthenticate = "Bearer " + string.Join(", ", parts);
    }

    private static async Task<List<string>> RequestedScopes(IComponentContext componentContext)
    {
        var catalog = new List<string>();
        try
        {
            // Runs on every metadata request and every challenge; nothing here caches the result.
            var response = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = AuthorizationServerMetadataAction
            });
            if (response.Success && response.Data is not null)
                catalog = ReadScopes(response.Data);
        }
        catch (Exception exception)
        {
            // The exception is logged and swallowed, leaving the catalog empty, so callers still
            // get a challenge or metadata without scopes.
            Console.WriteLine("[MCP][OAuth] authorization server metadata unavailable: " + exception.Message);
        }

        // openid and offline_access appear only if the server lists them. They come first, in the
        // spelling used here rather than the catalog's, and Distinct later drops case variants.
        var scopes = BaseScopes.Where(scope => catalog.Contains(scope, StringComparer.OrdinalIgnoreCase)).ToList();
        // Only well-formed, namespaced component action scopes.
        scopes.AddRange(catalog.Where(scope => scope.Contains(':') && !scope.Any(char.IsWhiteSpace) && !scope.Contains('"')));
        return scopes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<string> ReadScopes(object data)
    {
        // For dictionary data, any enumerable that is not a string is read through ToString, and
        // null or empty items are dropped.
        if (data is IDictionary<string, object?> dictionary &&
            dictionary.TryGetValue("scopes_supported", out var value) &&
            value is System.Collections.IEnumerable enumerable && value is not string)
            return enumerable.Cast<object?>().Select(item => item?.ToString() ?? "").Where(item => item.Length > 0).ToList();
        // Otherwise the data round-trips through JSON. Array items that are not strings make
        // GetString throw, and RequestedScopes catches that.
        var json = System.Text.Json.JsonSerializer.SerializeToElement(data);
        if (json.ValueKind == System.Text.Json.JsonValueKind.Object &&
            json.TryGetProperty("scopes_supported", out var property) &&
            property.ValueKind == System.Text.Json.JsonValueKind.Array)
            return property.EnumerateArray().Select(item => item.GetString() ?? "")
                .Where(item => item.Length > 0).ToList();
        return [];
    }

    /// <summary>Public URL of this Workspace as the client sees it (proxy-aware),
    /// so discovery metadata points at the externally reachable host even
    /// behind a reverse proxy.</summary>
    public static string BaseUrl(HttpContext http)
    {
        var request = http?.Request;
        // Returns an empty string when there is no request, so the advertised URLs become bare
        // paths such as /mcp.
        if (request is null) return "";
        // The first X-Forwarded-Host value takes precedence over the request's own Host.
        var host = request.Headers["X-Forwarded-Host"].FirstOrDefault() ?? "";
        if (string.IsNullOrWhiteSpace(host)) host = request.Host.Value ?? "";
        var scheme = request.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? "";
        if (string.IsNullOrWhiteSpace(scheme)) scheme = request.IsHttps ? "https" : request.Scheme;
        // Never downgrade an https request (e.g. to cover a misconfigured proxy
        // that replays X-Forwarded-Proto: http): OAuth 2.1 requires TLS for a
        // real authorization server.
        if (scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
            (request.IsHttps || request.Headers.ContainsKey("X-Forwarded-Ssl") ||
             request.Headers["Front-End-Https"].ToString().Equals("on", StringComparison.OrdinalIgnoreCase) ||
             request.Headers["X-Forwarded-Port"].ToString() == "443"))
            scheme = "https";
        // The host value carries any port; no path base is appended.
        return scheme + "://" + host;
    }
}
