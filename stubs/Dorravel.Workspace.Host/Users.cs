// Stand-in for the Dorravel Workspace host's sign-in: the users file (Data/users.json) and the bearer
// tokens in it. A user with Scopes signs in as an OAuth client limited to them.
using System.Security.Claims;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.OAuth2;

namespace Dorravel.Workspace.Host;

public sealed class WorkspaceUser
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = [];
    public bool Root { get; set; }
    public string Token { get; set; } = string.Empty;
    public List<string>? Scopes { get; set; }
    public List<string> WebsitePermissions { get; set; } = [];
}

public sealed class Users(List<WorkspaceUser> users)
{
    public WorkspaceUser? Find(Guid id) => users.FirstOrDefault(user => user.Id == id);

    /// <summary>The principal a bearer token signs in, or null for an unknown token.</summary>
    public ClaimsPrincipal? SignIn(string token)
    {
        var user = users.FirstOrDefault(candidate => candidate.Token == token);
        if (user is null) return null;
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.Id.ToString()), new(ClaimTypes.Name, user.Name), new(ClaimTypes.Email, user.Email) };
        claims.AddRange(user.Roles.Select(role => new Claim(ClaimTypes.Role, role)));
        if (user.Scopes is not null)
        {
            claims.Add(new Claim(ActionScopeHelper.ClientClaim, "mcp-client"));
            claims.Add(new Claim(ActionScopeHelper.ScopeClaim, string.Join(' ', user.Scopes)));
        }
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer"));
    }
}

/// <summary>A signed-in user's context: the actions it runs, run as that user.</summary>
public sealed class WorkspaceUserContext(WorkspaceContext host, WorkspaceUser user) : IUserContext
{
    public Guid? UserId => user.Id;
    public Task<APIResult> RunAction(DorravelWorkspaceComponentActionRequest request) => host.Run(request, user);
    public Task<APIResult> RunFormAction(DorravelWorkspaceComponentFormActionRequest request) => host.Run(request, user);
}
