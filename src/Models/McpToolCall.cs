namespace Dorravel.Workspace.App.Mcp.Models;
using System.Text.Json;

// One tool invocation: the tool, its arguments, and the execution context.
public sealed class McpToolCall
{
	public required McpTool Tool { get; init; }
	/// <summary>
	/// Passed to the handler as a raw JsonElement.
	/// </summary>
	public required JsonElement Arguments { get; init; }
	public required McpExecutionContext Context { get; init; }
}
