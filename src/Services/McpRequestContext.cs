/*
 * Builds the per-request MCP execution context from the HTTP context. It also resolves which
 * installed component owns each action and checks OAuth scopes against that owner. Create first
 * calls EnsureUserContext, which may attach the user context through a method found by reflection,
 * and then reads the "UserContext" item. It returns null unless that item holds a user with a
 * non-empty id. ComponentForAction and HasActionScope read the action-to-component map that Create
 * stores in the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.OAuth2;
using Dorravel.Workspace.App.Mcp.Models;
using Microsoft.AspNetCore.Http;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>
/// Builds the MCP execution context for the current request. When the principal is
/// authenticated but no user context has been attached yet, Core's
/// UserContextFactory.Attach is located by reflection and invoked first.
/// </summary>
public static class McpRequestContext
{
    /// <summary>
    /// The assembly scan runs once, on first use, and its result is cached even when nothing is
    /// found. Assemblies loaded later are never searched, and the warning is printed only once.
    /// </summary>
    private static readonly Lazy<Action<HttpContext>?> AttachUserContext = new(() =>
    {
        // The first loaded assembly that defines the type wins; throwOnError false makes the
        // others yield null instead of throwing.
        var factory = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("Dorravel.Workspace.Core.Filters.UserContextFactory", throwOnError: false)).FirstOrDefault(type => type != null);
        // Matches only a public static overload that takes exactly one HttpContext.
        var attach = factory?.GetMethod("Attach", BindingFlags.Public | BindingFlags.Static, new[] { typeof(HttpContext) });
        if (attach == null) Console.WriteLine("[MCP] Core's UserContextFactory.Attach was not found; OAuth bearer calls cannot run as the user.");
        // Exceptions from the invoked method arrive wrapped in TargetInvocationException, which is
        // why the catch in EnsureUserContext unwraps them with GetBaseException.
        return attach is null ? null : http => attach.Invoke(null, new object[] { http });
    });

    public static McpExecutionContext? Create(IComponentContext componentContext, IHttpContextAccessor accessor)
    {
        var http = accessor.HttpContext;
        if (http != null) EnsureUserContext(http);
        // Returns null with no HTTP context, no attached IUserContext, or a null or empty user id.
        if (http == null || !http.Items.TryGetValue("UserContext", out var item) || item is not IUserContext userContext || userContext.UserId is null || userContext.UserId == Guid.Empty) return null;
        var principal = http.User;
        var scopes = ActionScopeHelper.GetScopes(principal);
        var actions = componentContext.GetAllActions();
        var installedActions = actions.Where(action => !string.IsNullOrWhiteSpace(action.Name)).Select(action => action.Name!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var components = componentContext.GetAllComponents();
        var installedComponents = new List<DorravelWorkspaceComponentPackage>();
        if (components != null)
        {
            if (components.Core != null) installedComponents.Add(components.Core);
            // The list order (Core, then Providers, Plugins, Apps) decides which component wins
            // when several declare the same action.
            installedComponents.AddRange(components.Providers ?? new()); installedComponents.AddRange(components.Plugins ?? new()); installedComponents.AddRange(components.Apps ?? new());
        }
        var actionComponents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in actions.Where(action => !string.IsNullOrWhiteSpace(action.Name)))
        {
            // An explicit declaration in a component's Backend.Actions wins. Otherwise the longest
            // component code that prefixes the name plus "_" is used. For example, with codes
            // "HWS_APP" and "HWS_APP_ADS_MANAGER", the action "HWS_APP_ADS_MANAGER_LIST" goes to
            // the longer code.
            var owner = installedComponents.FirstOrDefault(component => component.Backend.Actions.Any(candidate => candidate.Name.Equals(action.Name, StringComparison.OrdinalIgnoreCase)))
                ?? installedComponents.Where(component => action.Name!.StartsWith(component.Code + "_", StringComparison.OrdinalIgnoreCase)).OrderByDescending(component => component.Code.Length).FirstOrDefault();
            // Actions with no owner stay out of the map, and ComponentForAction falls back to
            // prefix matching for them.
            if (owner != null) actionComponents[action.Name!] = owner.Code;
        }
        return new McpExecutionContext
        {
            ComponentContext = componentContext, UserContext = userContext, Principal = principal, InstalledActions = installedActions,
            InstalledComponents = installedComponents, ActionComponents = actionComponents,
            Scopes = scopes, IsOAuth = ActionScopeHelper.IsOAuth2Principal(principal), HttpContext = http,
        };
    }

    private static void EnsureUserContext(HttpContext http)
    {
        // Does nothing when a user context is already attached or the principal is not
        // authenticated.
        if (http.Items.ContainsKey("UserContext") || http.User?.Identity?.IsAuthenticated != true) return;
        try { AttachUserContext.Value?.Invoke(http); }
        catch (Exception ex) { Console.WriteLine($"[MCP] Rebuilding the user context failed: {ex.GetBaseException().Message}"); }
    }

    public static object WhoAmI(McpExecutionContext context)
    {
        string? ClaimValue(string type) => context.Principal.FindFirst(type)?.Value;
        return new
        {
            UserId = context.UserId,
            Name = ClaimValue(ClaimTypes.Name) ?? ClaimValue("name"),
            Email = ClaimValue(ClaimTypes.Email) ?? ClaimValue("email"),
            Roles = context.Principal.FindAll(ClaimTypes.Role).Select(claim => claim.Value).Distinct().ToArray(),
            IsRoot = context.ComponentContext.Environment.IsRoot(context.UserId),
            Scopes = context.Scopes.Order().ToArray(),
        };
    }

    /// <summary>
    /// Looks in the precomputed map first, then uses the longest installed code prefix, then a
    /// fixed list of prefixes compared case-sensitively; returns null when none match.
    /// </summary>
    public static string? ComponentForAction(McpExecutionContext context, string action) =>
        context.ActionComponents.TryGetValue(action, out var owner) ? owner
        : context.InstalledComponents.Where(package => action.StartsWith(package.Code + "_", StringComparison.OrdinalIgnoreCase)).OrderByDescending(package => package.Code.Length).Select(package => package.Code).FirstOrDefault()
        ?? new[] { "HWS_APP_ADS_MANAGER", "HWS_APP_VIDEO_STUDIO", "HWS_APP_WEBSITE_STUDIO", "HWS_PROVIDER_MEDIA" }.FirstOrDefault(prefix => action.StartsWith(prefix + "_", StringComparison.Ordinal));

    public static bool HasActionScope(McpExecutionContext context, string action)
    {
        // Non-OAuth principals skip the scope check. OAuth calls are refused when no owning
        // component can be resolved, because no scope name can be formed.
        if (!context.IsOAuth) return true;
        var component = ComponentForAction(context, action);
        return component != null && ActionScopeHelper.HasScope(context.Scopes, ActionScopeHelper.FormatScope(component, action));
    }
}
