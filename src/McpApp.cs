/*
 * Serves the MCP endpoint and installs its storage. Handle builds a request context from the
 * current HTTP context. A caller without one gets an OAuth challenge and a not-signed-in result.
 * Otherwise the request goes to the protocol handler, and its reply comes back as a JSON
 * ContentResult. GetProtectedResourceMetadata and MethodNotAllowed answer discovery requests and
 * non-POST requests. Install and UnInstall walk the listed collection definition files through
 * their phases: schema and collection information are created in list order and removed in reverse
 * order.
 */
using Dorravel.Workspace.App.Mcp.Interfaces;
using Dorravel.Workspace.App.Mcp.Services;
using Dorravel.Workspace.App.Mcp.Extensions;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dorravel.Workspace.App.Mcp;

public sealed class McpApp : DorravelWorkspaceAppBase, IMcpApp
{
    /// <summary>
    /// Definition files read from installation storage. Each name must end in ".json", because
    /// UnInstall strips the last five characters to get the collection name, e.g.
    /// "HWS_APP_MCP_AUDIT.json" becomes "HWS_APP_MCP_AUDIT". List order is the install order, and
    /// uninstall walks it backwards.
    /// </summary>
    private static readonly string[] Collections =
    [
        "HWS_APP_MCP_AUDIT.json",
        "HWS_APP_MCP_RATE_LIMITS.json"
    ];

    /// <summary>
    /// Null-valued properties are left out of serialized replies, so members the protocol handler
    /// leaves unset do not appear as explicit nulls in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ReplyJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    private readonly IComponentContext _componentContext;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Built once in the constructor from the same component context and reused for every Handle
    /// call on this instance.
    /// </summary>
    private readonly McpProtocolHandler _protocol;

    public McpApp(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor)
    {
        _componentContext = componentContext;
        _httpContextAccessor = httpContextAccessor;
        _protocol = new(componentContext);
    }

    public override string GetCode() => "HWS_APP_MCP";

    public override void Load() => Status = DorravelWorkspace().COMPONENT_LOADED.GetAPIResult();

    public override APIResult SaveConfiguration(Dictionary<string, object>? configs) => Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();

    public async Task<APIResult> Handle(object obj)
    {
        // A null context means the caller is not signed in. The OAuth challenge is written only
        // when an HTTP context exists, but the not-signed-in result is returned either way.
        if (McpRequestContext.Create(_componentContext, _httpContextAccessor) is not { } context)
        {
            if (_httpContextAccessor.HttpContext is { } http)
            {
                await McpOAuthDiscovery.Challenge(_componentContext, http);
            }
            return McpApiResults.NotSignedIn();
        }

        var output = await _protocol.Handle(obj, context);
        var content = new Microsoft.AspNetCore.Mvc.ContentResult();
        // A null output from the protocol handler means there is nothing to send back. It is
        // answered with 202 Accepted and an empty body instead of serializing null.
        if (output is null)
        {
            content.StatusCode = StatusCodes.Status202Accepted;
            content.ContentType = "application/json";
            content.Content = "";
        }
        else
        {
            content.StatusCode = StatusCodes.Status200OK;
            content.ContentType = "application/json";
            content.Content = JsonSerializer.Serialize(output, ReplyJson);
        }
        return McpApiResults.Handled(content);
    }

    /// <summary>
    /// Builds the metadata from the current HTTP context and wraps it as handled, like Handle's
    /// reply.
    /// </summary>
    public async Task<APIResult> GetProtectedResourceMetadata(object obj) => McpApiResults.Handled(await McpOAuthDiscovery.ProtectedResourceMetadata(_componentContext, _httpContextAccessor.HttpContext!));

