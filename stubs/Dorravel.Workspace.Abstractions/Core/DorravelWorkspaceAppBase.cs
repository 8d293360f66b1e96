// Stand-in for the Dorravel Workspace host's contract: the base class of an app, its install phases,
// the host's success codes and the names of the database provider's actions.
namespace Dorravel.Workspace.Abstractions.Core;

public enum HWSInstallationPhase { PRE_INSTALL, CONFIGURING_SCHEMA, INSTALLING_DATA }

public enum HWSUnInstallationPhase { PRE_UN_INSTALL, UNINSTALLING_DATA, REMOVING_SCHEMA }

public abstract class DorravelWorkspaceAppBase
{
    public APIResult? Status { get; set; }

    public abstract string GetCode();
    public abstract void Load();
    public abstract APIResult SaveConfiguration(Dictionary<string, object>? configs);
    public abstract Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null);
    public abstract Task<APIResult> UnInstall(HWSUnInstallationPhase phase, IComponentContext componentContext);

    protected static WorkspaceSuccessCodes DorravelWorkspace() => new();
    protected static CoreSuccessCodes Core() => new();
    protected static ProviderActionNames Provider() => Actions.Get().Provider();
}

public sealed class WorkspaceSuccessCodes
{
    public readonly SuccessCode COMPONENT_LOADED = Code(nameof(COMPONENT_LOADED));
    public readonly SuccessCode PRE_INSTALLED = Code(nameof(PRE_INSTALLED));
    public readonly SuccessCode SCHEMA_INSTALLED = Code(nameof(SCHEMA_INSTALLED));
    public readonly SuccessCode DATA_PHASE_COMPLETED = Code(nameof(DATA_PHASE_COMPLETED));
    public readonly SuccessCode COMPONENT_INSTALLED = Code(nameof(COMPONENT_INSTALLED));
    public readonly SuccessCode PRE_UN_INSTALLED = Code(nameof(PRE_UN_INSTALLED));
    public readonly SuccessCode DATA_UN_INSTALLED = Code(nameof(DATA_UN_INSTALLED));
    public readonly SuccessCode SCHEMA_UN_INSTALLED = Code(nameof(SCHEMA_UN_INSTALLED));
    public readonly SuccessCode COMPONENT_UNINSTALLED = Code(nameof(COMPONENT_UNINSTALLED));

    internal static SuccessCode Code(string name) => new() { Code = name, Message = name, Type = "DorravelWorkspace" };
}

public sealed class CoreSuccessCodes
{
    public readonly SuccessCode CONFIGURATION_SET_SUCCESSFULLY = WorkspaceSuccessCodes.Code(nameof(CONFIGURATION_SET_SUCCESSFULLY));
}

/// <summary>The names of other components' actions, as Actions.Get().Provider().Database().GetRecords.</summary>
public static class Actions
{
    public static ActionNames Get() => new();
}

public sealed class ActionNames
{
    public ProviderActionNames Provider() => new();
}

public sealed class ProviderActionNames
{
    public DatabaseActionNames Database() => new();
}

public sealed class DatabaseActionNames
{
    private const string Prefix = "HWS_PROVIDER_DATABASE_";
    public string CreateCollectionUsingDefinitionFileObject => Prefix + "CREATE_COLLECTION_USING_DEFINITION_FILE_OBJECT";
    public string InsertCollectionInformation => Prefix + "INSERT_COLLECTION_INFORMATION";
    public string DeleteCollectionInformation => Prefix + "DELETE_COLLECTION_INFORMATION";
    public string DeleteCollection => Prefix + "DELETE_COLLECTION";
    public string GetRecords => Prefix + "GET_RECORDS";
    public string InsertRecord => Prefix + "INSERT_RECORD";
    public string UpdateRecordsByConditions => Prefix + "UPDATE_RECORDS_BY_CONDITIONS";
}
