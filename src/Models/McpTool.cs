/*
 * Pairs a protocol tool descriptor with server-side settings and an async handler, which
 * McpToolCall later bundles with the arguments and context.
 */
namespace Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol.Protocol;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Tool = ModelContextProtocol.Protocol.Tool;

// One MCP tool: its descriptor metadata plus the handler that runs a call.
public sealed class McpTool
{
	public required string Name { get; init; }
	public required string Title { get; init; }
	public required string Description { get; init; }
	public required JsonElement InputSchema { get; init; }
	public string? Action { get; init; }
	public string? EditScope { get; init; }
	public string? WriteBucket { get; init; }
	/// <summary>
	/// Defaults to zero when it is not initialised.
	/// </summary>
	public int WriteLimit { get; init; }
	public ToolAnnotations? Annotations { get; init; }

	public required Func<McpToolCall, Task<CallToolResult>> Handler { get; init; }

	/// <summary>
	/// Copies only the protocol-facing fields, so Action, EditScope, WriteBucket, WriteLimit and
	/// Handler are never included in the returned descriptor.
	/// </summary>
	public Tool Describe() => new()
	{
		Name = Name,
		Title = Title,
		Description = Description,
		InputSchema = InputSchema,
		Annotations = Annotations,
	};
}