    public Task<APIResult> MethodNotAllowed(object obj)
    {
        // HTTP expects a 405 to name the allowed methods, and POST is the only one this endpoint
        // accepts. The header is skipped when there is no HTTP context, but the 405 body is still
        // returned.
        _httpContextAccessor.HttpContext?.Response.Headers.Append("Allow", "POST");
        var content = new Microsoft.AspNetCore.Mvc.ContentResult();
        content.StatusCode = StatusCodes.Status405MethodNotAllowed;
        content.ContentType = "application/json";
        content.Content = "{\"error\":\"method_not_allowed\",\"error_description\":\"Use POST for MCP requests.\"}";
        return Task.FromResult(McpApiResults.Handled(content));
    }

    /// <summary>
    /// PRE_INSTALL does no work. CONFIGURING_SCHEMA creates one collection per definition file, and
    /// INSTALLING_DATA registers each collection's information. Any other phase just reports the
    /// component as installed. Inside a phase, the first failed action result is returned unchanged
    /// and the remaining files are not processed.
    /// </summary>
    public override async Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        if (phase == HWSInstallationPhase.PRE_INSTALL)
        {
            return DorravelWorkspace().PRE_INSTALLED.GetAPIResult();
        }
        if (phase == HWSInstallationPhase.CONFIGURING_SCHEMA)
        {
            foreach (var file in Collections)
            {
                var res = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Provider().Database().CreateCollectionUsingDefinitionFileObject,
                    Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = componentContext.Storage.ReadFileFromInstallation(file) }
                });
                if (!res.Success)
                {
                    return res;
                }
            }
            return DorravelWorkspace().SCHEMA_INSTALLED.GetAPIResult();
        }
        if (phase == HWSInstallationPhase.INSTALLING_DATA)
        {
            foreach (var file in Collections)
            {
                var res = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Provider().Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel { CollectionDefinition = componentContext.Storage.ReadFileFromInstallation(file) }
                });
                if (!res.Success)
                {
                    return res;
                }
            }
            return DorravelWorkspace().DATA_PHASE_COMPLETED.GetAPIResult();
        }
        return DorravelWorkspace().COMPONENT_INSTALLED.GetAPIResult();
    }

    /// <summary>
    /// Walks the collections in reverse install order. UNINSTALLING_DATA deletes each collection's
    /// registered information, and REMOVING_SCHEMA deletes the collection itself. Any other phase
    /// runs the loop without an action. The first failed result is returned at once.
    /// </summary>
    public override async Task<APIResult> UnInstall(HWSUnInstallationPhase phase, IComponentContext componentContext)
    {
        if (phase == HWSUnInstallationPhase.PRE_UN_INSTALL)
        {
            return DorravelWorkspace().PRE_UN_INSTALLED.GetAPIResult();
        }
        foreach (var file in System.Linq.Enumerable.Reverse(Collections))
        {
            // Drops the ".json" suffix so the collection name matches the one created from the
            // definition file.
            var collection = file[..^5];
            if (phase == HWSUnInstallationPhase.UNINSTALLING_DATA)
            {
                var res = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Provider().Database().DeleteCollectionInformation,
                    Data = new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collection }
                });
                if (!res.Success)
                {
                    return res;
                }
            }
            if (phase == HWSUnInstallationPhase.REMOVING_SCHEMA)
            {
                var res = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Provider().Database().DeleteCollection,
                    Data = new DeleteCollectionModel { Collection = collection }
                });
                if (!res.Success)
                {
                    return res;
                }
            }
        }
        // Phases other than the two handled in the loop fall through to COMPONENT_UNINSTALLED,
        // after a loop that ran no action.
        return phase switch
        {
            HWSUnInstallationPhase.UNINSTALLING_DATA => DorravelWorkspace().DATA_UN_INSTALLED.GetAPIResult(),
            HWSUnInstallationPhase.REMOVING_SCHEMA => DorravelWorkspace().SCHEMA_UN_INSTALLED.GetAPIResult(),
            _ => DorravelWorkspace().COMPONENT_UNINSTALLED.GetAPIResult()
        };
    }
}
