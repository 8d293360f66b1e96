// Stand-in for Website Studio: its records live in the database stand-in, in the collection each request
// names; its theme library, branding and tags start from Data/website.json. Rendering a page is a plain
// stand-in for its renderer: a minimal HTML document with the page's name, description and block texts.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Host;

public sealed class WebsiteStudio
{
    private const string Prefix = "HWS_APP_WEBSITE_STUDIO_";
    private const string Pages = Prefix + "PAGES";
    private const string Themes = Prefix + "THEMES";
    private static readonly string[] TextFields = ["Heading", "Subtext", "Html", "Text", "Label", "ButtonLabel", "Cite"];
    private readonly Database _database;
    private JsonObject _branding;
    private JsonObject _tracking;
    private bool _brandingSaved;

    public WebsiteStudio(WorkspaceContext host)
    {
        _database = host.Database;
        var seed = JsonNode.Parse(WorkspaceContext.ReadData("website.json"))!.AsObject();
        foreach (var name in new[] { "PAGES", "NAVBARS", "FOOTERS", "MENUS", "FORMS", "TEMPLATES", "SETTINGS", "THEMES" }) _database.Create(Prefix + name);
        foreach (var theme in seed["Themes"]!.AsArray().OfType<JsonObject>()) Database.Insert(_database.Collection(Themes)!, theme);
        foreach (var role in seed["Roles"]!.AsArray()) Database.Insert(_database.Collection(Prefix + "SETTINGS")!, new JsonObject { ["Name"] = role?.DeepClone(), ["Label"] = role?.DeepClone(), ["Page"] = null });
        _branding = seed["Branding"]!.AsObject();
        _tracking = seed["Tracking"]!.AsObject();
        _tracking["PolicyVersion"] = 1;
        foreach (var action in host.GetAllActions().Where(action => action.Name.StartsWith(Prefix, StringComparison.Ordinal)))
        {
            host.Handle(action.Name, call =>
            {
                lock (_database.Sync) return Run(call.Action[Prefix.Length..], call.Data, call.User);
            });
        }
    }

