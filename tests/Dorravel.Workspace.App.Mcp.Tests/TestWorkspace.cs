/*
 * Runs McpApp in-process the way the host calls it. Each call builds a fresh HttpContext,
 * optionally signed in from a bearer token by the WorkspaceContext's users, places it in the
 * accessor shared with the app, and then passes McpApp a serialized JSON-RPC message. The helpers
 * build on one another: Handle gives the raw APIResult, Post unwraps its ContentResult, Rpc wraps
 * a method call, Call reads a tools/call result, and Data or Refusal assert which way the call
 * went. Installed runs the install phases first, so tools that need storage work.
 */
using System.Security.Claims;
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Host;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Dorravel.Workspace.App.Mcp.Tests;

/// <summary>McpApp over the host stand-in, called as the host calls it, with a request signed in by token.</summary>
public sealed class TestWorkspace
{
    /// <summary>
    /// Each token is sent as the bearer header, and Request asks Host.Users to sign it in.
    /// </summary>
    public const string Admin = "ada-session-token";
    public const string User = "uma-session-token";
    public const string NoAccess = "noel-session-token";
    public const string OAuth = "otto-oauth-token";

    /// <summary>
    /// McpApp keeps this accessor for its whole life, so every request must be assigned to it
    /// before the app runs.
    /// </summary>
    private readonly HttpContextAccessor _accessor = new();

    public TestWorkspace()
    {
        App = new McpApp(Host, _accessor);
    }

    public WorkspaceContext Host { get; } = new("HWS_APP_MCP", AppContext.BaseDirectory);
    public McpApp App { get; }
    /// <summary>The last request, kept here since the accessor's value does not flow back to the caller.</summary>
    public HttpContext? Http { get; private set; }

    public static async Task<TestWorkspace> Installed()
    {
        var workspace = new TestWorkspace();
        // The phases run in this order and each must succeed; the phase name becomes the failure
        // message.
        foreach (var phase in new[] { HWSInstallationPhase.PRE_INSTALL, HWSInstallationPhase.CONFIGURING_SCHEMA, HWSInstallationPhase.INSTALLING_DATA })
        {
            Assert.True((await workspace.App.Install(phase, workspace.Host)).Success, phase.ToString());
        }
        return workspace;
    }

    /// <summary>A new request; a known token signs it in, as the example host does.</summary>
    public HttpContext Request(string? token)
    {
        // Request services hold only Host, so code that resolves the WorkspaceContext from the
        // request gets this same instance.
        var http = new DefaultHttpContext { RequestServices = new ServiceCollection().AddSingleton(Host).BuildServiceProvider() };
        http.Request.Scheme = "https";
        http.Request.Host = new HostString("workspace.test");
        if (token is not null)
        {
            http.Request.Headers.Authorization = "Bearer " + token;
            // A token that does not sign in still sends its header but gets an empty,
            // unauthenticated principal. With a null token there is no header and the default user
            // is kept.
            http.User = Host.Users.SignIn(token) ?? new ClaimsPrincipal(new ClaimsIdentity());
        }
        _accessor.HttpContext = Http = http;
        return http;
    }

    public async Task<APIResult> Handle(object message, string? token = Admin)
    {
        Request(token);
        return await App.Handle(JsonSerializer.SerializeToElement(message));
    }

    /// <summary>The HTTP status and JSON body the app's ContentResult carries.</summary>
    public async Task<(int Status, JsonElement Body)> Post(object message, string? token = Admin)
    {
        var content = Assert.IsType<ContentResult>((await Handle(message, token)).Data);
        // Empty or missing content becomes default(JsonElement), which the notification test
        // relies on.
        return (content.StatusCode!.Value, content.Content is { Length: > 0 } text ? JsonDocument.Parse(text).RootElement : default);
    }

    public async Task<JsonElement> Rpc(string method, object? parameters = null, string token = Admin) =>
        (await Post(new { jsonrpc = "2.0", id = 7, method, @params = parameters }, token)).Body;

    public async Task<(bool IsError, string Text)> Call(string tool, object? arguments = null, string token = Admin)
    {
        // Missing arguments are sent as an empty object, and the answer is read from the text of
        // the first content item.
        var result = (await Rpc("tools/call", new { name = tool, arguments = arguments ?? new { } }, token)).GetProperty("result");
        return (result.GetProperty("isError").GetBoolean(), result.GetProperty("content")[0].GetProperty("text").GetString()!);
    }

    /// <summary>A tool's successful answer as JSON.</summary>
    public async Task<JsonElement> Data(string tool, object? arguments = null, string token = Admin)
    {
        var (isError, text) = await Call(tool, arguments, token);
        Assert.False(isError, text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>A tool's refusal text.</summary>
    public async Task<string> Refusal(string tool, object? arguments = null, string token = Admin)
    {
        var (isError, text) = await Call(tool, arguments, token);
        Assert.True(isError, text);
        return text;
    }

    public async Task<string[]> ToolNames(string token = Admin) =>
        (await Rpc("tools/list", null, token)).GetProperty("result").GetProperty("tools").EnumerateArray().Select(tool => tool.GetProperty("name").GetString()!).ToArray();
}
