/*
 * Holds the MCP tools offered to a connection and runs tool calls. The constructor fills the list
 * with the whoami tool, the tool groups that register through Add, and a components tool.
 * Available filters that list for each connection and appends dynamic tools. Call finds a tool
 * there, validates its arguments, applies the hourly write limit, runs the handler and audits
 * writes.
 */
using ModelContextProtocol.Protocol;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.Mcp.Models;
namespace Dorravel.Workspace.App.Mcp.Services;
using System.Text.Json;

public sealed class McpToolRegistry
{
    private readonly McpStore _store;
    private readonly UserActionRunner _runner;
    private readonly List<McpTool> _tools = [];

    public McpToolRegistry(IComponentContext componentContext)
    {
        _store = new McpStore(componentContext);
        _runner = new UserActionRunner();
        AddCoreTools();
        MediaTools.Register(this, _runner);
        AdsTools.Register(this, _runner);
        VideoTools.Register(this, _runner);
        WebsiteTools.Register(this, _runner);
        // CuratedActions is rebuilt from the list on each access, so here it holds the actions of
        // every tool registered above.
        Add(DynamicTools.ComponentsTool(CuratedActions, _runner));
    }

    private IReadOnlyCollection<string> CuratedActions => _tools.Select(tool => tool.Action).Where(action => action is not null).Cast<string>().ToArray();

    /// <summary>
    /// Tools without an action are always offered; a tool with an action needs that action
    /// installed and covered by the connection's scopes.
    /// </summary>
    public IReadOnlyList<McpTool> Available(McpExecutionContext context) =>
        _tools.Where(tool => (tool.Action is null || context.InstalledActions.Contains(tool.Action)) && (tool.Action is null || McpRequestContext.HasActionScope(context, tool.Action))).ToArray()
            .Concat(DynamicTools.Available(context, CuratedActions, _runner)).ToArray();

    public async Task<CallToolResult> Call(McpExecutionContext context, string name, JsonElement arguments)
    {
        // The name lookup is exact and case-sensitive, and a hidden tool gets the same reply as a
        // missing one.
        var tool = Available(context).FirstOrDefault(item => item.Name == name);
        if (tool is null) return McpResults.Text("Unknown tool, or this Workspace doesn't grant access to it.", true);
        var validationError = McpSchemaValidator.Validate(tool.InputSchema, arguments);
        if (validationError is not null) return McpResults.Text(validationError, true);
        // Validation runs first, so malformed arguments never use a write slot, but a slot taken
        // here stays used even if the handler then fails. Tools sharing a WriteBucket share one
        // count; otherwise the tool name is the bucket.
        if (tool.WriteLimit > 0 && !await _store.TryUseWriteSlot(context.UserId, tool.WriteBucket ?? tool.Name, tool.WriteLimit))
            return McpResults.Text($"Too many changes in the last hour (limit {tool.WriteLimit}). Try again later.", true);
        CallToolResult result;
        // ArgumentException messages reach the client through McpResults.SafeDetail, while any
        // other exception gets a generic message.
        try { result = await tool.Handler(new McpToolCall { Tool = tool, Arguments = arguments, Context = context }); }
        catch (ArgumentException exception) { result = McpResults.Text(McpResults.SafeDetail(exception.Message), true); }
        catch { result = McpResults.Text("The tool couldn't complete the request. Try again shortly.", true); }
        // Only rate-limited tools are audited, and failed calls are logged as well as successful
        // ones.
        if (tool.WriteLimit > 0) await _store.RecordAudit(context.UserId, tool.Name, tool.Action ?? string.Empty, McpArgs.TargetId(arguments), !result.IsError.GetValueOrDefault());
        return result;
    }

    public void Add(McpTool tool) => _tools.Add(tool);

    /// <summary>
    /// A writeLimit of 0, the default, means no hourly limit and no audit entry. The idempotent
    /// hint is set for read-only and for destructive tools.
    /// </summary>
    public static McpTool Tool(string name, string title, string description, string action, JsonElement schema, Func<McpToolCall, Task<CallToolResult>> handler,
        bool readOnly = true, bool destructive = false, string? bucket = null, int writeLimit = 0, bool openWorld = false) => new()
    {
        Name = name, Title = title, Description = description, Action = action, InputSchema = schema, Handler = handler,
        WriteBucket = bucket, WriteLimit = writeLimit,
        Annotations = new() { Title = title, ReadOnlyHint = readOnly, DestructiveHint = destructive, IdempotentHint = readOnly || destructive, OpenWorldHint = openWorld },
    };
    private void AddCoreTools() => Add(new McpTool
    {
        Name = "whoami", Title = "Who am I",
        Description = "The Dorravel Workspace account signed in to this MCP connection, including its id, name, email, roles and granted OAuth scopes.",
        InputSchema = McpSchema.Empty(),
        Annotations = new ToolAnnotations { ReadOnlyHint = true, DestructiveHint = false, IdempotentHint = true, OpenWorldHint = false },
        Handler = call => Task.FromResult(McpResults.Data(McpRequestContext.WhoAmI(call.Context))),
    });
}
