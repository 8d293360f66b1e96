/*
 * Keeps two database-backed records for MCP tools: an hourly per-user counter of write calls and
 * an audit log of those calls. TryUseWriteSlot reads the counter row for the current hour, then
 * inserts it or raises it with a conditional update, retrying when another writer gets in first.
 * RecordAudit inserts one log row per call. Both send named database actions through Run and the
 * component context.
 */
using System.Collections.Concurrent;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;

namespace Dorravel.Workspace.App.Mcp.Services;
using System.Text.Json;

public sealed class McpStore(IComponentContext context)
{
    private const string RateCollection = "HWS_APP_MCP_RATE_LIMITS";
    private const string AuditCollection = "HWS_APP_MCP_AUDIT";
    private readonly IComponentContext _context = context;
    /// <summary>
    /// One semaphore per user and bucket, kept across hours, makes callers in this process take
    /// turns. The conditional update below guards against writers in other processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    public async Task<bool> TryUseWriteSlot(Guid userId, string bucket, int limit)
    {
        // Integer division of Unix seconds gives the UTC hour number, e.g. 7,199 s gives 1 and
        // 7,200 s gives 2. Because the hour is part of the key, each new hour starts a fresh
        // counter row.
        var hour = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600;
        var key = $"{userId:N}:{bucket}:{hour}";
        var gate = Locks.GetOrAdd($"{userId:N}:{bucket}", _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            // There are up to five read-and-write rounds; a round that loses a race reads the
            // counter again, and after five losses the slot is refused.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var read = await Run(Actions.Get().Provider().Database().GetRecords,
                    new GetRecordsModel { Collection = RateCollection, Parameters = new List<DatabaseQuerySearchItem> { Condition("Key", key) } });
                // A failed read counts as an empty table only when its error code mentions
                // NO_RECORDS; any other failure refuses the slot.
                if (!read.Success && read.ErrorCode?.Contains("NO_RECORDS", StringComparison.OrdinalIgnoreCase) != true) return false;
                var rows = ReadRows(read.Data);
                var used = rows.Count == 0 ? 0 : ReadInt(rows[0], "Used");
                // With limit 3 and Used at 2, the update below writes 3 and the call goes through.
                // The next call reads 3, which is not below the limit, and is refused.
                if (used >= limit) return false;
                if (rows.Count == 0)
                {
                    var insert = await Run(Actions.Get().Provider().Database().InsertRecord, new InsertRecordModel
                    {
                        Collection = RateCollection,
                        Data = new Dictionary<string, object>
                        {
                            ["Key"] = key, ["User"] = userId, ["Bucket"] = bucket, ["Hour"] = hour, ["Used"] = 1,
                        },
                    });
                    if (insert.Success) return true;
                    // A failed insert sends the loop back to read, so a row created meanwhile by
                    // another writer is then updated instead.
                    continue;
                }
                // The update matches both the key and the Used value just read, so it acts as a
                // compare-and-set: if another writer changed the count, the condition no longer
                // matches.
                var update = await Run(Actions.Get().Provider().Database().UpdateRecordsByConditions, new UpdateRecordsByConditionsModel
                {
                    Collection = RateCollection,
                    Data = new Dictionary<string, object?> { ["Used"] = used + 1 },
                    Parameters = new List<DatabaseQuerySearchItem> { Condition("Key", key), Condition("Used", used) },
                });
                if (update.Success) return true;
            }
            return false;
        }
        catch { return false; }
        finally { gate.Release(); }
    }

    public async Task RecordAudit(Guid userId, string tool, string action, string targetId, bool success)
    {
        try
        {
            // Category is the tool name up to its first underscore, in upper case, so
            // "media_upload" becomes "MEDIA". Outcome is REQUESTED or FAILED from the success
            // flag.
            await Run(Actions.Get().Provider().Database().InsertRecord, new InsertRecordModel
            {
                Collection = AuditCollection,
                Data = new Dictionary<string, object?>
                {
                    ["User"] = userId, ["Tool"] = tool, ["Action"] = action, ["TargetId"] = targetId,
                    ["Category"] = tool.Split('_')[0].ToUpperInvariant(), ["Outcome"] = success ? "REQUESTED" : "FAILED", ["CreatedAt"] = DateTime.UtcNow,
                },
            });
        }
        catch { /* The hourly limiter still protects writes if the administrative log is temporarily unavailable. */ }
    }
    private Task<APIResult> Run(string action, object? data) => _context.Actions.RunAction(new DorravelWorkspaceComponentActionRequest { Action = action, Data = data });
    private static DatabaseQuerySearchItem Condition(string name, object value) => new() { Name = name, Value = value, Condition = AttributeCondition.EQUAL, CaseSensitive = true };
    /// <summary>
    /// Accepts a bare array of rows, an object holding rows under Records, Items or Data, or a
    /// single object taken as one row. Null, other kinds and parse failures give an empty list,
    /// which the limiter reads as no counter yet.
    /// </summary>
    private static List<Dictionary<string, object>> ReadRows(object? data)
    {
        if (data is null) return [];
        try
        {
            var element = data is JsonElement json ? json : McpSchema.Element(data);
            if (element.ValueKind == JsonValueKind.Array) return JsonSerializer.Deserialize<List<Dictionary<string, object>>>(element.GetRawText()) ?? [];
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { "Records", "Items", "Data" })
                    if (element.TryGetProperty(name, out var rows) && rows.ValueKind == JsonValueKind.Array) return JsonSerializer.Deserialize<List<Dictionary<string, object>>>(rows.GetRawText()) ?? [];
                return [JsonSerializer.Deserialize<Dictionary<string, object>>(element.GetRawText()) ?? []];
            }
        }
        catch { }
        return [];
    }
    /// <summary>
    /// Reads an int from a JsonElement or from the value's text, and gives 0 when the field is
    /// missing, null or not a whole int.
    /// </summary>
    private static int ReadInt(Dictionary<string, object> row, string name) => row.TryGetValue(name, out var value) && value is not null && (value is JsonElement json && json.TryGetInt32(out var parsed) || int.TryParse(value.ToString(), out parsed)) ? parsed : 0;
}
