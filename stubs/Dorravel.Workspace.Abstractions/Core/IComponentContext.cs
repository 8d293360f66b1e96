// Stand-in for the Dorravel Workspace host's contract: what the host hands a component (its context) and
// what it attaches to a signed-in request (the user context).
namespace Dorravel.Workspace.Abstractions.Core;

public interface IComponentContext
{
    IComponentActions Actions { get; }
    IComponentStorage Storage { get; }
    IComponentEnvironment Environment { get; }
    IComponentHttp Http { get; }
    IReadOnlyList<DorravelWorkspaceComponentAction> GetAllActions();
    InstalledComponents GetAllComponents();
}

/// <summary>Runs another component's action as this component.</summary>
public interface IComponentActions
{
    Task<APIResult> RunAction(DorravelWorkspaceComponentActionRequest request);
}

public interface IComponentStorage
{
    /// <summary>The text of a file shipped beside the component's assembly.</summary>
    string ReadFileFromInstallation(string fileName);
}

public interface IComponentEnvironment
{
    bool IsRoot(Guid userId);
}

public interface IComponentHttp
{
    Task<HttpDownload> GetAsync(string url, bool followRedirects, IDictionary<string, string>? headers, CancellationToken cancellationToken);
}

public sealed class HttpDownload
{
    public bool IsSuccessStatusCode { get; init; }
    public int StatusCode { get; init; }
    public Dictionary<string, IEnumerable<string>> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] ContentBytes { get; init; } = [];
}

public sealed class InstalledComponents
{
    public DorravelWorkspaceComponentPackage? Core { get; set; }
    public List<DorravelWorkspaceComponentPackage> Providers { get; set; } = [];
    public List<DorravelWorkspaceComponentPackage> Plugins { get; set; } = [];
    public List<DorravelWorkspaceComponentPackage> Apps { get; set; } = [];
}

/// <summary>The signed-in user of a request; actions run through it run as that user.</summary>
public interface IUserContext
{
    Guid? UserId { get; }
    Task<APIResult> RunAction(DorravelWorkspaceComponentActionRequest request);
    Task<APIResult> RunFormAction(DorravelWorkspaceComponentFormActionRequest request);
}
