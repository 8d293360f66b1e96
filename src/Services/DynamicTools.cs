/*
 * Turns the backend actions of installed Workspace components into MCP tools on every call, and
 * adds a catalog tool that reports counts per component. Available walks each installed component
 * and keeps the first backend action of each name that passes Eligible. It pairs that action with
 * the component's frontend entry of the same name, which supplies its docs. Create sorts the
 * operation into read-only or destructive by its name, builds the description and schema, and
 * returns a handler. That handler requires confirm=true for any action that is not read-only
 * before it forwards the remaining arguments through the UserActionRunner. Nothing is cached
 * between calls, so the tools always reflect the installs and scopes in the given context.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol.Protocol;

namespace Dorravel.Workspace.App.Mcp.Services;

public static class DynamicTools
{
    /// <summary>
    /// Shared bucket for every tool that is not read-only, paired with a WriteLimit of 30;
    /// read-only tools get no bucket and a limit of 0.
    /// </summary>
    private const string WriteBucket = "mcp-dynamic-writes";
    /// <summary>
    /// Matches a whole underscore-delimited word in the operation, ignoring case: GET_PAGE matches,
    /// but TARGET does not, because its GET is not preceded by an underscore or the start.
    /// </summary>
    private static readonly Regex ReadAction = new(@"(?:^|_)(GET|LIST|READ|CHECK|SEARCH|DESCRIBE|PREVIEW|EXISTS|HAS|IS|VALIDATE|VERIFY|EXPORT|DOWNLOAD)(?:_|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// When an operation contains both kinds of word, as EXPORT_AND_DELETE does, Create treats it
    /// as destructive and not read-only.
    /// </summary>
    private static readonly Regex DestructiveAction = new(@"(?:^|_)(DELETE|REMOVE|CANCEL|RESET|REVOKE|PURGE|DROP|CLEAR|UNINSTALL|DISABLE|ARCHIVE)(?:_|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static McpTool ComponentsTool(IReadOnlyCollection<string> curatedActions, UserActionRunner runner) => new()
    {
        Name = "workspace_components", Title = "List installed Workspace components",
        Description = "Lists the apps, providers, plugins and Core installed in this Workspace right now, with their registered and dynamically exposed action counts. Dynamic tools are rebuilt on every tools/list, so installing or removing a component changes the available MCP tools without changing this app.",
        InputSchema = McpSchema.Empty(), Annotations = new() { ReadOnlyHint = true, DestructiveHint = false, IdempotentHint = true, OpenWorldHint = false },
        Handler = call =>
        {
            // Uses the same Available list that tools/list would build for this context, so
            // DynamicTools counts only tools that pass this caller's scope checks.
            var dynamic = Available(call.Context, curatedActions, runner);
            object[] data = call.Context.InstalledComponents.Select(component => new
            {
                component.Name,
                component.Code,
                component.Version,
                component.Info.Type,
                RegisteredActions = component.Backend.Actions.Count(action => call.Context.InstalledActions.Contains(action.Name)),
                DynamicTools = dynamic.Count(tool => McpRequestContext.ComponentForAction(call.Context, tool.Action ?? string.Empty) == component.Code)
            }).ToArray();
            return Task.FromResult(McpResults.Data(new { Components = data, DynamicToolCount = dynamic.Count }));
        }
    };

    public static IReadOnlyList<McpTool> Available(
        McpExecutionContext context, IReadOnlyCollection<string> curatedActions, UserActionRunner runner)
    {
        var curated = curatedActions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tools = new List<McpTool>();
        // Spans all components, and Add runs before Eligible. A name seen once, even if it was
        // rejected, therefore blocks any later component's action of the same name, ignoring case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in context.InstalledComponents)
        {
            // Entries without an Action are dropped; when several entries name the same action,
            // ignoring case, the first one supplies the docs.
            var frontend = component.Frontend.Actions.Where(action => !string.IsNullOrWhiteSpace(action.Action))
                .GroupBy(action => action.Action!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var action in component.Backend.Actions)
            {
                if (!seen.Add(action.Name) || !Eligible(context, action, curated)) continue;
                // docs stays null when nothing matches, and Create then falls back to a generated
                // title and description.
                frontend.TryGetValue(action.Name, out var docs);
                tools.Add(Create(context, component, action, docs, runner));
            }
        }
        return tools;
    }

    private static McpTool Create(
        McpExecutionContext context, Abstractions.Core.DorravelWorkspaceComponentPackage component,
        Abstractions.Core.DorravelWorkspaceComponentAction action,
        Abstractions.Core.DorravelWorkspaceComponentFrontendAction? docs, UserActionRunner runner)
    {
        // With code BLOG and action BLOG_DELETE_POST, the operation is DELETE_POST, which
        // classifies as destructive and humanizes to Delete Post.
        var operation = action.Name.StartsWith(component.Code + "_", StringComparison.OrdinalIgnoreCase)
            ? action.Name[(component.Code.Length + 1)..] : action.Name;
        var destructive = DestructiveAction.IsMatch(operation);
        var readOnly = ReadAction.IsMatch(operation) && !destructive;
        // Prefer the title from the component's frontend action entry;
        // fall back to a Title-Cased operation name only when the entry
        // does not supply one.
        var humanTitle = string.IsNullOrWhiteSpace(docs?.Name) ? Humanize(operation) : docs!.Name!;
        var description = string.IsNullOrWhiteSpace(docs?.Description)
            ? $"{component.Name}: {humanTitle}. Calls {action.Name} as the signed-in Workspace user."
            : $"{component.Name}: {docs!.Description}";
        var dataDescription = "JSON data passed unchanged to " + action.Name + ". Workspace policies and action validation still apply.";
        if (!string.IsNullOrWhiteSpace(docs?.InputInterface))
            dataDescription += "\n\nInput:\n" + Limit(docs!.InputInterface!.Trim(), 5000);
        if (docs?.Example is not null)
        {
            // Serialized with the shared schema options and passed through SafeDetail; it is
            // skipped if the result is empty or an empty object.
            var example = McpResults.SafeDetail(JsonSerializer.Serialize(docs.Example, McpSchema.Options));
            if (example.Length > 0 && example != "{}")
                dataDescription += "\n\nExample:\n" + example;
        }
        if (!readOnly) dataDescription += "\n\nThis generic action may change state. Review the data and set confirm=true. The confirm field is consumed by MCP and is not forwarded.";
        if (destructive) dataDescription += "\n\nThis action is destructive or difficult to reverse. Explicit user approval is required before confirming.";
        // Copied into locals so the handler closure captures only these strings, not the component
        // and action objects.
        var actionName = action.Name;
        var componentName = component.Name;
        return new()
        {
            Name = ToolName(actionName), Title = humanTitle, Description = Limit(description, 2000),
            Action = actionName,
            InputSchema = McpSchema.Element(McpSchema.RawObject(dataDescription)),
            WriteBucket = readOnly ? null : WriteBucket, WriteLimit = readOnly ? 0 : 30,
            Annotations = new()
            {
                Title = humanTitle, ReadOnlyHint = readOnly, DestructiveHint = destructive,
                IdempotentHint = readOnly || destructive, OpenWorldHint = true
            },
            Handler = async call =>
            {
                // A missing or null confirm counts as false, and a confirm that is not a boolean
                // makes McpArgs.Bool throw; in both cases the runner is never called.
                if (!readOnly && !McpArgs.Bool(call.Arguments, "confirm"))
                    return McpResults.Text("Not run. Review the action and data with the user, then call again with confirm=true.", isError: true);
                // Every argument except confirm, in any casing, is forwarded under its original
                // name with no renaming; each value is cloned so it outlives the request's JSON
                // document.
                var data = call.Arguments.EnumerateObject()
                    .Where(property => !property.Name.Equals("confirm", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(property => property.Name, property => (object?)property.Value.Clone());
                var response = await runner.Invoke(call.Context, actionName, data, componentName);
                // An error from the runner is returned as is; otherwise the action's data becomes
                // the tool result.
                return response.Error ?? McpResults.Data(response.Data);
            }
        };
    }

    private static bool Eligible(
        McpExecutionContext context, Abstractions.Core.DorravelWorkspaceComponentAction action, HashSet<string> curated)
    {
        // Rejects actions that have no name, are HWS_APP_MCP_HANDLE, are public, are already
        // curated, are not installed, or lack the caller's action scope.
        if (string.IsNullOrWhiteSpace(action.Name) || action.Name.Equals("HWS_APP_MCP_HANDLE", StringComparison.OrdinalIgnoreCase)
            || action.Public || curated.Contains(action.Name)
            || !context.InstalledActions.Contains(action.Name)
            || !McpRequestContext.HasActionScope(context, action.Name)) return false;
        // An action with no bindings qualifies; otherwise at least one binding must use a protocol
        // other than Internal, Webhook or FormAction.
        return action.Bindings.Count == 0 || action.Bindings.Any(binding =>
            !binding.Protocol.Equals("Internal", StringComparison.OrdinalIgnoreCase) &&
            !binding.Protocol.Equals("Webhook", StringComparison.OrdinalIgnoreCase) &&
            !binding.Protocol.Equals("FormAction", StringComparison.OrdinalIgnoreCase));
    }

    public static string ToolName(string action)
    {
        // Lowercases the name and collapses each run of characters outside a-z0-9 into one
        // underscore, then trims edge underscores: BLOG.Get-Post becomes workspace_blog_get_post.
        var clean = "workspace_" + Regex.Replace(action.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        if (clean.Length <= 128) return clean;
        // For names over 128 characters, the first 119 are kept, then an underscore and the first
        // 8 hex digits of the SHA-256 of the original action, making exactly 128. This keeps long
        // names that share a prefix distinct.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(action))).Substring(0, 8).ToLowerInvariant();
        return clean[..(128 - hash.Length - 1)] + "_" + hash;
    }

    private static string Humanize(string operation) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(operation.Replace('_', ' ').ToLowerInvariant());

    /// <summary>
    /// The result can be one character longer than length because of the appended ellipsis.
    /// </summary>
    private static string Limit(string value, int length) =>
        value.Length <= length ? value : value[..length] + "…";
}
