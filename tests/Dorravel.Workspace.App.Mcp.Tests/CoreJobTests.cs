using System.Text.Json;
using System.Text.Json.Nodes;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.Mcp.Services;
using Microsoft.AspNetCore.Mvc;

namespace Dorravel.Workspace.App.Mcp.Tests;

public class CoreJobTests
{
    [Fact]
    public async Task WhoAmI_AnswersTheSignedInUser()
    {
        var workspace = await TestWorkspace.Installed();
        // With no token argument the call runs as the root admin, as the isRoot assertion below
        // shows.
        var admin = await workspace.Data("whoami");
        Assert.Equal("Ada Admin", admin.GetProperty("name").GetString());
        Assert.Equal("ada@example.test", admin.GetProperty("email").GetString());
        Assert.True(admin.GetProperty("isRoot").GetBoolean());
        // With the OAuth token the same tool answers for a caller who is not root, and its scopes
        // include openid.
        var client = await workspace.Data("whoami", token: TestWorkspace.OAuth);
        Assert.False(client.GetProperty("isRoot").GetBoolean());
        Assert.Contains("openid", client.GetProperty("scopes").EnumerateArray().Select(scope => scope.GetString()));
    }

    [Fact]
    public async Task WorkspaceComponents_CountsActionsAndDynamicTools()
    {
        var data = await (await TestWorkspace.Installed()).Data("workspace_components");
        var ads = data.GetProperty("components").EnumerateArray().Single(component => component.GetProperty("code").GetString() == "HWS_APP_ADS_MANAGER");
        // The ads manager has 19 registered actions but only one becomes a dynamic tool. A total
        // above 1 means that other components add dynamic tools as well.
        Assert.Equal(19, ads.GetProperty("registeredActions").GetInt32());
        Assert.Equal(1, ads.GetProperty("dynamicTools").GetInt32());
        Assert.True(data.GetProperty("dynamicToolCount").GetInt32() > 1);
    }

    [Fact]
    public async Task DynamicTool_ChangesStateOnlyWithConfirmAndDoesNotForwardIt()
    {
        var workspace = await TestWorkspace.Installed();
        var tools = await workspace.ToolNames();
        // A dynamic tool's name is "workspace_" followed by the action name in lower case. The
        // webhook action and the database provider's actions get no tool.
        Assert.Contains("workspace_hws_app_video_studio_duplicate_project", tools);
        Assert.DoesNotContain("workspace_hws_app_ads_manager_meta_webhook", tools);
        Assert.DoesNotContain("workspace_hws_provider_database_get_records", tools);
        // Without confirm, a state-changing tool is refused with text that starts "Not run.".
        Assert.StartsWith("Not run.", await workspace.Refusal("workspace_hws_app_video_studio_duplicate_project", new { ProjectId = "p1" }));
        var ran = await workspace.Data("workspace_hws_app_video_studio_duplicate_project", new { ProjectId = "p1", confirm = true });
        Assert.Equal("HWS_APP_VIDEO_STUDIO_DUPLICATE_PROJECT", ran.GetProperty("Action").GetString());
        // The forwarded Data holds only ProjectId, so confirm is removed before the action runs.
        Assert.Equal("""{"ProjectId":"p1"}""", ran.GetProperty("Data").GetRawText());
        // A get_ tool runs without confirm.
        Assert.Equal("p1", (await workspace.Data("workspace_hws_app_ads_manager_get_audiences", new { ProjectId = "p1" })).GetProperty("Data").GetProperty("ProjectId").GetString());
        // A read word beside a destructive one still needs confirm.
        workspace.Host.GetAllComponents().Apps.Single(app => app.Code == "HWS_APP_VIDEO_STUDIO").Backend.Actions.Add(new() { Name = "HWS_APP_VIDEO_STUDIO_REMOVE_FROM_LIST" });
        Assert.StartsWith("Not run.", await workspace.Refusal("workspace_hws_app_video_studio_remove_from_list", new { ProjectId = "p1" }));
    }