    private APIResult Run(string action, JsonObject data, WorkspaceUser? user)
    {
        var permissions = user?.WebsitePermissions ?? ["Read"];
        if (action == "GET_DATA") return WorkspaceContext.Ok(new { Permissions = permissions });
        if (!permissions.Contains("Read")) return Denied("You have no access to Website Studio.");
        // A page-building user runs the *_USER_* actions, reads and renders, and nothing else.
        var limited = permissions.Contains("User");
        if (limited && !action.Contains("_USER_") && !action.StartsWith("GET_") && !action.StartsWith("RENDER_"))
        {
            return Denied("Only Website Studio admins may do this.");
        }
        var own = action.Contains("_USER_") && Database.Text(data["Collection"]) == Pages ? user?.Id.ToString() : null;
        var id = Database.Text(data["Id"]);
        switch (action.Replace("_USER_", "_"))
        {
            case "GET_RECORDS":
            case "GET_RECORDS_BY_CONDITIONS":
            {
                if (Rows(data, own) is not { } rows) return NoCollection(data);
                var found = rows.Where(row => Database.Matches(row, data["Parameters"] as JsonArray)).Select(row => row.DeepClone()).ToArray();
                return found.Length == 0 ? WorkspaceContext.Fail(Prefix + "NO_RECORDS", "No records.") : WorkspaceContext.Ok(new JsonArray(found));
            }
            case "GET_RECORD_BY_ID":
                return Rows(data, own) is { } all ? WorkspaceContext.Ok(all.FirstOrDefault(row => Database.Text(row["Id"]) == id)?.DeepClone()) : NoCollection(data);
            case "INSERT_RECORD":
            {
                if (_database.Collection(Database.Text(data["Collection"])) is not { } rows) return NoCollection(data);
                var row = data["Data"] as JsonObject ?? [];
                row["CreatedBy"] = user?.Id.ToString();
                row["CreatedOn"] = DateTime.UtcNow;
                row["LastUpdatedOn"] = DateTime.UtcNow;
                row["Revision"] = 1;
                row["PublishedRevision"] = row["IsDraft"]?.GetValueKind() == JsonValueKind.False ? 1 : 0;
                return WorkspaceContext.Ok(new { Id = Database.Insert(rows, row) });
            }
            case "UPDATE_RECORD":
            {
                if (Record(data, own, id) is not { } row) return NotFound(id);
                var changes = data["Data"] as JsonObject ?? [];
                foreach (var item in changes) row[item.Key] = item.Value?.DeepClone();
                row["LastUpdatedOn"] = DateTime.UtcNow;
                // Any change other than publishing makes a new revision; publishing makes the current one live.
                if (changes.Any(item => item.Key != "IsDraft")) row["Revision"] = Number(row["Revision"]) + 1;
                if (changes["IsDraft"]?.GetValueKind() == JsonValueKind.False) row["PublishedRevision"] = Number(row["Revision"]);
                return WorkspaceContext.Ok(row.DeepClone());
            }
            case "DELETE_RECORD":
                return Record(data, own, id) is { } deleted && _database.Collection(Database.Text(data["Collection"]))!.Remove(deleted)
                    ? WorkspaceContext.Ok(new { Id = id, Deleted = true }) : NotFound(id);
            case "GET_SITE_THEME":
                return _database.Collection(Themes)!.FirstOrDefault(theme => Live(theme)) is { } live ? WorkspaceContext.Ok(live.DeepClone()) : WorkspaceContext.Fail(Prefix + "NO_LIVE_THEME", "No theme is live.");
            case "GET_BRANDING":
            {
                var branding = (JsonObject)_branding.DeepClone();
                branding["Saved"] = _brandingSaved;
                return WorkspaceContext.Ok(branding);
            }
            case "SAVE_BRANDING":
                _branding = data["Values"] as JsonObject ?? [];
                _brandingSaved = true;
                return WorkspaceContext.Ok(_branding.DeepClone());
            case "GET_TRACKING":
                return WorkspaceContext.Ok(_tracking.DeepClone());
            case "SAVE_TRACKING":
            {
                var version = Number(_tracking["PolicyVersion"]);
                _tracking = data["Values"] as JsonObject ?? [];
                _tracking["PolicyVersion"] = data["PublishNewPolicy"]?.GetValueKind() == JsonValueKind.True ? version + 1 : version;
                return WorkspaceContext.Ok(_tracking.DeepClone());
            }
            case "GET_PAGE_VERSIONS":
            {
                if (Page(Database.Text(data["PageId"])) is not { } page) return NotFound(Database.Text(data["PageId"]));
                var published = page["IsDraft"]?.GetValueKind() != JsonValueKind.True;
                return WorkspaceContext.Ok(new { PageId = page["Id"]?.DeepClone(), Revision = Number(page["Revision"]), PublishedRevision = Number(page["PublishedRevision"]), HasUnpublishedChanges = published && Number(page["Revision"]) > Number(page["PublishedRevision"]) });
            }
            case "RENDER_PAGE_PREVIEW":
                return Page(Database.Text(data["PageId"])) is { } preview ? WorkspaceContext.Ok(new { Status = 200, Html = Render(preview) }) : NotFound(Database.Text(data["PageId"]));
            case "RENDER_SITE_PAGE":
            {
                var path = Database.Text(data["Path"]);
                var page = _database.Collection(Pages)!.FirstOrDefault(row => row["IsDraft"]?.GetValueKind() != JsonValueKind.True && Address(row) == path);
                return WorkspaceContext.Ok(page is null
                    ? new { StatusCode = 404, Content = "<!DOCTYPE html><html><head><title>Not found</title></head><body><h1>Not found</h1></body></html>" }
                    : new { StatusCode = 200, Content = Render(page) });
            }
        }
        // The theme library's actions name the theme by ThemeId.
        var themeId = Database.Text(data["ThemeId"]);
        var themes = _database.Collection(Themes)!;
        if (themes.FirstOrDefault(row => Database.Text(row["Id"]) == themeId) is not { } theme) return NotFound(themeId);
        switch (action)
        {
            case "PUBLISH_THEME":
                foreach (var row in themes) row["IsActive"] = row == theme;
                return WorkspaceContext.Ok(new { ThemeId = themeId, Code = theme["Code"]?.DeepClone(), Live = true });
            case "UNPUBLISH_THEME":
                theme["IsActive"] = false;
                return WorkspaceContext.Ok(new { ThemeId = themeId, Live = false });
            case "RENAME_THEME":
                theme["Name"] = data["Name"]?.DeepClone();
                return WorkspaceContext.Ok(theme.DeepClone());
            case "DUPLICATE_THEME":
            {
                var copy = (JsonObject)theme.DeepClone();
                copy["Name"] = Database.Text(data["Name"]) is { Length: > 0 } name ? name : Database.Text(theme["Name"]) + " copy";
                copy["Code"] = Database.Text(theme["Code"]) + "-" + Guid.NewGuid().ToString("N")[..6];
                copy["IsActive"] = false;
                return WorkspaceContext.Ok(new { Id = Database.Insert(themes, copy), Code = copy["Code"]?.DeepClone(), Name = copy["Name"]?.DeepClone() });
            }
            case "DELETE_THEME":
                if (Live(theme)) return WorkspaceContext.Fail(Prefix + "THEME_IS_LIVE", "The live theme can't be deleted; make another theme live first.");
                themes.Remove(theme);
                return WorkspaceContext.Ok(new { ThemeId = themeId, Deleted = true });
            case "SAVE_THEME_VALUES":
                if (Database.Text(theme["Code"]) != Database.Text(data["Code"])) return NotFound(themeId);
                theme["Values"] = data["Values"]?.DeepClone();
                return WorkspaceContext.Ok(theme.DeepClone());
        }
        return WorkspaceContext.Fail(Prefix + "UNKNOWN_ACTION", $"{action} is not handled.");
    }

