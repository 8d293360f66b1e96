/*
 * Registers the Website Studio tools on an MCP tool registry and implements their handlers. Each
 * handler turns tool arguments into calls of HWS_APP_WEBSITE_STUDIO_ actions and reshapes the
 * replies into compact results. Every call gets a fresh WebsiteSession wrapping the call and the
 * action runner. The session's EnsureMode runs GET_DATA once to learn whether the caller has Read
 * access and whether they are a user rather than an administrator. PageAction, Shared and
 * AdminOnly all wait on that check, rewrite page actions to their _USER_ forms for users, and keep
 * users to reads on shared collections. The page, theme-value, branding and tracking updates read
 * the stored record first and merge the caller's changes into it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol.Protocol;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>
/// MCP tools over Website Studio's actions.
///
/// Pages are built as block arrays and stored as the builder's JSON, so what gets built here is
/// exactly what the builder edits later.
///
/// Website Studio has two permission levels. Administrators (actions under HWS_APP_WEBSITE_STUDIO_)
/// own the site: navbars, footers, menus, forms, templates, themes, branding and tags. Users build
/// their own pages through the *_USER_RECORD(S) actions, with all site-wide settings fixed for them.
/// Every tool works out which mode the caller is in and points them where their permissions stop.
/// </summary>
public static class WebsiteTools
{
    /// <summary>
    /// Run prepends this to every short action name, and Parts builds its collection names from it,
    /// so handlers and UserActions only hold the part after the prefix.
    /// </summary>
    private const string Prefix = "HWS_APP_WEBSITE_STUDIO_";
    /// <summary>
    /// The collection PageAction stamps onto every page action, whatever Collection the caller's
    /// data held.
    /// </summary>
    private const string Pages = "HWS_APP_WEBSITE_STUDIO_PAGES";
    /// <summary>
    /// Page-role records, each with a Name such as home and a Page id. Overview reads them for
    /// administrators and SetPageRole inserts or updates them.
    /// </summary>
    private const string Settings = "HWS_APP_WEBSITE_STUDIO_SETTINGS";
    /// <summary>
    /// The theme library collection. GetTheme, ListThemes and SaveThemeValues read it through Run
    /// after AdminOnly, not through Shared.
    /// </summary>
    private const string Themes = "HWS_APP_WEBSITE_STUDIO_THEMES";
    /// <summary>
    /// Write and website_add_image register with this bucket and a write limit of 60. Read tools
    /// pass no bucket and a limit of 0.
    /// </summary>
    private const string WriteBucket = "mcp-website-writes";
    /// <summary>
    /// Shared by every page_id parameter in both the read and write schemas.
    /// </summary>
    private const string PageIdDescription = "Page id, from website_list_pages or website_create_page.";

    /// <summary>Administrator site parts: their collection and what they're called.</summary>
    private static readonly Dictionary<string, (string Collection, string Label)> Parts = new()
    {
        ["navbar"] = (Prefix + "NAVBARS", "navbar"),
        ["footer"] = (Prefix + "FOOTERS", "footer"),
        ["menu"] = (Prefix + "MENUS", "menu"),
        ["form"] = (Prefix + "FORMS", "form"),
        ["template"] = (Prefix + "TEMPLATES", "page template")
    };

    /// <summary>The user-level action each shared one maps to; parts and site settings stay admin-only.</summary>
    private static readonly Dictionary<string, string> UserActions = new()
    {
        ["GET_RECORDS"] = "GET_USER_RECORDS",
        ["GET_RECORDS_BY_CONDITIONS"] = "GET_USER_RECORDS_BY_CONDITIONS",
        ["GET_RECORD_BY_ID"] = "GET_USER_RECORD_BY_ID",
        ["INSERT_RECORD"] = "INSERT_USER_RECORD",
        ["UPDATE_RECORD"] = "UPDATE_USER_RECORD",
        ["DELETE_RECORD"] = "DELETE_USER_RECORD"
    };

    /// <summary>
    /// Builds the full action name, e.g. Action("GET_DATA") gives HWS_APP_WEBSITE_STUDIO_GET_DATA.
    /// Run calls it, so callers of Run pass short names only.
    /// </summary>
    private static string Action(string name) => Prefix + name;
    /// <summary>
    /// Returns a new page_id string schema on each call, so each tool's schema holds its own
    /// object.
    /// </summary>
    private static object PageId() { return McpSchema.String(PageIdDescription); }

    /// <summary>
    /// String schemas for part_id and theme_id whose descriptions point at the listing tools that
    /// return those ids.
    /// </summary>
    private static object PartRef() { return McpSchema.String("From website_list_parts."); }
    private static object ThemeRef() { return McpSchema.String("From website_list_themes."); }

    /// <summary>A listing's rows, or the error to return instead.</summary>
    private sealed record ListResult(List<JsonObject> Rows, CallToolResult Error)
    {
        /// <summary>
        /// Carries an empty row list rather than null, so code that checks Error first can still
        /// read Rows safely.
        /// </summary>
        public static ListResult Failed(CallToolResult error) => new([], error);
    }

    /// <summary>One session per tool call: the call's arguments and context, and the caller's access mode.</summary>
    private sealed class WebsiteSession(McpToolCall call, UserActionRunner runner)
    {
        /// <summary>The caller's access mode, resolved once before any action is called: administrators own the site, users their own pages.</summary>
        private Task<CallToolResult> _mode;

        public JsonElement Arguments => call.Arguments;
        public McpExecutionContext Context => call.Context;
        public McpToolCall Call => call;
        public UserActionRunner Runner => runner;
        /// <summary>
        /// Set only by LoadMode. Until EnsureMode has completed it stays false, which the rest of
        /// the session reads as administrator, so every mode-dependent path awaits EnsureMode
        /// before reading it.
        /// </summary>
        public bool User { get; private set; }

        /// <summary>
        /// Defaults to a required argument of at most 128 characters. Longer fields such as names
        /// and descriptions pass their own maxLength.
        /// </summary>
        public string String(string name, bool required = true, int maxLength = 128) { return McpArgs.String(Arguments, name, required, maxLength); }
        /// <summary>
        /// A missing boolean argument gives the fallback, which is false unless stated.
        /// </summary>
        public bool Bool(string name, bool fallback = false) { return McpArgs.Bool(Arguments, name, fallback); }
        /// <summary>
        /// Passes the prefixed action name, an empty anonymous object when data is null, and
        /// "Website Studio" as the runner's last argument. It does no mode check of its own, so
        /// callers that need the admin/user split go through PageAction, Shared or AdminOnly
        /// instead.
        /// </summary>
        public Task<ActionResponse> Run(string action, object data = null) { return runner.Invoke(Context, Action(action), data ?? new { }, "Website Studio"); }
        /// <summary>
        /// Converts a response into a tool result: the response's error when it has one, otherwise
        /// its data as a data result.
        /// </summary>
        public CallToolResult Result(ActionResponse response) { return response.Error ?? McpResults.Data(response.Data); }

        /// <summary>
        /// The first call stores the LoadMode task in _mode. Later calls, including the concurrent
        /// listings in Overview, await that same task, so GET_DATA runs at most once per session. A
        /// null result means access was granted.
        /// </summary>
        public async Task<CallToolResult> EnsureMode() => await (_mode ??= LoadMode());

        /// <summary>An action over the caller's own pages, as the right action for their access level.</summary>
        public async Task<ActionResponse> PageAction(string action, Dictionary<string, object> data)
        {
            var refused = await EnsureMode();
            // A refusal is wrapped as a failed ActionResponse with code ACCESS_DENIED, so callers
            // treat it like any other action failure and just return its Error.
            if (refused != null) return new ActionResponse(null, refused, "ACCESS_DENIED");
            // Overwrites any Collection already in data, so page actions always target the pages
            // collection.
            data["Collection"] = Pages;
            // For users the action is looked up in UserActions, e.g. UPDATE_RECORD becomes
            // UPDATE_USER_RECORD. It must therefore be one of that dictionary's six keys, or the
            // lookup throws KeyNotFoundException.
            return await Run(User ? UserActions[action] : action, data);
        }

        /// <summary>An action over someone else's parts or the site's settings, which only administrators may change.</summary>
        public async Task<ActionResponse> Shared(string action, string collection, Dictionary<string, object> data)
        {
            var refused = await EnsureMode();
            // The LoadMode refusal is checked before the user rule, so a caller without Read
            // access gets the no-access message, not the admins-only one.
            if (refused != null) return new ActionResponse(null, refused, "ACCESS_DENIED");
            // Users may only read shared collections. Any action not starting with GET_ is refused
            // here, before anything is sent.
            if (User && !action.StartsWith("GET_", StringComparison.Ordinal))
            {
                return new ActionResponse(null, McpResults.Text("Only Website Studio admins change navbars, footers, menus, forms, templates and site settings. You can build your own pages.", true), "ACCESS_DENIED");
            }
            // Like PageAction, the collection argument replaces any Collection the caller put in
            // data.
            data["Collection"] = collection;
            // User reads of parts go through the _USER_ read actions, and administrator actions
            // pass through unchanged.
            return await Run(User ? UserActions[action] : action, data);
        }

        public async Task<CallToolResult> AdminOnly()
        {
            var refused = await EnsureMode();
            // Returns null only for an administrator with Read access, so callers write `await
            // session.AdminOnly() ?? ...`. A LoadMode refusal wins over the admins-only text.
            return refused ?? (User ? McpResults.Text("Only Website Studio admins change themes, branding and site settings. You can build your own pages.", true) : null);
        }

        /// <summary>One of the caller's pages, or the error to return.</summary>
        public async Task<(JsonObject Page, CallToolResult Error)> LoadPage(string id)
        {
            // Goes through PageAction, so a user's lookup becomes GET_USER_RECORD_BY_ID and a
            // caller without access gets ACCESS_DENIED here.
            var fetched = await PageAction("GET_RECORD_BY_ID", new Dictionary<string, object> { ["Id"] = id });
            // Action failures, including ACCESS_DENIED, are passed back as they came, with a null
            // page.
            if (!fetched.Success) return (null, fetched.Error);
            // Admins reach any page by id; users only their own, which should read the same as missing here.
            var page = Row(fetched.Data);
            // Row accepts either an object or an array and takes its first object. An empty reply
            // gives the not-found text with the requested id.
            return page == null ? (null, McpResults.Text($"No page with id {id} that you can open.", true)) : (page, null);
        }

        /// <summary>Works out whether the caller is a Website Studio administrator or user, or returns why they have no access.</summary>
        private async Task<CallToolResult> LoadMode()
        {
            // GET_DATA works for every signed-in user and names their permissions for Website Studio.
            var read = await Run("GET_DATA");
            // A failed GET_DATA becomes the refusal. Because the task is cached, every later check
            // in this session returns the same error.
            if (!read.Success) return read.Error;

            // AsObject and Node turn whatever shape GET_DATA returned into an object to index
            // into.
            var data = WebsitePages.AsObject(Node(read.Data));
            // Permissions are read as a JSON array of names. A missing or non-array Permissions
            // gives an empty list, which the next check refuses.
            var permissions = (data["Permissions"] as JsonArray)?.Select(WebsitePages.Text).ToArray() ?? [];
            // Read is the minimum for either mode. Without it nothing else in the session
            // proceeds.
            if (!permissions.Contains("Read"))
            {
                return McpResults.Text("You don't have access to Website Studio in this workspace. Ask an administrator to allow its actions on the Policy page.", true);
            }
            // "User" anywhere in the list puts the caller in user mode even if other permissions
            // are present. Read without User means administrator.
            User = permissions.Contains("User");
            return null;
        }

        /// <summary>Every record in a collection the caller can see; a null collection means the pages.</summary>
        public async Task<ListResult> ListAll(string collection)
        {
            // Both branches send Page and PageSize of -1 as they stand. A null collection goes
            // through PageAction, so users list only their own pages, while a named collection
            // goes through Shared, which lets users read it.
            var fetched = collection == null
                ? await PageAction("GET_RECORDS", new Dictionary<string, object> { ["Page"] = -1, ["PageSize"] = -1 })
                : await Shared("GET_RECORDS", collection, new Dictionary<string, object> { ["Page"] = -1, ["PageSize"] = -1 });
            if (!fetched.Success)
            {
                // An empty collection is ordinary, not a failure.
                if (fetched.ErrorCode?.Contains("NO_RECORDS", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return new ListResult([], null);
                }
                // Any other failure is returned as the listing's error with no rows.
                return ListResult.Failed(fetched.Error);
            }
            // Rows accepts a bare array or an envelope with Records, Items or Data.
            return new ListResult(Rows(fetched.Data), null);
        }
    }

    /// <summary>
    /// Adds every tool in order: read tools through Read, the block catalogue directly, then all
    /// write tools through RegisterWrites.
    /// </summary>
    public static void Register(McpToolRegistry registry, UserActionRunner runner)
    {
        // Read tools.

        Read(registry, runner,
            name: "website_overview", title: "Website Studio overview",
            "Start here. Your access, pages and addresses, home page, navbars, footers, templates and live theme. Then website_describe_blocks before building.",
            action: "GET_DATA", McpSchema.Empty(),
            handler: Overview);

        // Registered directly because its handler only reads the catalogue from the arguments and
        // runs no action. It still names GET_DATA as its action and marks itself read-only and
        // idempotent.
        registry.Add(new McpTool
        {
            Name = "website_describe_blocks",
            Title = "Describe page blocks",
            Description = "Every block type, its defaults and style options. Start with summary=true, then request the types you will use. Read before creating or editing pages.",
            InputSchema = McpSchema.Object(new Dictionary<string, object>
            {
                ["types"] = McpSchema.Array("Only these block types, in full.", McpSchema.String("Block type."), maxItems: 30),
                ["summary"] = McpSchema.Boolean("One line per type, style option names and rules; no fields or defaults.")
            }, []),
            Action = Action("GET_DATA"),
            Annotations = new ToolAnnotations { ReadOnlyHint = true, DestructiveHint = false, IdempotentHint = true, OpenWorldHint = false },
            Handler = call => Task.FromResult(DescribeBlocks(call.Arguments))
        });

        // Page-reading tools.

        Read(registry, runner,
            name: "website_list_pages", title: "List pages",
            "The site's pages (admin) or your own pages (user), with publication state, settings and block counts.",
            action: "GET_RECORDS", McpSchema.Empty(),
            handler: async session =>
            {
                // Listing with a null collection means pages, mapped to the user action for users.
                var listed = await session.ListAll(null);
                // A listing error is returned whole. Otherwise each row becomes a PageSummary with
                // no blocks or variables.
                return listed.Error ?? McpResults.Data(listed.Rows.Select(PageSummary).ToArray());
            });

        // Adds the full block tree to the page summary, for website_edit_blocks to target by id.
        Read(registry, runner,
            name: "website_get_page", title: "Get page",
            "One page with its settings and all its blocks and ids, for website_edit_blocks.",
            action: "GET_RECORD_BY_ID", McpSchema.Object(new Dictionary<string, object>
            {
                ["page_id"] = PageId()
            }, ["page_id"]),
            handler: async session =>
            {
                // LoadPage enforces the mode and returns a null page whenever it returns an error.
                var loaded = await session.LoadPage(session.String("page_id"));
                var page = loaded.Page;
                // Checked after taking Page so the tuple is read once. The error path never
                // touches the null page.
                if (loaded.Error != null) return loaded.Error;
                var summary = PageSummary(page);
                // Variables and Blocks are added on top of the summary, so this result is a
                // superset of a website_list_pages entry.
                summary["Variables"] = WebsitePages.ParseObject(page["Variables"]);
                summary["Blocks"] = WebsitePages.ParseContent(page["Content"]);
                return McpResults.Data(summary);
            });

        // The handler is CheckPage, which tries the draft preview first and the published address
        // second.
        Read(registry, runner,
            name: "website_check_page", title: "Check a page",
            "What a page shows and what looks wrong, plus the draft or published page rendered for visitors and search engines. Use after building or changing a page.",
            action: "RENDER_PAGE_PREVIEW", McpSchema.Object(new Dictionary<string, object>
            {
                ["page_id"] = PageId(),
                ["include_html"] = McpSchema.Boolean("Also return rendered HTML, up to 40,000 characters.")
            }, ["page_id"]),
            handler: CheckPage);

        // Kept as a registered tool, but its handler ignores the arguments, runs no action and
        // always returns the same error text.
        Read(registry, runner,
            name: "website_preview_page", title: "Screenshot a page",
            "Browser screenshots are not available inside the Workspace component. Use website_check_page for rendered HTML and page diagnostics.",
            action: "RENDER_PAGE_PREVIEW", McpSchema.Object(new Dictionary<string, object>
            {
                ["page_id"] = PageId(),
                ["screens"] = McpSchema.Array("Requested widths.", McpSchema.Enum("Screen width.", "phone", "tablet", "desktop"), minItems: 1, maxItems: 3)
            }, ["page_id"]),
            handler: _ => Task.FromResult(McpResults.Text("Screenshots aren't available in the Workspace MCP component because it has no browser renderer. Use website_check_page instead.", true)));

        // RenderPage runs RENDER_SITE_PAGE without any mode check in this code.
        Read(registry, runner,
            name: "website_render_page", title: "Render a published address",
            "The published page at an address as search engines and visitors without scripts get it, optionally including HTML.",
            action: "RENDER_SITE_PAGE",
            McpSchema.Object(new Dictionary<string, object>
            {
                ["path"] = McpSchema.String("Published address, starting with /.", minLength: 1, maxLength: 500, pattern: "^/"),
                ["include_html"] = McpSchema.Boolean("Also return rendered HTML, up to 40,000 characters.")
            }, ["path"]),
            handler: RenderPage);

        // Shared parts and settings.

        Read(registry, runner,
            name: "website_list_parts", title: "List site parts",
            "Navbars, footers, menus, forms or page templates, with their ids.",
            action: "GET_RECORDS", McpSchema.Object(new Dictionary<string, object>
            {
                ["kind"] = Kind()
            }, ["kind"]),
            handler: async session =>
            {
                // Parts[kind] expects one of the keys offered by Kind()'s enum. Any other value
                // throws KeyNotFoundException.
                var kind = session.String("kind");
                // Goes through Shared, so users can list parts even though they cannot change
                // them.
                var listed = await session.ListAll(Parts[kind].Collection);
                if (listed.Error != null) return listed.Error;
                return McpResults.Data(listed.Rows.Select(row =>
                {
                    var summary = Named(row);
                    // A Blocks count is added only when the trimmed Content starts with '['. HTML
                    // parts get no count. The count is of every item WebsitePages.Walk yields over
                    // the parsed blocks.
                    if (WebsitePages.Text(row["Content"]).Trim().StartsWith('[')) summary["Blocks"] = WebsitePages.Walk(WebsitePages.ParseContent(row["Content"])).Count();
                    var description = Description(row);
                    // Blank descriptions are left out rather than sent as empty strings.
                    if (!string.IsNullOrEmpty(description)) summary["Description"] = description;
                    return summary;
                }).ToArray());
            });

        // GetPart returns parsed blocks or, for non-block content, the raw HTML.
        Read(registry, runner,
            name: "website_get_part", title: "Get a site part",
            "One navbar, footer, menu, form or template with its blocks, or HTML for older parts.",
            action: "GET_RECORD_BY_ID", McpSchema.Object(new Dictionary<string, object>
            {
                ["kind"] = Kind(),
                ["part_id"] = PartRef()
            }, ["kind", "part_id"]),
            handler: GetPart);

        // ListThemes refuses users before reading either the library or the live theme.
        Read(registry, runner,
            name: "website_list_themes", title: "List themes",
            "Themes in the site's library (admins), including the live theme and settings values. Install new themes in Website Studio.",
            action: "GET_SITE_THEME", McpSchema.Empty(), ListThemes);

        // GetTheme refuses users and then reads the theme row directly.
        Read(registry, runner,
            name: "website_get_theme", title: "Get a theme's settings",
            "A library theme's settings schema and current values (admins).",
            action: "GET_RECORD_BY_ID", McpSchema.Object(new Dictionary<string, object>
            {
                ["theme_id"] = ThemeRef()
            }, ["theme_id"]),
            handler: GetTheme);

        // Runs GET_BRANDING straight through Run, with no EnsureMode or AdminOnly step in this
        // code.
        Read(registry, runner,
            name: "website_get_branding", title: "Get branding and access",
            "The site's brand and visitor sign-in, sign-up, guest home and login page settings.",
            action: "GET_BRANDING", McpSchema.Empty(),
            handler: async session => session.Result(await session.Run("GET_BRANDING")));

        // AdminOnly returns the refusal for users or callers without access. Otherwise it returns
        // null and the tracking read runs.
        Read(registry, runner,
            name: "website_get_tracking", title: "Get tags and consent",
            "The site's analytics and marketing tags and cookie banner settings (admins).",
            action: "GET_TRACKING", McpSchema.Empty(), async session => await session.AdminOnly() ?? session.Result(await session.Run("GET_TRACKING")));

        // Writes.

        RegisterWrites(registry, runner);
    }

    /// <summary>What this account can do in Website Studio, and what's where.</summary>
    private static async Task<CallToolResult> Overview(WebsiteSession session)
    {
        // Resolved first so refusals return before anything else, and so session.User is set
        // before the role read below is chosen.
        var refused = await session.EnsureMode();
        if (refused != null) return refused;

        // The four listings and the live-theme read are started without awaiting, so they run
        // together. All of them share the session's cached mode task.
        var pages = session.ListAll(null);
        var navbars = session.ListAll(Parts["navbar"].Collection);
        var footers = session.ListAll(Parts["footer"].Collection);
        var templates = session.ListAll(Parts["template"].Collection);
        var theme = session.Run("GET_SITE_THEME");
        // Page roles are read only for administrators, from the Settings collection with an empty
        // Parameters array.
        var home = session.User ? null : session.Run("GET_RECORDS_BY_CONDITIONS", new Dictionary<string, object>
        {
            ["Collection"] = Settings,
            ["Parameters"] = new JsonArray()
        });

        // home is left out of WhenAll because it may be null. It is awaited on its own below.
        await Task.WhenAll(pages, navbars, footers, templates, theme);
        var pageList = await pages;
        // Only a failed page listing fails the overview. Failed part listings turn into empty
        // arrays through NamedRows.
        if (pageList.Error != null) return pageList.Error;

        if (home != null) await home;
        // CanEdit is true only when the prefixed INSERT_RECORD action is installed and the
        // request's scope covers it. It is independent of admin or user mode, which Access
        // reports.
        var result = new Dictionary<string, object>
        {
            ["Access"] = session.User ? "USER (your own pages; parts, themes and settings are read-only)" : "ADMIN",
            ["CanEdit"] = session.Context.InstalledActions.Contains(Action("INSERT_RECORD")) && McpRequestContext.HasActionScope(session.Context, Action("INSERT_RECORD")),
            ["Pages"] = pageList.Rows.Select(PageSummary).ToArray(),
            ["Navbars"] = NamedRows(await navbars),
            ["Footers"] = NamedRows(await footers),
            ["Templates"] = NamedRows(await templates)
        };

        var homeResult = home == null ? new ActionResponse(null, null, null) : await home;
        // PageRoles is added only when the role read succeeded. Rows with no Page are dropped, and
        // each kept row becomes { Role: Name, Page }.
        if (homeResult.Success) result["PageRoles"] = Rows(homeResult.Data).Where(row => row["Page"] != null)
            .Select(row => new { Role = row["Name"]?.DeepClone(), Page = row["Page"]?.DeepClone() }).ToArray();

        // LiveTheme carries only Code, Name and Values. It is null when the read failed or its
        // data wasn't a JSON object.
        var liveResult = await theme;
        if (liveResult.Success && Node(liveResult.Data) is JsonObject live)
            result["LiveTheme"] = new { Code = live["Code"]?.DeepClone(), Name = live["Name"]?.DeepClone(), Values = live["Values"]?.DeepClone() };
        else result["LiveTheme"] = null;
        return McpResults.Data(result);
    }

    /// <summary>The block catalogue, all of it or just the types asked for.</summary>
    private static CallToolResult DescribeBlocks(JsonElement arguments)
    {
        // types must be a JSON array. Anything else means no filter, and null items become empty
        // strings.
        var wanted = arguments.TryGetProperty("types", out var types) && types.ValueKind == JsonValueKind.Array
            ? types.EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToArray()
            : [];
        // summary=true only applies when no types were given. With types, their full entries come
        // back whatever summary says.
        if (McpArgs.Bool(arguments, "summary") && wanted.Length == 0)
        {
            // One string per visible block: a block with type X, label Y and description Z reads
            // "X: Y — Z", and the dash part is dropped when the description is empty.
            return McpResults.Data(new
            {
                Blocks = WebsiteCatalogue.Blocks.OfType<JsonObject>().Where(Visible)
                    .Select(block => $"{WebsitePages.Text(block["type"])}: {WebsitePages.Text(block["label"])}{(string.IsNullOrEmpty(WebsitePages.Text(block["description"])) ? string.Empty : " — " + WebsitePages.Text(block["description"]))}").ToArray(),
                StyleOptions = WebsiteCatalogue.Style.Select(item => item.Key).ToArray(),
                Next = "Call again with types: [...] for the fields and defaults of the blocks you will use."
            });
        }
        // With types, the filter is an exact, case-sensitive match that ignores the hidden flag,
        // so hidden types can still be asked for by name. Without types, only Visible entries are
        // returned. The closing Types list always names every catalogue type, and the empty
        // page-font key is renamed so it shows up as the system default.
        return McpResults.Data(new
        {
            Blocks = WebsiteCatalogue.Blocks.OfType<JsonObject>()
                .Where(block => wanted.Length > 0 ? wanted.Contains(WebsitePages.Text(block["type"])) : Visible(block))
                .Select(block => new Dictionary<string, object>
                {
                    ["type"] = block["type"]?.DeepClone(),
                    ["storedAs"] = block["storedAs"]?.DeepClone(),
                    ["about"] = WebsitePages.Text(block["label"]) + ": " + WebsitePages.Text(block["description"]),
                    ["data"] = block["data"]?.DeepClone(),
                    ["fields"] = block["fields"]?.DeepClone(),
                    ["style"] = block["style"]?.DeepClone()
                }).ToArray(),
            Style = WebsiteCatalogue.Style,
            Rules = new
            {
                block = "{ type, data, style?, layout? }. id is made for you (keep ids when editing). Omitted fields start with catalogue defaults.",
                shared = "Every block's data also takes Name, Locked, Hidden, AriaLabel, Role, AnchorId and Stick / StickTop; style takes hideOn and tablet / mobile overrides.",
                row = "Row holds 1–6 columns (Grid up to 24 cells), each { width, blocks: [...] }. Rows nest at most 6 deep. Card, Grid, FlexBox and Container are stored as Row.",
                text = "Html, Heading, Subtext and similar fields hold simple HTML. Scripts and event handlers are removed when shown.",
                images = "Image Url, Hero Image and style bgImage take an https address; website_add_image uploads a public picture.",
                links = "Url fields take a page address, full https address, mailto: or tel:.",
                colours = "#RRGGBB, or a theme variable such as var(--primary).",
                freeLayout = "On layout 'free' pages each top-level block has layout { x, y, w, h } in px on a 1200px-wide page.",
                page = "Pages have Name, Slug, Description, navbar and footer, and are drafts until published."
            },
            PageFonts = WebsiteCatalogue.PageFonts.ToDictionary(item => item.Key.Length == 0 ? "(empty: system default)" : item.Key, item => item.Value?.DeepClone()),
            Types = WebsiteCatalogue.Blocks.OfType<JsonObject>().Select(block => WebsitePages.Text(block["type"])).ToArray()
        });
    }

    private static async Task<CallToolResult> CheckPage(WebsiteSession session)
    {
        // The same id is used for loading, previewing and the version check, so all three describe
        // one page.
        var id = session.String("page_id");
        // LoadPage confirms the caller can open the page before any rendering is attempted.
        var (page, error) = await session.LoadPage(id);
        if (error != null) return error;

        var summary = PageSummary(page);
        // The report always has the summary and the block outline, even when rendering fails
        // below.
        var report = new Dictionary<string, object>
        {
            ["Page"] = summary,
            ["Outline"] = WebsitePages.Outline(WebsitePages.ParseContent(page["Content"]))
        };

        // The draft preview goes through Run with the page id, not PageAction, so no _USER_
        // mapping applies to it.
        var rendered = await session.Run("RENDER_PAGE_PREVIEW", new { PageId = id });
        if (rendered.Success)
        {
            // A preview reply supplies Status and Html. Rendered defaults the status to 200 when
            // it is missing.
            var body = WebsitePages.AsObject(Node(rendered.Data));
            var html = WebsitePages.Text(body["Html"]);
            report["Rendered"] = Rendered(body["Status"], html, session.Bool("include_html"));
        }
        else if (summary["Published"] is true && summary["Address"] is string address)
        {
            // Only reached when the preview failed and the summary says published with an Address.
            // The live address is rendered instead.
            var live = await session.Run("RENDER_SITE_PAGE", new { Path = address });
            var body = Node(live.Data);
            // The live reply may be an object with Content and StatusCode or a bare value, which
            // is then used as the HTML.
            var html = body is JsonObject bodyObject ? WebsitePages.Text(bodyObject["Content"]) : WebsitePages.Text(body);
            // A failed live render leaves a plain message in Rendered rather than failing the
            // whole check.
            report["Rendered"] = live.Success ? Rendered(WebsitePages.AsObject(body)["StatusCode"], html, session.Bool("include_html")) : "The rendered page couldn't be read.";
        }
        else
        {
            // Neither the preview nor a published address was usable, so only this note explains
            // the missing render.
            report["Rendered"] = "Not rendered: this site's Website Studio can't preview drafts yet. Publish the page to see it as visitors do.";
        }

        // A failed GET_PAGE_VERSIONS adds nothing. The Draft note appears only when
        // HasUnpublishedChanges is truthy.
        var versions = await session.Run("GET_PAGE_VERSIONS", new { PageId = id });
        if (versions.Success && Truthy(WebsitePages.AsObject(Node(versions.Data))["HasUnpublishedChanges"]))
        {
            report["Draft"] = "This published page has changes that aren't live yet; website_publish_page puts them live.";
        }
        return McpResults.Data(report);
    }

    private static async Task<CallToolResult> RenderPage(WebsiteSession session)
    {
        var path = session.String("path");
        // No mode check here: the path is rendered for any caller the action itself accepts.
        var rendered = await session.Run("RENDER_SITE_PAGE", new { Path = path });
        if (!rendered.Success) return rendered.Error;
        var node = Node(rendered.Data);
        // Content of an object reply, or the reply itself when it is a bare value.
        var html = node is JsonObject page ? WebsitePages.Text(page["Content"]) : WebsitePages.Text(node);
        // A missing StatusCode makes Rendered report 200.
        var output = Rendered(WebsitePages.AsObject(node)["StatusCode"], html, session.Bool("include_html"));
        // The requested path is echoed, since the rendered output doesn't carry it.
        output["Path"] = path;
        return McpResults.Data(output);
    }

    private static async Task<CallToolResult> GetPart(WebsiteSession session)
    {
        var kind = session.String("kind");
        var id = session.String("part_id");
        // Shared with a GET_ action, so users can read a part. Admins use GET_RECORD_BY_ID on the
        // part's collection.
        var fetched = await session.Shared("GET_RECORD_BY_ID", Parts[kind].Collection, new Dictionary<string, object> { ["Id"] = id });
        if (!fetched.Success) return fetched.Error;
        var row = Row(fetched.Data);
        // The Label names the kind in the message, e.g. kind template gives "No page template with
        // id …".
        if (row == null) return McpResults.Text($"No {Parts[kind].Label} with id {id}.", true);

        var output = Named(row);
        var description = Description(row);
        if (!string.IsNullOrEmpty(description)) output["Description"] = description;
        // Variables are parsed only when the row has them, so HTML parts without variables omit
        // the key.
        if (row["Variables"] != null) output["Variables"] = WebsitePages.ParseObject(row["Variables"]);
        var content = WebsitePages.Text(row["Content"]).Trim();
        // Trimmed content that is empty or starts with '[' is parsed into Blocks. Anything else is
        // returned verbatim as Html.
        if (content.StartsWith('[') || content.Length == 0) output["Blocks"] = WebsitePages.ParseContent(content);
        else output["Html"] = content;
        return McpResults.Data(output);
    }

    /// <summary>The site's theme library and which theme is live.</summary>
    private static async Task<CallToolResult> ListThemes(WebsiteSession session)
    {
        // Users are refused before either read starts.
        var refused = await session.AdminOnly();
        if (refused != null) return refused;
        // The library listing and the live theme read run together.
        var libraryTask = session.ListAll(Themes);
        var liveTask = session.Run("GET_SITE_THEME");
        await Task.WhenAll(libraryTask, liveTask);
        var library = await libraryTask;
        // Only a library failure fails the call. A failed live read just makes Live null.
        if (library.Error != null) return library.Error;
        // Reading Result doesn't block, because WhenAll has already finished both tasks.
        var live = liveTask.Result.Success ? Node(liveTask.Result.Data) as JsonObject : null;
        return McpResults.Data(new
        {
            Live = live == null ? null : new { Code = live["Code"]?.DeepClone(), Name = live["Name"]?.DeepClone() },
            Themes = library.Rows.Select(row => new
            {
                Id = row["Id"]?.DeepClone(),
                Code = row["Code"]?.DeepClone(),
                Name = row["Name"]?.DeepClone(),
                Version = row["Version"]?.DeepClone(),
                Live = Truthy(row["IsActive"]),
                Values = WebsitePages.ParseObject(row["Values"])
            }).ToArray()
        });
    }

    private static async Task<CallToolResult> GetTheme(WebsiteSession session)
    {
        var refused = await session.AdminOnly();
        if (refused != null) return refused;
        var id = session.String("theme_id");
        // Run is used directly with Themes as the collection. Users were already excluded above,
        // so no _USER_ mapping is needed.
        var fetched = await session.Run("GET_RECORD_BY_ID", new Dictionary<string, object> { ["Collection"] = Themes, ["Id"] = id });
        if (!fetched.Success) return fetched.Error;
        var row = Row(fetched.Data);
        // An empty reply, or one whose data isn't an object, gives the not-found text.
        if (row == null) return McpResults.Text($"No theme with id {id}.", true);
        return McpResults.Data(new
        {
            Id = row["Id"]?.DeepClone(),
            Code = row["Code"]?.DeepClone(),
            Name = row["Name"]?.DeepClone(),
            Version = row["Version"]?.DeepClone(),
            Live = Truthy(row["IsActive"]),
            Settings = WebsitePages.ParseObject(row["Settings"]),
            Values = WebsitePages.ParseObject(row["Values"])
        });
    }

    /// <summary>
    /// A rendered document as numbers and a plain outline, not as pasted HTML. The markup goes back
    /// only when asked for.
    /// </summary>
    private static Dictionary<string, object> Rendered(JsonNode status, string html, bool includeHtml)
    {
        // The action's status is copied as it came, or 200 when there is none.
        var result = new Dictionary<string, object> { ["Status"] = status?.DeepClone() ?? 200 };
        // Each entry from WebsitePages.HtmlOutline is copied in under its own key, next to Status.
        foreach (var entry in WebsitePages.HtmlOutline(html)) result[entry.Key] = entry.Value;
        // Markup is cut to its first 40,000 characters, e.g. a 50,000-character page returns
        // characters 0 to 39,999.
        if (includeHtml) result["Html"] = html.Length > 40000 ? html[..40000] : html;
        return result;
    }

    private static Dictionary<string, object> PageSummary(JsonObject page)
    {
        // Variables holds most page settings as parsed JSON. Layout, navbar, footer, theme and
        // route all come from it.
        var vars = WebsitePages.ParseObject(page["Variables"]);
        var slug = WebsitePages.Text(page["Slug"]);
        // Published is the inverse of Truthy(IsDraft), so a missing or unrecognised IsDraft reads
        // as published. Layout falls back to stack when Variables has none.
        var output = new Dictionary<string, object>
        {
            ["Id"] = page["Id"]?.DeepClone(),
            ["Name"] = page["Name"]?.DeepClone(),
            ["Slug"] = page["Slug"]?.DeepClone(),
            ["Published"] = !Truthy(page["IsDraft"]),
            ["ShowInSearch"] = Truthy(page["ShowInSearchEngine"]),
            ["Layout"] = vars["layout"]?.DeepClone() ?? "stack",
            ["Blocks"] = WebsitePages.Walk(WebsitePages.ParseContent(page["Content"])).Count()
        };
        // Address prefers the route variable. Otherwise it is "/" plus the slug, e.g. slug
        // about-us gives /about-us. With neither, there is no Address key, and CheckPage then
        // skips the live render.
        var route = WebsitePages.Text(vars["route"]);
        if (route.Length > 0) output["Address"] = route;
        else if (slug.Length > 0) output["Address"] = "/" + slug;
        // Add skips values whose text is empty, so unset settings don't appear as blank keys.
        Add(output, "Description", page["Description"]);
        Add(output, "Navbar", vars["navbar"]);
        Add(output, "Footer", vars["footer"]);
        Add(output, "Theme", vars["theme"]);
        Add(output, "ThemePage", vars["themePage"]);
        // SignInRequired appears only for a JSON true. A string "true" or a 1 that Truthy would
        // accept is not reported here.
        if (vars["signInRequired"]?.GetValueKind() == JsonValueKind.True) output["SignInRequired"] = true;
        // LastUpdatedOn is preferred and UpdatedOn is the fallback, whichever the stored row uses.
        var changed = page["LastUpdatedOn"] ?? page["UpdatedOn"];
        if (changed != null) output["LastUpdatedOn"] = changed.DeepClone();
        return output;
    }

    private static Dictionary<string, object> Named(JsonObject row)
    {
        // Listings show only Id and Name, copied so the result doesn't share nodes with the
        // fetched row.
        return new Dictionary<string, object> { ["Id"] = row["Id"]?.DeepClone(), ["Name"] = row["Name"]?.DeepClone() };
    }

    private static object[] NamedRows(ListResult result)
    {
        // A failed listing becomes an empty array, so Overview still returns the rest.
        return result.Error == null ? result.Rows.Select(Named).ToArray() : [];
    }

    /// <summary>
    /// Used by listings and GetPart, which both leave out an empty description.
    /// </summary>
    private static string Description(JsonObject row) { return WebsitePages.Text(row["Description"]); }

    /// <summary>Copy a value into a result when it isn't blank.</summary>
    private static void Add(Dictionary<string, object> output, string name, JsonNode value)
    {
        // Both a null node and one whose text is empty are skipped.
        if (value != null && WebsitePages.Text(value).Length > 0) output[name] = value.DeepClone();
    }

    /// <summary>JSON true, 1 and "true" all count: the app writes these toggles every way.</summary>
    private static bool Truthy(JsonNode value)
    {
        // JSON true, the string "true", the text "1" and the integer 1 all count. false, 0 and 2
        // do not, and null gives false.
        return value?.GetValueKind() == JsonValueKind.True
            || WebsitePages.Text(value) is "true" or "1"
            || value is JsonValue json && json.TryGetValue<int>(out var number) && number == 1;
    }

    /// <summary>Whether a catalogue entry is listed: not flagged hidden, or the Row block.</summary>
    private static bool Visible(JsonObject block) { return block["hidden"]?.GetValueKind() != JsonValueKind.True || WebsitePages.Text(block["type"]) == "Row"; }

    /// <summary>A single stored row from whatever shape the backend returned it in.</summary>
    private static JsonObject Row(object data)
    {
        // Node reparses or clones the data, so the row returned here can be read without touching
        // the runner's object.
        var node = Node(data);
        // From an array only the first item is used, and only when it is an object.
        if (node is JsonArray array) return array.FirstOrDefault() as JsonObject;
        return node as JsonObject;
    }

    /// <summary>The rows in an action's data, wherever the endpoint put them.</summary>
    private static List<JsonObject> Rows(object data) { return Rows(Node(data)); }

    /// <summary>The rows in an action's data, wherever the endpoint put them.</summary>
    private static List<JsonObject> Rows(JsonNode data)
    {
        // Non-object items in a bare array are dropped.
        if (data is JsonArray array) return array.OfType<JsonObject>().ToList();
        if (data is JsonObject envelope)
        {
            // Keys are tried in this order and the first array found wins, e.g. an envelope with
            // both Records and Data uses Records.
            foreach (var key in new[] { "Records", "Items", "Data" })
            {
                if (envelope[key] is JsonArray nested) return nested.OfType<JsonObject>().ToList();
            }
        }
        // Anything else, including null, gives an empty list rather than an error.
        return [];
    }

    /// <summary>The Id an endpoint returned for a new record, from any of its wrappings.</summary>
    private static string IdOf(object data)
    {
        // An object reply gives its Id text. A bare value gives its own text, and an empty text
        // gives null.
        var node = Node(data);
        if (node is JsonObject record) return WebsitePages.Text(record["Id"]);
        var scalar = WebsitePages.Text(node);
        return string.IsNullOrEmpty(scalar) ? null : scalar;
    }

    /// <summary>
    /// Normalises whatever the runner returned into a JsonNode the caller may change. JsonNodes are
    /// deep-cloned, JsonElements reparsed from raw text, other objects serialised with
    /// McpSchema.Options, and null stays null.
    /// </summary>
    private static JsonNode Node(object value)
    {
        if (value == null) return null;
        if (value is JsonNode node) return node.DeepClone();
        if (value is JsonElement element) return JsonNode.Parse(element.GetRawText());
        return JsonSerializer.SerializeToNode(value, value.GetType(), McpSchema.Options);
    }

    /// <summary>Registers a read-only tool over one Website Studio action.</summary>
    private static void Read(McpToolRegistry registry, UserActionRunner runner, string name, string title, string description, string action, JsonElement schema, Func<WebsiteSession, Task<CallToolResult>> handler)
    {
        // Read tools are registered read-only, non-destructive, with no bucket and a write limit
        // of 0. Each call builds a new WebsiteSession, so the mode is worked out per call.
        registry.Add(McpToolRegistry.Tool(name, title, description, Action(action), schema,
             call => handler(new WebsiteSession(call, runner)), readOnly: true, destructive: false, bucket: null, writeLimit: 0));
    }

    private static void RegisterWrites(McpToolRegistry registry, UserActionRunner runner)
    {
        // Pages.

        var pageSettings = PageSettings();
        // The create schema adds name, slug, blocks, template_id and published to the shared
        // settings. Only name is required.
        pageSettings["name"] = McpSchema.String("Page name.", minLength: 1, maxLength: 200);
        pageSettings["slug"] = Slug();
        pageSettings["blocks"] = Blocks();
        pageSettings["template_id"] = McpSchema.String("Start from this template's blocks (website_list_parts kind template).");
        pageSettings["published"] = McpSchema.Boolean("Publish at once (default false).");
        registry.Add(Write(runner, "website_create_page", "Create a page",
            "Creates a draft page from blocks or a template, optionally publishing it. Names and slugs are unique. Check it, then publish when ready.",
            action: "INSERT_RECORD", McpSchema.Object(pageSettings, ["name"]),
            handler: CreatePage));

        // The update schema has the same settings plus page_id, which is its only required field,
        // so any omitted setting is left as stored.
        var changed = PageSettings();
        changed["page_id"] = PageId();
        changed["name"] = McpSchema.String("Page name.", minLength: 1, maxLength: 200);
        changed["slug"] = Slug();
        changed["blocks"] = Blocks();
        registry.Add(Write(runner, "website_update_page", "Update a page",
            "Changes page settings and optionally replaces all blocks. Omitted settings stay unchanged. Changes to a published page remain draft until publishing.",
            action: "UPDATE_RECORD", McpSchema.Object(changed, ["page_id"]),
            handler: UpdatePage));

        // Used as the operation schema's description. It lists, per op, which other fields it
        // reads.
        const string Operation = "add { block, before?/after?/into? }; update { id, data?, style? }; replace { id, block }; remove { id }; move { id, before?/after?/into? }; patch { id, field?, find, replace, all? }.";

        // Column indexes run from 0 to 23, matching the 24 cells a Grid row can hold.
        var into = McpSchema.RawObject("Put at the end of a Row column.", new Dictionary<string, object>
        {
            ["row_id"] = McpSchema.String("Row block id."),
            ["column"] = McpSchema.Integer("Column index, from 0.", 0, 23)
        }, ["row_id", "column"]);
        // Only op is required here. Which other fields each op needs is checked by
        // WebsitePages.ApplyOps.
        var operation = McpSchema.RawObject(Operation, new Dictionary<string, object>
        {
            ["op"] = McpSchema.Enum("Operation.", "add", "update", "replace", "remove", "move", "patch"),
            ["id"] = McpSchema.String("Existing block id."),
            ["block"] = McpSchema.RawObject("Block to add or replace."),
            ["data"] = McpSchema.RawObject("Data fields to merge."),
            ["style"] = McpSchema.RawObject("Style fields to merge; null removes a key."),
            ["before"] = McpSchema.String("Place before this block id."),
            ["after"] = McpSchema.String("Place after this block id."),
            ["into"] = into,
            ["field"] = McpSchema.String("Text field to patch (default Html).", maxLength: 40),
            ["find"] = McpSchema.String("Exact text to find.", minLength: 1, maxLength: 20000),
            ["replace"] = McpSchema.String("Replacement text.", maxLength: 200000),
            ["all"] = McpSchema.Boolean("Replace every match.")
        }, ["op"]);

        // EditBlocks applies every operation to an in-memory copy and saves only when all succeed.
        registry.Add(Write(runner, "website_edit_blocks", "Edit a page's blocks",
            "Adds, updates, replaces, moves, removes or patches blocks in order. If any operation fails, nothing is saved.",
            action: "UPDATE_RECORD",
            McpSchema.Object(new Dictionary<string, object>
            {
                ["page_id"] = PageId(),
                ["operations"] = McpSchema.Array("One to 50 operations.", operation, minItems: 1, maxItems: 50)
            }, ["page_id", "operations"]), handler: EditBlocks));

        registry.Add(Write(runner, "website_publish_page", "Publish or unpublish a page",
            "published=true puts the page and draft changes live; false takes it off the site. Check it first.",
            action: "UPDATE_RECORD", McpSchema.Object(new Dictionary<string, object>
                {
                    ["page_id"] = PageId(),
                    ["published"] = McpSchema.Boolean("Whether the page is live.")
                }, ["page_id", "published"]),
            handler: async session =>
            {
                // Publishing sets IsDraft to the inverse of published through PageAction. The
                // reply echoes the requested state rather than reading the page back.
                var id = session.String("page_id");
                // Bool falls back to false, so an omitted published value would mean taking the
                // page off the site.
                var published = session.Bool("published");
                return (await session.PageAction("UPDATE_RECORD", new Dictionary<string, object> { ["Id"] = id, ["Data"] = new { IsDraft = !published } })).Error
                    ?? McpResults.Data(new { Id = id, Published = published });
            }));

        registry.Add(Write(runner, "website_delete_page", "Delete a page",
            "Deletes a page for good. Name it to the user and pass confirm=true only after they agree.",
            action: "DELETE_RECORD", McpSchema.Object(new Dictionary<string, object>
                {
                    ["page_id"] = PageId(),
                    ["confirm"] = McpSchema.Boolean("True after the user agreed.")
                }, ["page_id"]),
            handler: async session =>
            {
                // Without confirm=true nothing is read or sent. The caller gets an error text
                // asking for the user's agreement.
                if (!session.Bool("confirm")) return McpResults.Text("Not deleted. Name the page to the user, and call again with confirm=true once they agree.", true);
                var id = session.String("page_id");
                // Goes through PageAction, so a user deletes through DELETE_USER_RECORD.
                return (await session.PageAction("DELETE_RECORD", new Dictionary<string, object> { ["Id"] = id })).Error
                    ?? McpResults.Data(new { Id = id, Deleted = true });
            },
            destructive: true));

        // SetPageRole is admin-only and either updates the role's settings record or creates one.
        registry.Add(Write(runner, "website_set_page_role", "Set the home page (or another role)",
            "Makes a page the site's home, blog, privacy policy or terms page (admins). Publish the page for visitors to see it.",
            action: "UPDATE_RECORD", McpSchema.Object(new Dictionary<string, object>
                {
                    ["role"] = McpSchema.Enum("Page role.", "home", "blog", "policy", "terms"),
                    ["page_id"] = PageId()
                }, ["role", "page_id"]),
            handler: SetPageRole));

        // Navbars, footers, menus, forms and page templates.

        registry.Add(Write(runner, "website_save_part", "Create or change a site part",
            "Creates or changes a navbar, footer, menu, form or page template (admins), using blocks or HTML.",
            action: "INSERT_RECORD", McpSchema.Object(new Dictionary<string, object>
            {
                ["kind"] = Kind(),
                ["part_id"] = PartRef(),
                ["name"] = McpSchema.String("Required when creating.", minLength: 1, maxLength: 200),
                ["description"] = McpSchema.String("Description.", maxLength: 500),
                ["blocks"] = Blocks(),
                ["html"] = McpSchema.String("HTML instead of blocks.", maxLength: 100000)
            }, ["kind"]), handler: SavePart));

        // Deletes through Shared, which refuses users because the action isn't a GET_.
        registry.Add(Write(runner, "website_delete_part", "Delete a site part",
            "Deletes a navbar, footer, menu, form or template (admins). Name it and pass confirm=true after the user agrees.",
            action: "DELETE_RECORD", McpSchema.Object(new Dictionary<string, object>
            {
                ["kind"] = Kind(),
                ["part_id"] = PartRef(),
                ["confirm"] = McpSchema.Boolean("True after the user agreed.")
            }, ["kind", "part_id"]),
            handler: async session =>
            {
                // Checked before kind and part_id are read, so an unconfirmed call sends nothing.
                if (!session.Bool("confirm")) return McpResults.Text("Not deleted. Name it to the user, and call again with confirm=true once they agree.", true);
                var kind = session.String("kind");
                var id = session.String("part_id");
                // The kind must be one of the Parts keys, as for every part tool.
                return (await session.Shared("DELETE_RECORD", Parts[kind].Collection, new Dictionary<string, object> { ["Id"] = id })).Error
                    ?? McpResults.Data(new { Kind = kind, Id = id, Deleted = true });
            },
            destructive: true));

        // Media.

        registry.Add(McpToolRegistry.Tool("website_add_image", "Add a picture for the site",
            "Uploads a public https URL or base64 picture to the Media library and returns its public Url for page blocks.",
            "HWS_PROVIDER_MEDIA_UPLOAD_MEDIA",
            McpSchema.Object(new Dictionary<string, object>
            {
                ["file_name"] = McpSchema.String("File name with extension, e.g. team.jpg.", minLength: 1, maxLength: 200),
                ["url"] = McpSchema.String("Public https image URL.", maxLength: 2000, pattern: "^https://"),
                ["content_base64"] = McpSchema.String("Base64 image bytes.", maxLength: 36000000),
                ["content_type"] = McpSchema.String("Image MIME type.", maxLength: 100),
                ["title"] = McpSchema.String("Media title.", maxLength: 200)
            }, ["file_name"]),
            call => AddImage(new WebsiteSession(call, runner)), readOnly: false, destructive: false,
            bucket: WriteBucket, writeLimit: 60));

        // Themes.

        registry.Add(Write(runner, "website_publish_theme", "Make a theme live",
            "Makes a library theme live with its pages, navbar and footer (admins).",
            action: "PUBLISH_THEME", McpSchema.Object(new Dictionary<string, object>
                {
                    ["theme_id"] = ThemeRef()
                }, ["theme_id"]),
            handler: async session =>
            {
                // AdminOnly runs before the theme id is read.
                var refused = await session.AdminOnly();
                if (refused != null) return refused;
                var id = session.String("theme_id");
                var published = await session.Run("PUBLISH_THEME", new { ThemeId = id });
                // When PUBLISH_THEME returns no data, a small { ThemeId, Live = true } object is
                // returned instead.
                return published.Error ?? McpResults.Data(published.Data ?? new { ThemeId = id, Live = true });
            }));

        registry.Add(Write(runner, "website_unpublish_theme", "Take the site offline",
            "Takes the live theme offline (admins). Tell the user and pass confirm=true after they agree.",
            action: "UNPUBLISH_THEME", McpSchema.Object(new Dictionary<string, object>
            {
                ["theme_id"] = ThemeRef(),
                ["confirm"] = McpSchema.Boolean("True after the user agreed.")
            }, ["theme_id"]),
            handler: async session =>
            {
                // The confirm check comes before AdminOnly, so an unconfirmed call from a user
                // gets the confirm text rather than the refusal.
                if (!session.Bool("confirm")) return McpResults.Text("Not changed. Tell the user the site will go offline, and call again with confirm=true once they agree.", true);
                var refused = await session.AdminOnly();
                if (refused != null) return refused;
                var id = session.String("theme_id");
                var removed = await session.Run("UNPUBLISH_THEME", new { ThemeId = id });
                return removed.Error ?? McpResults.Data(new { ThemeId = id, Live = false });
            },
            destructive: true));

        registry.Add(Write(runner, "website_rename_theme", "Rename a theme",
            "Renames a library theme (admins).",
            action: "RENAME_THEME", McpSchema.Object(new Dictionary<string, object>
            {
                ["theme_id"] = ThemeRef(),
                ["name"] = McpSchema.String("New name.", minLength: 1, maxLength: 120)
            }, ["theme_id", "name"]),
            handler: async session =>
            {
                // Renaming is admin-only.
                var refused = await session.AdminOnly();
                if (refused != null) return refused;
                var id = session.String("theme_id");
                // Read with a 120-character limit, matching the schema rather than the default of
                // 128.
                var name = session.String("name", maxLength: 120);
                return (await session.Run("RENAME_THEME", new { ThemeId = id, Name = name })).Error ?? McpResults.Data(new { ThemeId = id, Name = name });
            }));

        registry.Add(Write(runner, "website_duplicate_theme", "Duplicate a theme",
            "Copies a library theme with its pages, navbar and footer (admins).",
            action: "DUPLICATE_THEME", McpSchema.Object(new Dictionary<string, object>
            {
                ["theme_id"] = ThemeRef(),
                ["name"] = McpSchema.String("Optional new name.", minLength: 1, maxLength: 120)
            }, ["theme_id"]),
            handler: async session =>
            {
                var refused = await session.AdminOnly();
                if (refused != null) return refused;
                var id = session.String("theme_id");
                // Optional. An empty name is sent as a null Name.
                var name = session.String("name", required: false, maxLength: 120);
                // The action's own reply is returned, so the new theme's details come from
                // DUPLICATE_THEME.
                return session.Result(await session.Run("DUPLICATE_THEME", new Dictionary<string, object> { ["ThemeId"] = id, ["Name"] = name.Length > 0 ? name : null }));
            }));

        registry.Add(Write(runner, "website_delete_theme", "Delete a theme",
            "Deletes a non-live library theme and its pages (admins). Name it and pass confirm=true after the user agrees.",
            action: "DELETE_THEME", McpSchema.Object(new Dictionary<string, object>
            {
                ["theme_id"] = ThemeRef(),
                ["confirm"] = McpSchema.Boolean("True after the user agreed.")
            }, ["theme_id"]),
            handler: async session =>
            {
                // Confirmation first, then AdminOnly, then the delete.
                if (!session.Bool("confirm")) return McpResults.Text("Not deleted. Name the theme to the user, and call again with confirm=true once they agree.", true);
                var refused = await session.AdminOnly();
                if (refused != null) return refused;
                var id = session.String("theme_id");
                return (await session.Run("DELETE_THEME", new { ThemeId = id })).Error ?? McpResults.Data(new { ThemeId = id, Deleted = true });
            },
            destructive: true));

        registry.Add(Write(runner, "website_save_theme_values", "Change a theme's settings",
            "Merges theme settings values; omitted values stay unchanged (admins).",
            action: "SAVE_THEME_VALUES", McpSchema.Object(new Dictionary<string, object>
            {
                ["theme_id"] = ThemeRef(),
                ["values"] = McpSchema.RawObject("Theme settings values to merge.")
            }, ["theme_id", "values"]),
            handler: SaveThemeValues));

        // Website-wide settings: these reconcile with what's stored, so omitted settings and tags survive.

        registry.Add(Write(runner, "website_save_branding", "Change branding and access",
            "Merges brand and access settings; null clears a value (admins).",
            action: "SAVE_BRANDING", McpSchema.Object(new Dictionary<string, object>
            {
                ["values"] = McpSchema.RawObject("Brand and access settings to merge.")
            }, ["values"]), handler: SaveBranding));

        // Each tag needs Provider and ExternalId. Id marks a tag that already exists.
        var tagSchema = McpSchema.RawObject("Analytics or marketing tag.", new Dictionary<string, object>
        {
            ["Provider"] = McpSchema.Enum("Tag provider.", "META_PIXEL", "GOOGLE_TAG"),
            ["ExternalId"] = McpSchema.String("External tag id.", minLength: 1, maxLength: 40),
            ["Name"] = McpSchema.String("Tag name.", maxLength: 120),
            ["Enabled"] = McpSchema.Boolean("Whether enabled."),
            ["Id"] = McpSchema.String("Existing tag id.")
        }, ["Provider", "ExternalId"]);
        // Every argument is optional. SaveTracking reads the stored settings and changes only what
        // was given.
        registry.Add(Write(runner, "website_save_tracking", "Change tags and consent",
            "Sets tags and cookie consent (admins). Tags run only after visitor acceptance; publish_new_policy asks visitors again.",
            action: "SAVE_TRACKING", McpSchema.Object(new Dictionary<string, object>
            {
                ["tags"] = McpSchema.Array("The full tag list.", tagSchema, maxItems: 20),
                ["consent"] = McpSchema.RawObject("Consent values to merge."),
                ["child_directed"] = McpSchema.Boolean("The site is aimed at children; marketing tags are refused."),
                ["publish_new_policy"] = McpSchema.Boolean("Ask every visitor for consent again.")
            }, []), handler: SaveTracking));
    }

    private static async Task<CallToolResult> CreatePage(WebsiteSession session)
    {
        // blocks must be a JSON array for this cast. Without it the page starts from an empty
        // list.
        var source = session.Arguments.TryGetProperty("blocks", out var blocks) ? (JsonArray)Node(blocks) : new JsonArray();
        var templateId = session.String("template_id", required: false);
        // With a template, its blocks are fetched before any checks run.
        if (!string.IsNullOrEmpty(templateId))
        {
            // Goes through Shared with a GET_, so users can start pages from templates too.
            var fetched = await session.Shared("GET_RECORD_BY_ID", Parts["template"].Collection, new Dictionary<string, object> { ["Id"] = templateId });
            if (!fetched.Success) return fetched.Error;
            var template = Row(fetched.Data);
            if (template == null) return McpResults.Text($"No template with id {templateId}.", true);
            // Template blocks come first and the caller's blocks are appended after them, e.g. a
            // template with three blocks plus two given gives five blocks in that order.
            var copied = WebsitePages.ParseContent(template["Content"]);
            foreach (var block in source) copied.Add(block?.DeepClone());
            source = copied;
        }

        // Checked before anything is stored: a page that fails checks must not exist as a draft either.
        var checkedBlocks = WebsitePages.CheckBlocks(source);
        // Any problem from CheckBlocks ends the call with the full list of problems.
        if (!checkedBlocks.Success) return Problems(checkedBlocks.Problems);

        var name = session.String("name", maxLength: 200);
        var slug = session.String("slug", required: false, maxLength: 120);
        // With no slug given, one is made from the name, e.g. "About Us!" gives about-us.
        if (slug.Length == 0) slug = Slugify(name);
        // A name such as "!!!" slugifies to nothing, so the caller must supply a slug.
        if (slug.Length == 0) return McpResults.Text("Give a slug: the name has no letters or digits to make one from.", true);

        // A null existing record makes PageColumns add the new-page defaults: navbar and footer
        // null, and layout stack.
        var data = PageColumns(null, session.Arguments);
        // Overrides any slug PageColumns copied, since a computed slug may replace an omitted one.
        data["Slug"] = slug;
        data["Description"] = session.String("description", required: false, maxLength: 500);
        // Content stores the checked blocks, not the raw ones, so whatever CheckBlocks returns is
        // saved.
        data["Content"] = checkedBlocks.Blocks.ToJsonString();
        var published = session.Bool("published");
        data["IsDraft"] = !published;
        // Search listing defaults to true for new pages when show_in_search is omitted.
        data["ShowInSearchEngine"] = session.Bool("show_in_search", true);
        data["IsStaticContent"] = false;
        // Inserted through PageAction, so users create with INSERT_USER_RECORD.
        var saved = await session.PageAction("INSERT_RECORD", new Dictionary<string, object> { ["Data"] = data });
        if (saved.Error != null) return saved.Error;

        // IdOf gives null when the reply carried no Id.
        var created = IdOf(saved.Data);
        return McpResults.Data(new
        {
            Id = created,
            Address = "/" + slug,
            Published = published,
            Blocks = WebsitePages.Walk(checkedBlocks.Blocks).Count(),
            Next = "website_check_page, then website_publish_page when it's ready"
        });
    }

    /// <summary>
    /// UpdatePage loads the page first, so settings merge into what is stored and blocks are
    /// replaced only when given.
    /// </summary>
    private static async Task<CallToolResult> UpdatePage(WebsiteSession session)
    {
        var id = session.String("page_id");
        // Loading the page checks the caller can reach it and gives PageColumns the stored
        // Variables to merge into.
        var (page, error) = await session.LoadPage(id);
        if (error != null) return error;

        // Only settings present in the arguments change. Explicit nulls clear them, and absent
        // ones keep their stored values.
        var data = PageColumns(page, session.Arguments);
        // blocks replace the whole Content. Without blocks, Content is not sent and stays as
        // stored.
        if (session.Arguments.TryGetProperty("blocks", out var blocks))
        {
            var checkedBlocks = WebsitePages.CheckBlocks(Node(blocks));
            if (!checkedBlocks.Success) return Problems(checkedBlocks.Problems);
            data["Content"] = checkedBlocks.Blocks.ToJsonString();
        }

        var saved = await session.PageAction("UPDATE_RECORD", new Dictionary<string, object> { ["Id"] = id, ["Data"] = data });
        // Updated lists the columns sent, which always include Variables.
        return saved.Error ?? McpResults.Data(new { Id = id, Updated = data.Keys.ToArray() });
    }

    private static async Task<CallToolResult> EditBlocks(WebsiteSession session)
    {
        var id = session.String("page_id");
        var (page, error) = await session.LoadPage(id);
        if (error != null) return error;

        // Stored Content is trimmed before the format check.
        var content = WebsitePages.Text(page["Content"]).Trim();
        // Empty content counts as blocks. Any other non-array content is refused, since the
        // operations address blocks by id.
        if (content.Length > 0 && !content.StartsWith('[')) return McpResults.Text("This page is older HTML, not blocks. Replace it with website_update_page blocks (its HTML can go in an Html block).", true);

        // operations is required by the schema. GetProperty throws if it is missing, and the value
        // must be a JSON array for the cast.
        var result = WebsitePages.ApplyOps(WebsitePages.ParseContent(content), (JsonArray)Node(session.Arguments.GetProperty("operations")));
        // A failing operation returns its problems before anything is saved.
        if (!result.Success) return Problems(result.Problems);

        // Only Content is sent, so the page's settings are untouched.
        var saved = await session.PageAction("UPDATE_RECORD", new Dictionary<string, object> { ["Id"] = id, ["Data"] = new { Content = result.Blocks.ToJsonString() } });
        if (!saved.Success) return saved.Error;
        var outline = WebsitePages.Outline(result.Blocks);
        // Blocks and Issues come from an outline of the edited tree, so problems show up in the
        // same reply.
        return McpResults.Data(new { Id = id, Changed = result.Changed, Blocks = outline["Blocks"], Issues = outline["Issues"] });
    }

    private static async Task<CallToolResult> SetPageRole(WebsiteSession session)
    {
        // Page roles live in Settings, which only administrators may change.
        var refused = await session.AdminOnly();
        if (refused != null) return refused;
        var role = session.String("role");
        var id = session.String("page_id");
        // Looks up the role's record by Name with an EQUAL condition that ignores case.
        var existing = await session.Run("GET_RECORDS_BY_CONDITIONS", new Dictionary<string, object>
        {
            ["Collection"] = Settings,
            ["Parameters"] = new JsonArray(new JsonObject { ["Name"] = "Name", ["Value"] = role, ["Condition"] = (int)AttributeCondition.EQUAL, ["CaseSensitive"] = false })
        });
        if (!existing.Success) return existing.Error;

        // Only the first matching record is used.
        var record = Rows(existing.Data).FirstOrDefault();
        // A missing role is inserted with both Name and Label set to the role, e.g. { Name: home,
        // Label: home, Page: id }. An existing one has only its Page replaced.
        var saved = record == null
            ? await session.Run("INSERT_RECORD", new Dictionary<string, object> { ["Collection"] = Settings, ["Data"] = new { Name = role, Label = role, Page = id } })
            : await session.Run("UPDATE_RECORD", new Dictionary<string, object> { ["Collection"] = Settings, ["Id"] = record["Id"]?.DeepClone(), ["Data"] = new { Page = id } });
        return saved.Error ?? McpResults.Data(new { Role = role, Page = id });
    }

    private static async Task<CallToolResult> SavePart(WebsiteSession session)
    {
        var kind = session.String("kind");
        // An empty part_id means create. A non-empty one means update that part.
        var id = session.String("part_id", required: false);
        var name = session.String("name", required: false, maxLength: 200);
        var hasBlocks = session.Arguments.TryGetProperty("blocks", out var blocks);
        var hasHtml = session.Arguments.TryGetProperty("html", out _);
        // blocks and html are mutually exclusive, because both would set Content.
        if (hasBlocks && hasHtml) return McpResults.Text("Give blocks or html, not both.", true);
        // Creating needs a name. Updating may leave it out and keep the old one.
        if (id.Length == 0 && name.Length == 0) return McpResults.Text("Give a name for the new part.", true);

        var data = new Dictionary<string, object>();
        if (name.Length > 0) data["Name"] = name;
        // A given description is stored as it came. A new part without one gets an empty
        // description, and an update without one leaves it alone.
        if (session.Arguments.TryGetProperty("description", out var description)) data["Description"] = description.GetString();
        else if (id.Length == 0) data["Description"] = string.Empty;

        if (hasBlocks)
        {
            // Blocks pass the same checks as page blocks before they are stored.
            var checkedBlocks = WebsitePages.CheckBlocks(Node(blocks));
            if (!checkedBlocks.Success) return Problems(checkedBlocks.Problems);
            data["Content"] = checkedBlocks.Blocks.ToJsonString();
        }
        else if (hasHtml) data["Content"] = session.String("html", required: false, maxLength: 100000);
        else if (id.Length == 0) data["Content"] = "[]";

        // Both paths go through Shared, which refuses users because neither action is a GET_.
        var saved = id.Length > 0
            ? await session.Shared("UPDATE_RECORD", Parts[kind].Collection, new Dictionary<string, object> { ["Id"] = id, ["Data"] = data })
            : await session.Shared("INSERT_RECORD", Parts[kind].Collection, new Dictionary<string, object> { ["Data"] = data });
        // On create the id comes from the insert reply, and on update it is the one given.
        return saved.Error ?? McpResults.Data(new { Kind = kind, Id = id.Length > 0 ? id : IdOf(saved.Data), Saved = data.Keys.ToArray() });
    }

    /// <summary>Uploads a picture through Media, so it gets a public address for page blocks.</summary>
    private static async Task<CallToolResult> AddImage(WebsiteSession session)
    {
        // Uploading needs both Media upload and Website Studio INSERT_RECORD to be installed and
        // within the request's scope. Missing any one returns the advice to use an https address
        // instead.
        if (!session.Context.InstalledActions.Contains("HWS_PROVIDER_MEDIA_UPLOAD_MEDIA") || !McpRequestContext.HasActionScope(session.Context, "HWS_PROVIDER_MEDIA_UPLOAD_MEDIA")
            || !session.Context.InstalledActions.Contains(Action("INSERT_RECORD")) || !McpRequestContext.HasActionScope(session.Context, Action("INSERT_RECORD")))
        {
            return McpResults.Text("Uploading needs both Website Studio edit and Media library access. Use a picture's https address in the block instead.", true);
        }
        // MediaTools.LoadFile reads the file from the call's arguments. Its error is returned as
        // it came.
        var (file, error) = await MediaTools.LoadFile(session.Call);
        if (error != null) return error;
        // Either an image/ content type or a picture extension is enough, e.g. photo.JPG passes by
        // name whatever its content type.
        if (!file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            && !Regex.IsMatch(file.Name, @"\.(png|jpe?g|gif|webp|svg|avif)$", RegexOptions.IgnoreCase))
        {
            return McpResults.Text("That isn't a picture (PNG, JPEG, GIF, WebP, SVG or AVIF).", true);
        }

        // Only the media id is kept from the upload. A failure result is returned as it came.
        var (mediaId, _, failed) = await MediaTools.UploadToProvider(session.Call, session.Runner, file, true);
        if (failed != null) return failed;

        // The link belongs with the picture so the caller can paste it straight into image data.
        var urlResult = await session.Runner.Invoke(session.Context, "HWS_PROVIDER_MEDIA_GET_MEDIA_URL_BY_ID", new { Id = mediaId }, "Media");
        // An object reply gives Url, with URL as the fallback when Url is empty. A bare value is
        // taken as the address itself.
        var url = Node(urlResult.Data) is JsonObject link
            ? WebsitePages.Text(link["Url"]) is { Length: > 0 } primary ? primary : WebsitePages.Text(link["URL"])
            : WebsitePages.Text(Node(urlResult.Data));

        return McpResults.Data(new
        {
            MediaId = mediaId,
            Url = url.Length > 0 ? url : null,
            Use = url.Length > 0 ? "Put Url in the block's Url / Image field" : "Stored, but no link came back: find it with media_get_url"
        });
    }

    private static async Task<CallToolResult> SaveThemeValues(WebsiteSession session)
    {
        // Theme values are admin-only.
        var refused = await session.AdminOnly();
        if (refused != null) return refused;
        var id = session.String("theme_id");
        // The stored row is read first so the new values merge into the current ones.
        var existing = await session.Run("GET_RECORD_BY_ID", new Dictionary<string, object> { ["Collection"] = Themes, ["Id"] = id });
        if (!existing.Success) return existing.Error;
        var row = Row(existing.Data);
        var code = WebsitePages.Text(row?["Code"]);
        // A missing row or a blank Code reads as not found, since the save needs the theme's Code.
        if (code == null || code.Length == 0) return McpResults.Text($"No theme with id {id}.", true);

        // The merge is shallow: each given key replaces its stored value whole, and null is stored
        // as null. For example, stored { a: 1, b: 2 } plus { b: 3 } gives { a: 1, b: 3 }.
        var values = WebsitePages.ParseObject(row["Values"]);
        foreach (var entry in WebsitePages.AsObject(Node(session.Arguments.GetProperty("values")))) values[entry.Key] = entry.Value?.DeepClone();
        // Code and id are both sent. The reply echoes the merged values rather than re-reading
        // them.
        return (await session.Run("SAVE_THEME_VALUES", new { Code = code, ThemeId = id, Values = values })).Error
            ?? McpResults.Data(new { ThemeId = id, Values = values });
    }

    private static async Task<CallToolResult> SaveBranding(WebsiteSession session)
    {
        // Branding changes are admin-only.
        var refused = await session.AdminOnly();
        if (refused != null) return refused;
        // The current branding is read first, so keys the caller omits are sent back unchanged.
        var current = await session.Run("GET_BRANDING");
        if (!current.Success) return current.Error;
        var saved = WebsitePages.AsObject(Node(current.Data));
        // Saved is dropped from what was read before it is sent back.
        saved.Remove("Saved");
        foreach (var entry in WebsitePages.AsObject(Node(session.Arguments.GetProperty("values"))))
        {
            // A JSON null removes the key rather than storing null. For example, stored { Logo: x,
            // Name: y } with values { Logo: null, Name: z } gives { Name: z }.
            if (entry.Value == null || entry.Value.GetValueKind() == JsonValueKind.Null) saved.Remove(entry.Key);
            else saved[entry.Key] = entry.Value.DeepClone();
        }
        // The whole merged object is sent as Values.
        return session.Result(await session.Run("SAVE_BRANDING", new { Values = saved }));
    }

    private static async Task<CallToolResult> SaveTracking(WebsiteSession session)
    {
        // Tracking changes are admin-only.
        var refused = await session.AdminOnly();
        if (refused != null) return refused;
        // The current settings are read first, so consent keys and tags the caller omits survive.
        var current = await session.Run("GET_TRACKING");
        if (!current.Success) return current.Error;
        var saved = WebsitePages.AsObject(Node(current.Data));
        // Given tags replace the whole stored list. Without tags the stored list is kept, or an
        // empty array is set when there is none.
        if (session.Arguments.TryGetProperty("tags", out var tags)) saved["Tags"] = Node(tags);
        else if (saved["Tags"] == null) saved["Tags"] = new JsonArray();
        if (session.Arguments.TryGetProperty("consent", out var consent))
        {
            // Consent is merged key by key into the stored object. A null is stored as null rather
            // than removed.
            var chosen = WebsitePages.AsObject(saved["Consent"]);
            foreach (var entry in WebsitePages.AsObject(Node(consent))) chosen[entry.Key] = entry.Value?.DeepClone();
            saved["Consent"] = chosen;
        }
        // Set only when given. GetBoolean throws if the value isn't a JSON boolean.
        if (session.Arguments.TryGetProperty("child_directed", out var child)) saved["ChildDirected"] = child.GetBoolean();
        // PublishNewPolicy is false unless the caller asks, so an ordinary save doesn't ask
        // visitors again.
        return session.Result(await session.Run("SAVE_TRACKING", new { Values = saved, PublishNewPolicy = session.Bool("publish_new_policy") }));
    }

    private static Dictionary<string, object> PageSettings()
    {
        // Returns a new dictionary each call, because create and update each add their own keys to
        // it. The page_font description lists every non-empty font key from the catalogue.
        return new Dictionary<string, object>
        {
            ["description"] = McpSchema.String("Shown by search engines and link previews.", maxLength: 500),
            ["navbar_id"] = McpSchema.Nullable(McpSchema.String("Navbar id; null for none.")),
            ["footer_id"] = McpSchema.Nullable(McpSchema.String("Footer id; null for none.")),
            ["layout"] = McpSchema.Enum("stack (default): responsive blocks; free: positioned blocks.", "stack", "free"),
            ["show_in_search"] = McpSchema.Boolean("Let search engines list it (default true)."),
            ["sign_in_required"] = McpSchema.Boolean("Only signed-in visitors may open it."),
            ["page_background"] = McpSchema.Nullable(McpSchema.String("Page colour as #RRGGBB.", pattern: "^#[0-9A-Fa-f]{3,8}$")),
            ["page_font"] = McpSchema.Nullable(McpSchema.String("A page font key: " + string.Join(", ", WebsiteCatalogue.PageFonts.Select(item => item.Key).Where(key => key.Length > 0)) + "; null for default.", maxLength: 40)),
            ["full_width"] = McpSchema.Boolean("No space around the page."),
            ["seo_title"] = McpSchema.Nullable(McpSchema.String("Search result and tab title.", maxLength: 120)),
            ["share_image"] = McpSchema.Nullable(McpSchema.String("https or /media/ share image address (1200×630).", maxLength: 2000)),
            ["test_page"] = McpSchema.Boolean("A test page never shown to visitors, even if published.")
        };
    }

    private static Dictionary<string, object> PageColumns(JsonObject existing, JsonElement arguments)
    {
        // Starts from the stored Variables on update, or from parsing null on create. Arguments
        // are then layered on top.
        var variables = WebsitePages.ParseObject(existing?["Variables"]);

        void Set(string argument, string key, bool trim = false, bool falseAsNull = false)
        {
            // An argument that is absent leaves its key exactly as stored.
            if (!arguments.TryGetProperty(argument, out var v)) return;
            // An explicit null clears the key. With falseAsNull, false clears it too instead of
            // storing false.
            if (v.ValueKind == JsonValueKind.Null || (v.ValueKind == JsonValueKind.False && falseAsNull)) Store(key, null);
            else
            {
                // Trimmed strings that end up blank are cleared rather than stored empty.
                if (trim && v.ValueKind == JsonValueKind.String)
                {
                    var text = v.GetString()?.Trim() ?? string.Empty;
                    Store(key, text.Length > 0 ? text : null);
                }
                else Store(key, Node(v));
            }
        }

        void Store(string key, JsonNode value)
        {
            // Both branches keep the key, so a cleared setting is stored as an explicit null, e.g.
            // navbar_id null gives "navbar": null.
            if (value != null) variables[key] = value;
            else variables[key] = null;
        }

        // full_width and test_page store only true. Passing false clears them.
        Set("full_width", "fullWidth", falseAsNull: true);
        // seo_title "  Hi  " is stored as "Hi", and "   " clears it.
        Set("seo_title", "title", trim: true);
        Set("share_image", "shareImage", trim: true);
        Set("test_page", "testOnly", falseAsNull: true);
        Set("navbar_id", "navbar");
        Set("footer_id", "footer");
        Set("layout", "layout");
        Set("sign_in_required", "signInRequired");
        Set("page_background", "pageBg");
        Set("page_font", "pageFont");
        // New pages always get navbar, footer and layout keys, with layout defaulting to stack.
        if (existing == null)
        {
            if (!variables.ContainsKey("navbar")) variables["navbar"] = null;
            if (!variables.ContainsKey("footer")) variables["footer"] = null;
            if (!variables.ContainsKey("layout")) variables["layout"] = "stack";
        }

        // Variables is stored as a JSON string, not a nested object.
        var result = new Dictionary<string, object> { ["Variables"] = variables.ToJsonString() };
        foreach (var argument in new[] { "name", "slug", "description" })
        {
            // name, slug and description become columns under McpArgs.Pascal's names. CreatePage
            // overwrites Slug and Description after this.
            if (arguments.TryGetProperty(argument, out var value)) result[McpArgs.Pascal(argument)] = value.GetString();
        }
        // show_in_search is copied only when given, so an update without it keeps the stored
        // value.
        if (arguments.TryGetProperty("show_in_search", out var search)) result["ShowInSearchEngine"] = search.GetBoolean();
        return result;
    }

    private static CallToolResult Problems(IEnumerable<string> problems)
    {
        // Each problem is one dash line, e.g. ["a", "b"] gives "The blocks need fixing:\n- a\n-
        // b".
        return McpResults.Text("The blocks need fixing:\n- " + string.Join("\n- ", problems), true);
    }

    /// <summary>A slug made from a page name: lower-case letters, digits and single dashes.</summary>
    private static string Slugify(string name)
    {
        // Lower-cased with the invariant culture and trimmed before filtering.
        var slug = name.ToLowerInvariant().Trim();
        // Drops everything but ASCII letters, digits, underscores, whitespace and dashes, so
        // accented letters vanish, e.g. "café & bar_2" becomes "caf  bar_2".
        slug = Regex.Replace(slug, @"[^A-Za-z0-9_\s-]", string.Empty);
        // Runs of whitespace and underscores become one dash, so "caf  bar_2" becomes "caf-bar-2".
        slug = Regex.Replace(slug, @"[\s_]+", "-");
        slug = Regex.Replace(slug, @"-+", "-");
        // Leading and trailing dashes are removed. A name with none of the kept characters gives
        // an empty slug.
        return slug.Trim('-');
    }

    private static object Kind()
    {
        // The enum's values are Parts' keys, so a kind added to Parts is offered here too.
        return McpSchema.Enum("navbar and footer: shared by pages; menu: links; form: contact or sign-up form; template: a starting point for new pages.",
            Parts.Keys.ToArray());
    }

    private static object Blocks()
    {
        const string Description = "The page's blocks, top to bottom: { type, data, style? } (website_describe_blocks). Fields left out start as the type's defaults; ids are made for you.";
        // At most 500 top-level blocks per call, each an open object checked later by CheckBlocks.
        return McpSchema.Array(Description, McpSchema.RawObject("A page block."), maxItems: 500);
    }

    private static object Slug()
    {
        // The pattern accepts about-us and rejects About-us, about--us and -about.
        return McpSchema.String("Lower-case letters, digits and single dashes, e.g. about-us.", maxLength: 120, pattern: "^[a-z0-9]+(?:-[a-z0-9]+)*$");
    }

    private static McpTool Write(UserActionRunner runner, string name, string title, string description, string action, JsonElement schema, Func<WebsiteSession, Task<CallToolResult>> handler, bool destructive = false)
    {
        // Write tools are not read-only, are destructive only when the tool says so, and share
        // WriteBucket with a limit of 60. Each call gets a new session.
        return McpToolRegistry.Tool(name, title, description, Action(action), schema,
             call => handler(new WebsiteSession(call, runner)), readOnly: false, destructive: destructive, bucket: WriteBucket, writeLimit: 60);
    }
}
