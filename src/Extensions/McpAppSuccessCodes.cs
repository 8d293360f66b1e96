/*
 * Defines the request-handled success code, whose string matches the one that Handled emits.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.Mcp.Extensions;

public sealed class McpAppSuccessCodes
{
	public readonly SuccessCode HWS_APP_MCP_REQUEST_HANDLED = new()
	{
		Code = "HWS_APP_MCP_REQUEST_HANDLED",
		Message = "HWS_APP_MCP_REQUEST_HANDLED",
		Type = "Mcp",
	};
}