    [Fact]
    public async Task SignedOutAndUnknownToken_AreNotSignedInWithAChallenge()
    {
        var workspace = await TestWorkspace.Installed();
        var ping = new { jsonrpc = "2.0", id = 1, method = "ping" };
        // With no token, the call fails with NOT_SIGNED_IN. The WWW-Authenticate header then
        // points at the protected-resource metadata and lists the scopes, but it carries no
        // invalid_token error, because no token was sent.
        Assert.Equal("NOT_SIGNED_IN", (await workspace.Handle(ping, token: null)).ErrorCode);
        var challenge = workspace.Http!.Response.Headers.WWWAuthenticate.ToString();
        Assert.Contains("resource_metadata=\"https://workspace.test/.well-known/oauth-protected-resource/mcp\"", challenge);
        Assert.Contains("scope=\"openid offline_access ", challenge);
        Assert.DoesNotContain("invalid_token", challenge);
        // An unknown token fails with the same error code, but this time the challenge does carry
        // error="invalid_token".
        Assert.Equal("NOT_SIGNED_IN", (await workspace.Handle(ping, token: "stolen")).ErrorCode);
        Assert.Contains("error=\"invalid_token\"", workspace.Http!.Response.Headers.WWWAuthenticate.ToString());
    }

    [Fact]
    public async Task ProtectedResourceMetadata_NamesTheResourceAndScopes()
    {
        var workspace = new TestWorkspace();
        // The metadata is read with no signed-in user.
        workspace.Request(null);
        var metadata = Assert.IsType<Dictionary<string, object?>>((await workspace.App.GetProtectedResourceMetadata(new { })).Data);
        Assert.Equal("https://workspace.test/mcp", metadata["resource"]);
        var scopes = Assert.IsType<List<string>>(metadata["scopes_supported"]);
        // A scope is written as the component code, a colon, then the action name.
        Assert.Contains("HWS_APP_ADS_MANAGER:HWS_APP_ADS_MANAGER_GET_PROJECTS", scopes);
    }

    [Fact]
    public async Task OtherMethods_Are405AllowingPost()
    {
        var workspace = new TestWorkspace();
        var http = workspace.Request(TestWorkspace.Admin);
        // Any method other than POST gets a 405 ContentResult, and its Allow header names only
        // POST.
        var content = Assert.IsType<ContentResult>((await workspace.App.MethodNotAllowed(new { })).Data);
        Assert.Equal(405, content.StatusCode);
        Assert.Equal("POST", http.Response.Headers.Allow.ToString());
    }

    [Fact]
    public async Task InstallAndUninstall_CreateThenRemoveTheCollections()
    {
        var workspace = await TestWorkspace.Installed();
        Assert.NotNull(workspace.Host.Database.Collection("HWS_APP_MCP_AUDIT"));
        Assert.NotNull(workspace.Host.Database.Collection("HWS_APP_MCP_RATE_LIMITS"));
        // The uninstall phases run in their order. REMOVING_SCHEMA deletes both collections.
        foreach (var phase in new[] { HWSUnInstallationPhase.PRE_UN_INSTALL, HWSUnInstallationPhase.UNINSTALLING_DATA, HWSUnInstallationPhase.REMOVING_SCHEMA })
        {
            Assert.True((await workspace.App.UnInstall(phase, workspace.Host)).Success, phase.ToString());
        }
        Assert.Null(workspace.Host.Database.Collection("HWS_APP_MCP_AUDIT"));
        Assert.Null(workspace.Host.Database.Collection("HWS_APP_MCP_RATE_LIMITS"));
        Assert.False((await workspace.App.UnInstall(HWSUnInstallationPhase.REMOVING_SCHEMA, workspace.Host)).Success);
    }