    /// <summary>The rows of the named collection, only the user's own when <paramref name="own"/> is set.</summary>
    private IEnumerable<JsonObject>? Rows(JsonObject data, string? own) =>
        _database.Collection(Database.Text(data["Collection"]))?.Where(row => own is null || Database.Text(row["CreatedBy"]) == own);

    private JsonObject? Record(JsonObject data, string? own, string id) => Rows(data, own)?.FirstOrDefault(row => Database.Text(row["Id"]) == id);

    private JsonObject? Page(string id) => _database.Collection(Pages)!.FirstOrDefault(row => Database.Text(row["Id"]) == id);

    private static bool Live(JsonObject theme) => theme["IsActive"]?.GetValueKind() == JsonValueKind.True;

    private static int Number(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;

    private static JsonObject Variables(JsonObject page) =>
        page["Variables"] is JsonObject variables ? variables : JsonNode.Parse(Database.Text(page["Variables"]) is { Length: > 0 } text ? text : "{}") as JsonObject ?? [];

    private static string Address(JsonObject page) =>
        Database.Text(Variables(page)["route"]) is { Length: > 0 } route ? route : "/" + Database.Text(page["Slug"]);

    /// <summary>A minimal HTML document: the page's Name as title, its Description as meta description, and each block's text fields.</summary>
    private static string Render(JsonObject page)
    {
        var body = new StringBuilder();
        var content = Database.Text(page["Content"]).Trim();
        void Blocks(JsonArray blocks)
        {
            foreach (var block in blocks.OfType<JsonObject>())
            {
                var data = block["data"] as JsonObject ?? [];
                var type = Database.Text(block["type"]);
                foreach (var field in TextFields.Where(field => Database.Text(data[field]).Length > 0))
                {
                    var tag = field != "Heading" ? "div" : type == "Hero" ? "h1" : Database.Text(data["Level"]) is { Length: > 0 } level ? level : "h2";
                    body.Append($"<{tag}>{Database.Text(data[field])}</{tag}>\n");
                }
                foreach (var column in (data["Columns"] as JsonArray ?? []).OfType<JsonObject>()) Blocks(column["blocks"] as JsonArray ?? []);
            }
        }
        if (content.StartsWith('[')) Blocks(JsonNode.Parse(content) as JsonArray ?? []);
        else body.Append(content);
        return $"<!DOCTYPE html>\n<html><head><title>{WebUtility.HtmlEncode(Database.Text(page["Name"]))}</title>\n" +
            $"<meta name=\"description\" content=\"{WebUtility.HtmlEncode(Database.Text(page["Description"]))}\"></head>\n<body>\n{body}</body></html>";
    }

    private static APIResult Denied(string message) => WorkspaceContext.Fail(Prefix + "ACCESS_DENIED", message);

    private static APIResult NotFound(string id) => WorkspaceContext.Fail(Prefix + "NOT_FOUND", $"No record with id {id}.");

    private static APIResult NoCollection(JsonObject data) => WorkspaceContext.Fail(Prefix + "COLLECTION_NOT_FOUND", $"No collection {Database.Text(data["Collection"])}.");
}
