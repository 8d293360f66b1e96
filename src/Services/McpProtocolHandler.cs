/*
 * Answers one MCP JSON-RPC request by checking the envelope, choosing a handler by method name and
 * wrapping the outcome in a success or error response. Tool listing and tool calls go to an
 * McpToolRegistry built once per handler from the component context. Initialize negotiates the
 * protocol version against a fixed list. CallTool checks the call parameters before passing them
 * to the registry. Notifications produce no response at all.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.Mcp.Extensions;
using Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>
/// JSON-RPC 2.0 layer for MCP Streamable HTTP: initialize, notifications, ping,
/// tools/list and tools/call requests, answered with a single JSON response.
/// </summary>
public sealed class McpProtocolHandler
{
    private readonly McpToolRegistry _registry;

    public McpProtocolHandler(IComponentContext componentContext) => _registry = new McpToolRegistry(componentContext);

    public async Task<object?> Handle(object? input, McpExecutionContext context)
    {
        // Starts as an undefined element, so errors raised before the id is read are answered
        // without a usable id.
        JsonElement id = default;
        // A JsonException anywhere in the block becomes ParseError and any other exception becomes
        // InternalError; both echo the id if it was already read.
        try
        {
            // Input that is not already a JsonElement is serialized with the camelCase options, so
            // a null input becomes JSON null and fails the object check.
            var request = input is JsonElement element ? element : McpSchema.Element(input!);
            if (request.ValueKind != JsonValueKind.Object) return McpApiResults.Error(id, (int)McpErrorCode.InvalidRequest, "Invalid Request: expected one JSON-RPC object.");
            // Clone detaches the id from its parent document, so it stays readable after that
            // document is disposed.
            if (request.TryGetProperty("id", out var rawId)) id = rawId.Clone();
            if (!request.TryGetProperty("jsonrpc", out var version) || version.ValueKind != JsonValueKind.String || version.GetString() != "2.0" ||
                !request.TryGetProperty("method", out var methodElement) || methodElement.ValueKind != JsonValueKind.String)
            { return McpApiResults.Error(id, (int)McpErrorCode.InvalidRequest, "Invalid Request."); }
            var method = methodElement.GetString()!;
            var isNotification = !request.TryGetProperty("id", out _);
            request.TryGetProperty("params", out var parameters);
            // A method with this prefix gets no response even when the request carries an id.
            if (method.StartsWith("notifications/", StringComparison.Ordinal)) return null;
            if (isNotification) return null; // only notifications carry no id
            // Only the matching arm runs, so tools/call is awaited only for that method; an
            // unknown method gives null, which becomes MethodNotFound below.
            object? result = method switch
            {
                "initialize" => Initialize(parameters),
                "ping" => new { },
                "tools/list" => new ListToolsResult { Tools = _registry.Available(context).Select(t => t.Describe()).ToList() },
                "tools/call" => await CallTool(parameters, context),
                _ => null,
            };
            return result == null ? McpApiResults.Error(id, (int)McpErrorCode.MethodNotFound, "Method not found.") : McpApiResults.Success(result, id);
        }
        catch (JsonException) { return McpApiResults.Error(id, (int)McpErrorCode.ParseError, "Parse error."); }
        catch { return McpApiResults.Error(id, (int)McpErrorCode.InternalError, "Internal error."); }
    }

    /// <summary>
    /// Echoes the client's protocolVersion when it is in the supported list and otherwise answers
    /// 2025-06-18. For example, a request for "2024-11-05" gets "2024-11-05", while "2024-10-07" or
    /// missing params get "2025-06-18".
    /// </summary>
    private static object Initialize(JsonElement parameters)
    {
        var requestedVersion = "2025-06-18";
        if (parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("protocolVersion", out var requested) && requested.ValueKind == JsonValueKind.String)
        { requestedVersion = requested.GetString() ?? requestedVersion; }
        var supported = new[] { "2024-11-05", "2025-03-26", "2025-06-18", "2025-11-25" };
        return new
        {
            protocolVersion = supported.Contains(requestedVersion) ? requestedVersion : "2025-06-18",
            capabilities = new { tools = new { listChanged = false } },
            serverInfo = new { name = "dorravel-workspace", title = "Dorravel Workspace", version = "0.0.1" },
            instructions = "Tools act as the signed-in Workspace user with its normal permissions. " +
                "Start with whoami. Ads tools draft and request approval but never approve posts. " +
                "Video tools use the Media library for files. Website tools build block-based pages; " +
                "use website_describe_blocks and website_check_page before publishing. Destructive operations " +
                "require the confirmation described by each tool.",
        };
    }

    /// <summary>
    /// Bad parameters return a tool result flagged IsError rather than a JSON-RPC error, so the
    /// client still receives a success envelope.
    /// </summary>
    private async Task<CallToolResult> CallTool(JsonElement parameters, McpExecutionContext context)
    {
        if (parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(nameElement.GetString()))
        { return McpResults.Text("tools/call needs a tool name."); }
        // Missing arguments become an empty object, so tools always receive an object.
        JsonElement arguments = McpSchema.Element(new { });
        if (parameters.TryGetProperty("arguments", out var rawArguments))
        {
            if (rawArguments.ValueKind != JsonValueKind.Object) return McpResults.Text("Tool arguments must be a JSON object.");
            arguments = rawArguments;
        }
        return await _registry.Call(context, nameElement.GetString()!, arguments);
    }
}
