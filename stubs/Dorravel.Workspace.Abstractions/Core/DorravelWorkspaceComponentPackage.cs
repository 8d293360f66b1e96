// Stand-in for the Dorravel Workspace host's contract: an installed component's package and its actions,
// and the requests that run an action.
using Microsoft.AspNetCore.Http;

namespace Dorravel.Workspace.Abstractions.Core;

public sealed class DorravelWorkspaceComponentPackage
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public ComponentInfo Info { get; set; } = new();
    public ComponentBackend Backend { get; set; } = new();
    public ComponentFrontend Frontend { get; set; } = new();
}

public sealed class ComponentInfo
{
    public string Type { get; set; } = string.Empty;
}

public sealed class ComponentBackend
{
    public List<DorravelWorkspaceComponentAction> Actions { get; set; } = [];
}

public sealed class ComponentFrontend
{
    public List<DorravelWorkspaceComponentFrontendAction> Actions { get; set; } = [];
}

public sealed class DorravelWorkspaceComponentAction
{
    public string Name { get; set; } = string.Empty;
    public bool Public { get; set; }
    public List<ActionBinding> Bindings { get; set; } = [];
}

public sealed class ActionBinding
{
    public string Protocol { get; set; } = string.Empty;
}

public sealed class DorravelWorkspaceComponentFrontendAction
{
    public string? Action { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? InputInterface { get; set; }
    public object? Example { get; set; }
}

public class DorravelWorkspaceComponentActionRequest
{
    public string Action { get; set; } = string.Empty;
    public object? Data { get; set; }
}

public sealed class DorravelWorkspaceComponentFormActionRequest : DorravelWorkspaceComponentActionRequest
{
    public string? MetaData { get; set; }
    public IFormFile? FormFile { get; set; }
}
