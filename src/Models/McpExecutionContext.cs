/*
 * Carries per-request MCP state: component and user contexts, the principal, installed actions and
 * components, granted scopes, and whether OAuth authenticated the caller.
 */
namespace Dorravel.Workspace.App.Mcp.Models;
using Dorravel.Workspace.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Security.Claims;

public sealed class McpExecutionContext
{
	public required IComponentContext ComponentContext { get; init; }
	public required IUserContext UserContext { get; init; }
	public required ClaimsPrincipal Principal { get; init; }
	public required IReadOnlySet<string> InstalledActions { get; init; }
	public required HashSet<string> Scopes { get; init; }
	public required bool IsOAuth { get; init; }
	public HttpContext? HttpContext { get; init; }

	/// <summary>
	/// Returns Guid.Empty when the user context has no id, so callers never receive a null.
	/// </summary>
	public Guid UserId => UserContext.UserId ?? Guid.Empty;

	public IReadOnlyList<DorravelWorkspaceComponentPackage> InstalledComponents { get; init; } = [];

	/// <summary>
	/// Defaults to an empty dictionary, so lookups work even when it is never set.
	/// </summary>
	public IReadOnlyDictionary<string, string> ActionComponents { get; init; } = new Dictionary<string, string>();
}
