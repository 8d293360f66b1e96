// Stand-in for the Dorravel Workspace host's Core filter that attaches the signed-in user's context to a
// request. It finds the host through the request's services.
using System.Security.Claims;
using Dorravel.Workspace.Host;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dorravel.Workspace.Core.Filters;

public static class UserContextFactory
{
    public static void Attach(HttpContext http)
    {
        var host = http.RequestServices.GetRequiredService<WorkspaceContext>();
        if (Guid.TryParse(http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) && host.Users.Find(id) is { } user)
        {
            http.Items["UserContext"] = new WorkspaceUserContext(host, user);
        }
    }
}
