// Stand-in for the Dorravel Workspace host's contract: the database provider's request models.
namespace Dorravel.Workspace.Abstractions.Providers.Database;

public enum AttributeCondition { EQUAL = 0 }

public sealed class DatabaseQuerySearchItem
{
    public string Name { get; set; } = string.Empty;
    public object? Value { get; set; }
    public AttributeCondition Condition { get; set; }
    public bool CaseSensitive { get; set; }
}

public sealed class GetRecordsModel
{
    public string Collection { get; set; } = string.Empty;
    public List<DatabaseQuerySearchItem> Parameters { get; set; } = [];
}

public sealed class InsertRecordModel
{
    public string Collection { get; set; } = string.Empty;
    public Dictionary<string, object?> Data { get; set; } = [];
}

public sealed class UpdateRecordsByConditionsModel
{
    public string Collection { get; set; } = string.Empty;
    public Dictionary<string, object?> Data { get; set; } = [];
    public List<DatabaseQuerySearchItem> Parameters { get; set; } = [];
}

public sealed class CreateCollectionUsingDefinitionFileObjectModel
{
    public string CollectionDefinition { get; set; } = string.Empty;
}

public sealed class InsertCollectionInformationModel
{
    public string CollectionDefinition { get; set; } = string.Empty;
}

public sealed class DeleteCollectionInformationModel
{
    public string Code { get; set; } = string.Empty;
    public string CollectionName { get; set; } = string.Empty;
}

public sealed class DeleteCollectionModel
{
    public string Collection { get; set; } = string.Empty;
}
