// Stand-in for the Dorravel Workspace database provider: a small working replacement that keeps its
// collections in memory. Rows are JSON objects; every new row gets an Id.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dorravel.Workspace.Host;

public sealed class Database
{
    private const string Prefix = "HWS_PROVIDER_DATABASE_";
    private readonly Dictionary<string, List<JsonObject>> _collections = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<(string Code, string Collection)> _information = [];

    public Database(WorkspaceContext host)
    {
        host.Handle(Prefix + "CREATE_COLLECTION_USING_DEFINITION_FILE_OBJECT", call => Locked(() =>
        {
            var name = DefinitionName(call.Data);
            if (_collections.ContainsKey(name)) return WorkspaceContext.Fail(Prefix + "COLLECTION_EXISTS", $"Collection {name} already exists.");
            Create(name);
            return WorkspaceContext.Ok(new { Collection = name });
        }));
        host.Handle(Prefix + "INSERT_COLLECTION_INFORMATION", call => Locked(() =>
        {
            var name = DefinitionName(call.Data);
            if (!_collections.ContainsKey(name)) return NoCollection(name);
            _information.Add((host.Code, name));
            return WorkspaceContext.Ok(new { Code = host.Code, Collection = name });
        }));
        host.Handle(Prefix + "DELETE_COLLECTION_INFORMATION", call => Locked(() =>
            _information.Remove((Text(call.Data["Code"]), Text(call.Data["CollectionName"])))
                ? WorkspaceContext.Ok(null) : WorkspaceContext.Fail(Prefix + "NO_COLLECTION_INFORMATION", "No such collection information.")));
        host.Handle(Prefix + "DELETE_COLLECTION", call => Locked(() =>
            _collections.Remove(Text(call.Data["Collection"])) ? WorkspaceContext.Ok(null) : NoCollection(Text(call.Data["Collection"]))));
        host.Handle(Prefix + "GET_RECORDS", call => Locked(() =>
        {
            var rows = Collection(Text(call.Data["Collection"]));
            if (rows is null) return NoCollection(Text(call.Data["Collection"]));
            var found = rows.Where(row => Matches(row, call.Data["Parameters"] as JsonArray)).Select(row => row.DeepClone()).ToArray();
            return found.Length == 0 ? WorkspaceContext.Fail(Prefix + "NO_RECORDS", "No records match.") : WorkspaceContext.Ok(new JsonArray(found));
        }));
        host.Handle(Prefix + "INSERT_RECORD", call => Locked(() =>
        {
            var rows = Collection(Text(call.Data["Collection"]));
            if (rows is null) return NoCollection(Text(call.Data["Collection"]));
            return WorkspaceContext.Ok(new { Id = Insert(rows, call.Data["Data"] as JsonObject ?? []) });
        }));
        host.Handle(Prefix + "UPDATE_RECORDS_BY_CONDITIONS", call => Locked(() =>
        {
            var rows = Collection(Text(call.Data["Collection"]));
            if (rows is null) return NoCollection(Text(call.Data["Collection"]));
            var matched = rows.Where(row => Matches(row, call.Data["Parameters"] as JsonArray)).ToList();
            foreach (var row in matched)
                foreach (var item in call.Data["Data"] as JsonObject ?? []) row[item.Key] = item.Value?.DeepClone();
            return matched.Count == 0 ? WorkspaceContext.Fail(Prefix + "NO_RECORDS_MATCHED", "No records match the conditions.") : WorkspaceContext.Ok(new { Updated = matched.Count });
        }));
    }

    /// <summary>Every change and read takes this lock, so callers on other threads take turns.</summary>
    public object Sync { get; } = new();

    public void Create(string name) => _collections[name] = [];

    /// <summary>The live rows of a collection, or null when it does not exist. Hold <see cref="Sync"/>.</summary>
    public List<JsonObject>? Collection(string name) => _collections.GetValueOrDefault(name);

    public static string Insert(List<JsonObject> rows, JsonObject data)
    {
        var row = (JsonObject)data.DeepClone();
        var id = Guid.NewGuid().ToString();
        row["Id"] = id;
        rows.Add(row);
        return id;
    }

    /// <summary>Whether a row meets every EQUAL condition { Name, Value, CaseSensitive }.</summary>
    public static bool Matches(JsonObject row, JsonArray? parameters) => (parameters ?? []).OfType<JsonObject>().All(parameter =>
    {
        var stored = row[Text(parameter["Name"])];
        var wanted = parameter["Value"];
        var caseSensitive = parameter["CaseSensitive"]?.GetValueKind() == JsonValueKind.True;
        return stored is JsonValue storedValue && storedValue.TryGetValue<string>(out var left) && wanted is JsonValue wantedValue && wantedValue.TryGetValue<string>(out var right)
            ? string.Equals(left, right, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)
            : stored?.ToJsonString() == wanted?.ToJsonString();
    });

    public static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    private T Locked<T>(Func<T> action)
    {
        lock (Sync) return action();
    }

    private static string DefinitionName(JsonObject data) => Text(JsonNode.Parse(Text(data["CollectionDefinition"]))?["Name"]);

    private static Dorravel.Workspace.Abstractions.Core.APIResult NoCollection(string name) =>
        WorkspaceContext.Fail(Prefix + "COLLECTION_NOT_FOUND", $"Collection {name} does not exist.");
}
