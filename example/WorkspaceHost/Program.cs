// The example plays the Dorravel Workspace host's part for the MCP app: it creates and installs the app
// over the host stand-in, signs requests in by bearer token, routes HTTP to the app and writes its answers.
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.Mcp;
using Dorravel.Workspace.App.Mcp.Interfaces;
using Dorravel.Workspace.Host;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;

var builder = WebApplication.CreateBuilder(args);
var workspace = new WorkspaceContext("HWS_APP_MCP", Path.GetDirectoryName(typeof(McpApp).Assembly.Location)!);
builder.Services.AddSingleton(workspace);
builder.Services.AddHttpContextAccessor();
builder.Services.AddMvcCore();
var app = builder.Build();

var mcp = new McpApp(workspace, app.Services.GetRequiredService<IHttpContextAccessor>());
foreach (var phase in new[] { HWSInstallationPhase.PRE_INSTALL, HWSInstallationPhase.CONFIGURING_SCHEMA, HWSInstallationPhase.INSTALLING_DATA })
{
    var installed = await mcp.Install(phase, workspace);
    if (!installed.Success) Console.WriteLine($"Install phase {phase} failed: {installed.ErrorCode} {installed.Message}");
}
mcp.Load();
IMcpApp endpoints = mcp;

// Sign-in: a bearer token from the users file signs the request in; any other leaves it signed out.
app.Use((http, next) =>
{
    var header = http.Request.Headers.Authorization.ToString();
    if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && workspace.Users.SignIn(header[7..].Trim()) is { } principal) http.User = principal;
    return next(http);
});

app.MapPost("/mcp", async (HttpContext http, JsonElement body) => await Write(http, await endpoints.Handle(body)));
app.Map("/mcp", async (HttpContext http) => await Write(http, await endpoints.MethodNotAllowed(http)));
app.MapGet("/.well-known/oauth-protected-resource/mcp", async (HttpContext http) => await Write(http, await endpoints.GetProtectedResourceMetadata(http)));
app.Run();

static async Task Write(HttpContext http, APIResult result)
{
    if (result.Data is IActionResult action)
    {
        await action.ExecuteResultAsync(new ActionContext(http, http.GetRouteData(), new ActionDescriptor()));
        return;
    }
    if (!result.Success)
    {
        http.Response.StatusCode = result.ErrorCode == "NOT_SIGNED_IN" ? StatusCodes.Status401Unauthorized : StatusCodes.Status400BadRequest;
        await http.Response.WriteAsJsonAsync(new { result.ErrorCode, result.Message, result.AdditionalErrorInformation });
        return;
    }
    await http.Response.WriteAsJsonAsync(result.Data);
}
