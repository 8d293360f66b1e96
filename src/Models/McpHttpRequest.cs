/*
 * Holds the raw request body, which may be absent.
 */
namespace Dorravel.Workspace.App.Mcp.Models;

public sealed class McpHttpRequest
{
	public string? Payload { get; set; }
}
