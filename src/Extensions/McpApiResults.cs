/*
 * Builds response envelopes: HTTP API results as APIResult objects carrying fixed code strings and
 * an empty Meta object, and MCP replies as JSON-RPC 2.0 dictionaries that echo the request id.
 */
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.Mcp.Extensions;
using System.Collections.Generic;
using System.Text.Json;

namespace Dorravel.Workspace.App.Mcp.Extensions;

// Envelopes for the two wire families: the HTTP API and the MCP protocol.
public static class McpApiResults
{
	/// <summary>
	/// The same code string fills both SuccessCode and Message, and the caller's data is passed
	/// through unchanged.
	/// </summary>
	public static APIResult Handled(object data) => new()
	{
		Success = true,
		SuccessCode = "HWS_APP_MCP_REQUEST_HANDLED",
		Message = "HWS_APP_MCP_REQUEST_HANDLED",
		Data = data,
		Meta = new { },
	};

	/// <summary>
	/// The caller's detail goes into AdditionalErrorInformation, while the code and message stay
	/// fixed.
	/// </summary>
	public static APIResult Invalid(string detail) => new()
	{
		Success = false,
		ErrorCode = "HWS_APP_MCP_INVALID_REQUEST",
		Message = "HWS_APP_MCP_INVALID_REQUEST",
		AdditionalErrorInformation = detail,
		Data = null,
		Meta = new { },
	};

	// Not-signed-in signal: OAuth clients sign in via the WWW-Authenticate metadata.
	public static APIResult NotSignedIn() => new()
	{
		Success = false,
		ErrorCode = "NOT_SIGNED_IN",
		Message = "HWS_APP_MCP_NOT_SIGNED_IN",
		AdditionalErrorInformation = "Sign in with OAuth: see the WWW-Authenticate header.",
		Data = null,
		Meta = new { },
	};

	/// <summary>
	/// The id is echoed exactly as given, with no Undefined check.
	/// </summary>
	public static object Success(object result, JsonElement id) => new Dictionary<string, object>
	{
		["jsonrpc"] = "2.0",
		["id"] = id,
		["result"] = result,
	};

	/// <summary>
	/// An Undefined id, such as a default JsonElement, is written as a JSON null, so the error
	/// reply still carries an id member.
	/// </summary>
	public static object Error(JsonElement id, int code, string message) => new Dictionary<string, object>
	{
		["jsonrpc"] = "2.0",
		["id"] = id.ValueKind == JsonValueKind.Undefined ? null! : id,
		["error"] = new { code, message },
	};
}
