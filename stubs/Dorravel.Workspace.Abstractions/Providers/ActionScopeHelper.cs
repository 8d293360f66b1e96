// Stand-in for the Dorravel Workspace host's contract: the OAuth2 plugin's scope rules. An OAuth token
// carries "scope" claims; the scope for an action is "component_code:action_name".
using System.Security.Claims;

namespace Dorravel.Workspace.Abstractions.Providers.OAuth2;

public static class ActionScopeHelper
{
    public const string ScopeClaim = "scope";
    public const string ClientClaim = "client_id";

    public static HashSet<string> GetScopes(ClaimsPrincipal? principal) =>
        (principal?.FindAll(ScopeClaim) ?? []).SelectMany(claim => claim.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>A principal signed in through an OAuth client, not a Workspace session.</summary>
    public static bool IsOAuth2Principal(ClaimsPrincipal? principal) => principal?.HasClaim(claim => claim.Type == ClientClaim) == true;

    public static bool HasScope(IEnumerable<string> scopes, string scope) => scopes.Contains(scope, StringComparer.OrdinalIgnoreCase);

    public static string FormatScope(string componentCode, string actionName) => componentCode + ":" + actionName;
}