    [Fact]
    public async Task WriteTool_IsRefusedPastItsHourlyLimitAndAudited()
    {
        var workspace = await TestWorkspace.Installed();
        // Thirty confirmed writes, each with its own ProjectId, use up the hourly limit of 30.
        for (var call = 0; call < 30; call++)
        {
            await workspace.Data("workspace_hws_app_video_studio_duplicate_project", new { ProjectId = "p" + call, confirm = true });
        }
        // The 31st write is refused with the limit in its text.
        Assert.StartsWith("Too many changes in the last hour (limit 30)", await workspace.Refusal("workspace_hws_app_video_studio_duplicate_project", new { ProjectId = "p", confirm = true }));
        var audit = workspace.Host.Database.Collection("HWS_APP_MCP_AUDIT")!;
        // Only the 30 writes that ran are audited, each with Outcome REQUESTED. The refused call
        // adds no row.
        Assert.Equal(30, audit.Count);
        Assert.All(audit, row => Assert.Equal("REQUESTED", row["Outcome"]!.GetValue<string>()));
        Assert.Equal("WORKSPACE", audit[0]["Category"]!.GetValue<string>());
        // A single rate-limit row counts all 30 uses.
        var used = Assert.Single(workspace.Host.Database.Collection("HWS_APP_MCP_RATE_LIMITS")!);
        Assert.Equal(30, used["Used"]!.GetValue<int>());
        // Reads carry no limit.
        await workspace.Data("workspace_hws_app_ads_manager_get_audiences", new { ProjectId = "p1" });
    }

    [Fact]
    public async Task OAuthToken_ListsAndCallsOnlyToolsInItsScopes()
    {
        var workspace = await TestWorkspace.Installed();
        // The OAuth token lists exactly these five tools, in this order.
        Assert.Equal(["whoami", "media_list", "media_get_types", "workspace_components", "workspace_hws_app_ads_manager_get_audiences"], await workspace.ToolNames(TestWorkspace.OAuth));
        // A tool outside the token's scopes is refused with the same text as an unknown tool, even
        // though the admin can see it.
        Assert.Equal("Unknown tool, or this Workspace doesn't grant access to it.", await workspace.Refusal("media_storage_info", token: TestWorkspace.OAuth));
        Assert.Contains("media_storage_info", await workspace.ToolNames());
    }

    [Fact]
    public async Task ToolArguments_AreRefusedWithTheSchemasFirstError()
    {
        var workspace = await TestWorkspace.Installed();
        // Each refusal names the first failing path under "arguments": a missing required field, a
        // bad format, a property the schema does not allow, and a Since value that fails its
        // format.
        Assert.Equal("arguments.media_id is required.", await workspace.Refusal("media_get_url"));
        Assert.Equal("arguments.media_id has an invalid format.", await workspace.Refusal("media_get_url", new { media_id = "x" }));
        Assert.Equal("arguments.extra is not an allowed argument.", await workspace.Refusal("media_get_url", new { extra = 1 }));
        Assert.Equal("arguments.Since has an invalid format.", await workspace.Refusal("ads_list_campaigns", new { project_id = "p1", Since = "yesterday" }));
        // items is an optional array of at most 3 integers from 1 to 5; name is a required string
        // of at least 2 characters.
        var schema = McpSchema.Object(new { items = McpSchema.Array("Items.", McpSchema.Integer("Item.", 1, 5), maxItems: 3), name = McpSchema.String("Name.", 2) }, "name");
        // With [1, 9, 0] and name "x", three checks fail, but only items[1] (9 > 5) is reported.
        // This shows that items is checked before name, that elements are checked in order, and
        // that checking stops at the first error.
        Assert.Equal("arguments.items[1] is above the maximum.", McpSchemaValidator.Validate(schema, JsonSerializer.SerializeToElement(new { items = new[] { 1, 9, 0 }, name = "x" })));
        // items may be left out, so the short name is the first error.
        Assert.Equal("arguments.name is too short.", McpSchemaValidator.Validate(schema, JsonSerializer.SerializeToElement(new { name = "x" })));
        // A string where an array is expected fails on JSON type before any item check.
        Assert.Equal("arguments.items has the wrong JSON type.", McpSchemaValidator.Validate(schema, JsonSerializer.SerializeToElement(new { items = "1", name = "xy" })));
        // Valid arguments give null.
        Assert.Null(McpSchemaValidator.Validate(schema, JsonSerializer.SerializeToElement(new { items = new[] { 5 }, name = "xy" })));
    }
}
