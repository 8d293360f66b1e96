/*
 * Registers the Video Studio tools on an MCP tool registry and turns each tool call into a named
 * user action, run through UserActionRunner under the Video Studio label. Register is the single
 * entry point. Read tools go through Read with readOnly set. Edit tools go through the local Write
 * helper, which gives them a shared bucket and limit, and the render tool gets its own bucket and
 * a lower limit. Several handlers check input first and return an error result without running
 * anything: timeline clip types and required Props, style changes, asset sources, and the confirm
 * flag on deletes and FINAL renders. Clip type descriptions, required Props and fonts are static
 * tables here, and voice lists are filtered locally by language after the action returns.
 */
using System.Text.Json;
using Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol.Protocol;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>
/// Holds no per-call state: each handler works only from the call's arguments and context, plus the
/// constant tables below.
/// </summary>
public static class VideoTools
{
    /// <summary>
    /// Every action name sent to the runner is this prefix plus a suffix, so LIST_VOICES becomes
    /// HWS_APP_VIDEO_STUDIO_LIST_VOICES; Action builds it.
    /// </summary>
    private const string Prefix = "HWS_APP_VIDEO_STUDIO_";
    /// <summary>
    /// Bucket passed for every tool built by the local Write helper, each with a writeLimit of 30;
    /// the Read helper passes no bucket.
    /// </summary>
    private const string EditBucket = "mcp-shared-writes";
    /// <summary>
    /// Bucket used only by video_render, with a writeLimit of 20, so render requests do not share
    /// the edit tools' bucket.
    /// </summary>
    private const string RenderBucket = "mcp-video-renders";

    /// <summary>
    /// Font names offered for brand kits. KitSchema joins them into the fonts field's description
    /// and DescribeClips returns them, so both always show the same list.
    /// </summary>
    private static readonly string[] Fonts =
    [
        "Inter-Regular",
        "Inter-Medium",
        "Inter-SemiBold",
        "Inter-Bold",
        "Inter-ExtraBold",
        "Inter-Black",
        "InterDisplay-Regular",
        "InterDisplay-Medium",
        "InterDisplay-SemiBold",
        "InterDisplay-Bold",
        "InterDisplay-ExtraBold",
        "InterDisplay-Black",
    ];

    /// <summary>
    /// Props keys each clip type must carry, read only by ValidateTimeline. It mirrors the required
    /// arrays in ClipTypes: 18 types appear here and the other 11, such as logo, shape and bar,
    /// require nothing. Adding a required field to ClipTypes without adding it here changes only
    /// the description, not the check.
    /// </summary>
    private static readonly Dictionary<string, string[]> RequiredProps = new()
    {
        ["text"] = ["text"],
        ["pill"] = ["text"],
        ["card"] = ["title"],
        ["stat"] = ["value"],
        ["checklist"] = ["items"],
        ["image"] = ["assetId"],
        ["phone"] = ["screen"],
        ["button"] = ["text"],
        ["strike"] = ["items"],
        ["profile"] = ["name"],
        ["chat"] = ["items"],
        ["engagement"] = ["items"],
        ["notification"] = ["title"],
        ["chart"] = ["items"],
        ["journey"] = ["items"],
        ["poll"] = ["question", "items"],
        ["quote"] = ["text"],
        ["location"] = ["name"],
    };

    private static string Action(string name) => Prefix + name;
    /// <summary>
    /// Shared schema for every project_id argument; its description tells the caller which tools
    /// return project ids.
    /// </summary>
    private static object Project() => McpSchema.String("Video Studio project id, from video_list_projects or video_create_project.");
    /// <summary>
    /// Id schema of 1 to 128 characters: a letter or digit first, then letters, digits, dot,
    /// underscore or hyphen. For example render_7.a-1 passes, while -abc and an empty string fail.
    /// </summary>
    private static object Ref(string what) => McpSchema.String(what, pattern: "^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$");
    /// <summary>
    /// Schema for the project Version that each write returns. Whether a tool requires it is
    /// decided by that tool's required list: video_save_timeline demands it, while
    /// video_set_voice_lines accepts it without requiring it.
    /// </summary>
    private static object Version(bool optional = false) => McpSchema.Integer("The project's Version from your last read or write; each write returns the next one.", 0);
    /// <summary>
    /// Free-form object schema, used where the fields depend on the clip type or preset.
    /// </summary>
    private static object AnyObject(string what) => McpSchema.RawObject(what);

    /// <summary>
    /// Handlers capture runner, so each later call reuses it. All schemas are built here once, at
    /// registration, not per call.
    /// </summary>
    public static void Register(McpToolRegistry registry, UserActionRunner runner)
    {
        // List tools take no arguments and send an empty object as their payload.
        Read(registry, runner, "video_list_projects", "List video projects",
            "Video Studio projects you can open, newest change first, each with its last render.", "LIST_PROJECTS",
            McpSchema.Empty(), _ => new object());

        // Only project_id is forwarded, as ProjectId, through ProjectData.
        Read(registry, runner, "video_get_project", "Get video project",
            "One project's format, brand kit, scenes, clips, voice lines, editor lock, last render and current Version.",
            "GET_PROJECT", McpSchema.Object(new { project_id = Project() }, ["project_id"]),
            call => ProjectData(call));

        Read(registry, runner, "video_list_brand_kits", "List brand kits",
            "Brand kits with logo, colours, fonts and default voice. Pick one before creating a project.", "LIST_BRAND_KITS",
            McpSchema.Empty(), _ => new object());

        Read(registry, runner, "video_list_templates", "List video templates",
            "Templates a project can start from, with format, scene count and duration.", "LIST_TEMPLATES",
            McpSchema.Empty(), _ => new object());
        // Registered directly instead of through Read because its result is filtered after the
        // action runs.
        registry.Add(McpToolRegistry.Tool("video_list_voices", "List voices",
            "Voices for voice-over, with language, gender and preview link. language filters to matching voices only.", Action("LIST_VOICES"),
            McpSchema.Object(new { language = McpSchema.String("Language prefix, e.g. en.", maxLength: 10) }),
            async call =>
            {
                // McpArgs.Data builds the payload from the arguments; the language filter below is
                // applied locally to whatever comes back.
                var inner = await runner.Run(call.Context, Action("LIST_VOICES"), McpArgs.Data(call.Arguments), "Video Studio");
                // Optional and capped at 10 characters; an absent language gives an empty string,
                // which skips filtering.
                var language = McpArgs.String(call.Arguments, "language", false, 10);
                return language.Length == 0 ? inner : FilterVoices(inner, language);
            }, readOnly: true));
        Read(registry, runner, "video_get_brand_kit", "Get brand kit",
            "One brand kit in full, including colours, fonts, default voice, logo and other assets.", "GET_BRAND_KIT",
            McpSchema.Object(new { brand_kit_id = Ref("From video_list_brand_kits.") }, ["brand_kit_id"]),
            call => McpArgs.Data(call.Arguments));

        // Answers from the static tables through DescribeClips and runs no action itself; the
        // Action field carries the LIST_TEMPLATES action name. The hints mark it read-only and
        // idempotent, since its result never changes.
        registry.Add(new McpTool
        {
            Name = "video_describe_clip_types",
            Title = "Describe clip types",
            Description = "Every clip type's required Props, coordinates, colours and animation fields. Read before video_save_timeline.",
            InputSchema = McpSchema.Empty(),
            Action = Action("LIST_TEMPLATES"),
            Annotations = new ToolAnnotations { ReadOnlyHint = true, DestructiveHint = false, IdempotentHint = true, OpenWorldHint = false },
            Handler = _ => Task.FromResult(McpResults.Data(DescribeClips())),
        });
        // The schema bounds limit to 1 to 100; the handler adds no check of its own.
        Read(registry, runner, "video_list_renders", "List renders",
            "A project's renders, newest first, with status, progress and output link.", "LIST_RENDERS",
            McpSchema.Object(new { project_id = Project(), limit = McpSchema.Integer("Maximum renders (1–100).", 1, 100) }, ["project_id"]),
            call => McpArgs.Data(call.Arguments));

        Read(registry, runner, "video_get_render", "Get render",
            "One render's status and progress. DONE returns fresh output and poster links; FAILED includes the reason.", "GET_RENDER",
            McpSchema.Object(new { render_id = Ref("Render id, from video_render or video_list_renders.") }, ["render_id"]),
            call => McpArgs.Data(call.Arguments));

        // Registered under SAVE_PROJECT, but the handler picks the actual action at call time.
        registry.Add(Write(runner, "video_create_project", "Create a video project",
            "Creates a project, optionally from a template. Returns Id and Version. Next set voice lines, then save the timeline.", "SAVE_PROJECT",
            McpSchema.Object(new
            {
                name = McpSchema.String("Project name.", 1, 200),
                brand_kit_id = Ref("From video_list_brand_kits."),
                format = McpSchema.Enum("9x16 portrait (default), 16x9 landscape, or 1x1 square.", "9x16", "16x9", "1x1"),
                template_id = Ref("From video_list_templates."),
                description = McpSchema.String("Description.", maxLength: 2000),
            }, ["name"]),
            async call =>
            {
                // A non-empty template_id switches to CREATE_PROJECT_FROM_TEMPLATE; an absent or
                // empty one falls back to SAVE_PROJECT. Either action gets the same argument
                // payload.
                var action = McpArgs.String(call.Arguments, "template_id", false, 128).Length > 0
                    ? "CREATE_PROJECT_FROM_TEMPLATE" : "SAVE_PROJECT";
                return await runner.Run(call.Context, Action(action),
                    McpArgs.Data(call.Arguments), "Video Studio");
            }));

        const string voiceLine = "Voice line: Text is required; optional Id, SceneId, Voice and Start (seconds from video start).";
        // Pass-through handler: the 1 to 100 item bound and the Text length of 1 to 1000 are
        // enforced by the schema, not by code here.
        registry.Add(Write(runner, "video_set_voice_lines", "Set the voice-over",
            "Replaces the project's voice-over lines and generates audio. Returns real durations and starts plus the next Version.", "SAVE_VOICE_LINES",
            McpSchema.Object(new
            {
                project_id = Project(),
                lines = McpSchema.Array("One to 100 voice lines.", McpSchema.RawObject(voiceLine, new
                {
                    Id = McpSchema.String("Existing line id keeps the line."),
                    SceneId = McpSchema.String("Optional scene id."),
                    Text = McpSchema.String("Spoken text.", 1, 1000),
                    Voice = McpSchema.String("Voice Id from video_list_voices."),
                    Start = McpSchema.Number("Seconds from video start."),
                }, ["Text"]), 1, 100),
                version = Version(true),
                generate = McpSchema.Boolean("Generate audio now (default true)."),
            }, ["project_id", "lines"]),
            async call => await runner.Run(call.Context, Action("SAVE_VOICE_LINES"),
                McpArgs.Data(call.Arguments), "Video Studio")));

        // One animation schema is shared by In and Out; its fields are free-form so that
        // preset-specific extras pass through.
        var animation = McpSchema.RawObject("Animation: preset, at and duration; additional preset fields such as from, motion, delay, distance, angle or amount are allowed.");
        const string clipDescription = "Clip: Type, optional Id, Name, Track, Start, End, Props, In and Out. Times are seconds from scene start.";
        // The Type enum is built from the ClipTypes keys. Adding a type there makes the schema
        // accept it and also makes it known to ValidateTimeline.
        var clip = McpSchema.RawObject(clipDescription, new
        {
            Id = McpSchema.String("Existing clip id keeps the clip."),
            Type = McpSchema.Enum("Element type.", ClipTypes().Keys.ToArray()),
            Name = McpSchema.String("Editor name."),
            Track = McpSchema.Integer("Layer; higher draws on top."),
            Start = McpSchema.Number("Start seconds from scene start."),
            End = McpSchema.Number("End seconds from scene start."),
            Props = AnyObject("Element fields; see video_describe_clip_types."),
            In = animation,
            Out = animation,
        }, ["Type"]);
        const string sceneDescription = "Scene: optional Id, Name, Start, End or Duration, and Clips. Scene times are seconds from video start.";
        // No scene field is required, so a scene may omit Clips; ValidateTimeline then skips it.
        var scene = McpSchema.RawObject(sceneDescription, new
        {
            Id = McpSchema.String("Existing scene id keeps it."),
            Name = McpSchema.String("Scene name."),
            Start = McpSchema.Number("Start seconds from video start."),
            End = McpSchema.Number("End seconds from video start."),
            Duration = McpSchema.Number("Duration instead of End."),
            Clips = McpSchema.Array("Clips in this scene.", clip),
        });

        // ValidateTimeline runs before the action, so an unknown clip type or missing Props comes
        // back as an error result and nothing is written.
        registry.Add(Write(runner, "video_save_timeline", "Save the timeline",
            "Replaces scenes and clips. Version is required; VERSION_CONFLICT means read the project again. Timeline errors name the scene, clip and problem.", "SAVE_TIMELINE",
            McpSchema.Object(new
            {
                project_id = Project(),
                version = Version(),
                scenes = McpSchema.Array("One to 100 scenes.", scene, 1, 100),
            }, ["project_id", "version", "scenes"]),
            call =>
            {
                // Returns the first problem found, or null when every clip passes.
                var error = ValidateTimeline(call.Arguments);
                if (error is not null)
                {
                    // Task.FromResult is needed because this lambda is not async; the runner's
                    // task is returned directly below.
                    return Task.FromResult(McpResults.Text(error, isError: true));
                }
                return runner.Run(call.Context, Action("SAVE_TIMELINE"),
                    McpArgs.Data(call.Arguments), "Video Studio");
            }));

        // Project assets go through AddFromLibrary with brand false, so the owner key is
        // ProjectId.
        registry.Add(Write(runner, "video_add_asset", "Add an image or audio file",
            "Adds PNG/JPEG/WEBP or WAV/MP3 to the project. Give media_id, or a public https URL/base64 file which is privately uploaded to Media first.", "ADD_ASSET",
            AssetSchema(brand: false), call => AddFromLibrary(call, runner, false)));
        // Reuses SAVE_PROJECT: project_id is copied into Id next to the McpArgs.Data payload, the
        // same shape that video_set_project_style sends.
        registry.Add(Write(runner, "video_set_project_brand_kit", "Apply a brand kit to a project",
            "Switches a project to another brand kit. Existing generated voice lines are kept. Returns the next Version.", "SAVE_PROJECT",
            McpSchema.Object(new { project_id = Project(), brand_kit_id = Ref("From video_list_brand_kits."), version = Version() }, ["project_id", "brand_kit_id", "version"]),
            async call =>
            {
                var data = McpArgs.Data(call.Arguments);
                data["Id"] = McpArgs.String(call.Arguments, "project_id", true, 128);
                return await runner.Run(call.Context, Action("SAVE_PROJECT"), data, "Video Studio");
            }));

        // preset is required and limited to three names; options stay free-form per preset.
        var background = McpSchema.RawObject("Background preset solid, gradient or blueprint, with optional options.",
            new { preset = McpSchema.Enum("Background preset.", "solid", "gradient", "blueprint"), options = AnyObject("Preset options.") }, ["preset"]);
        const string musicDescription = "Music preset or audio assetId, with optional bpm, volumeDb and duckDb.";
        // The music schema allows both preset and assetId; the style handler refuses a call that
        // sets both.
        var music = McpSchema.RawObject(musicDescription, new
        {
            preset = McpSchema.Enum("Music preset.", "none", "ambient-pulse"),
            assetId = McpSchema.String("Audio asset from video_add_asset."),
            bpm = McpSchema.Number("Beats per minute."),
            volumeDb = McpSchema.Number("Music volume, e.g. -18."),
            duckDb = McpSchema.Number("Lowering under voice, e.g. -12."),
        });
        registry.Add(Write(runner, "video_set_project_style", "Set background, music and voice",
            "Sets background, background music and default voice. Give only fields that change; returns the next Version.", "SAVE_PROJECT",
            McpSchema.Object(new
            {
                project_id = Project(),
                version = Version(),
                background,
                music,
                voice = McpSchema.String("Default voice Id from video_list_voices.", maxLength: 100),
            }, ["project_id", "version"]),
            async call =>
            {
                var a = call.Arguments;
                // Presence is what counts here: a field given as null still counts as a change.
                var changedBackground = a.TryGetProperty("background", out _);
                var changedMusic = a.TryGetProperty("music", out var m);
                var changedVoice = a.TryGetProperty("voice", out _);
                // With none of the three fields present, nothing is sent and the error asks for at
                // least one.
                if (!changedBackground && !changedMusic && !changedVoice)
                {
                    return McpResults.Text("Nothing to change: give background, music or voice.", isError: true);
                }
                // Checked only when music is an object. Both keys present, e.g. {preset: none,
                // assetId: a1}, is refused even if one of them is empty.
                if (changedMusic && m.ValueKind == JsonValueKind.Object
                    && m.TryGetProperty("preset", out _) && m.TryGetProperty("assetId", out _))
                {
                    return McpResults.Text("Give music.preset or music.assetId, not both.", isError: true);
                }
                // Same Id copy as video_set_project_brand_kit, added to the fields McpArgs.Data
                // builds.
                var data = McpArgs.Data(a);
                data["Id"] = McpArgs.String(a, "project_id", true, 128);
                return await runner.Run(call.Context, Action("SAVE_PROJECT"), data, "Video Studio");
            }));

        // Create and update share KitData and SAVE_BRAND_KIT. Only the schema differs: create
        // requires name, update requires brand_kit_id.
        registry.Add(Write(runner, "video_create_brand_kit", "Create a brand kit",
            "Creates a brand kit (manage-projects permission required). Then upload its logo and set it with video_update_brand_kit.", "SAVE_BRAND_KIT",
            KitSchema(false), async call => await runner.Run(call.Context, Action("SAVE_BRAND_KIT"), KitData(call.Arguments), "Video Studio")));
        registry.Add(Write(runner, "video_update_brand_kit", "Update a brand kit",
            "Changes a brand kit; colors replaces the whole colour set. Projects pick changes up on their next render.", "SAVE_BRAND_KIT",
            KitSchema(true), async call => await runner.Run(call.Context, Action("SAVE_BRAND_KIT"), KitData(call.Arguments), "Video Studio")));
        // Brand uploads use AddFromLibrary with brand true, so the owner key is BrandKitId.
        registry.Add(Write(runner, "video_add_brand_asset", "Upload a brand kit file",
            "Adds a PNG/JPEG/WEBP image to a brand kit via the Media library. Use the returned Id as logo_asset_id.", "ADD_ASSET",
            AssetSchema(true), call => AddFromLibrary(call, runner, true)));
        // Without confirm=true (absent counts as false) the handler returns an error result and
        // runs nothing. When confirmed, only the id is sent, as BrandKitId.
        registry.Add(Write(runner, "video_delete_brand_kit", "Delete a brand kit",
            "Deletes a brand kit and its files; refused while a project uses it. Requires confirm=true after the user agrees.", "DELETE_BRAND_KIT",
            McpSchema.Object(new
            {
                brand_kit_id = Ref("From video_list_brand_kits."),
                confirm = McpSchema.Boolean("True after the user agreed."),
            }, ["brand_kit_id"]),
            call => McpArgs.Bool(call.Arguments, "confirm", false)
                ? runner.Run(call.Context, Action("DELETE_BRAND_KIT"), new { BrandKitId = McpArgs.String(call.Arguments, "brand_kit_id", true, 128) }, "Video Studio")
                : Task.FromResult(McpResults.Text("Not deleted. Name the kit to the user, and call again with confirm=true once they agree.", isError: true)),
            destructive: true));
        // Same confirm gate as the brand kit delete; the payload is ProjectData, so only ProjectId
        // is sent.
        registry.Add(Write(runner, "video_delete_project", "Delete a video project",
            "Deletes a project and its renders (manage-projects permission required). Requires confirm=true after the user agrees.", "DELETE_PROJECT",
            McpSchema.Object(new { project_id = Project(), confirm = McpSchema.Boolean("True after the user agreed.") },
                ["project_id"]),
            call => McpArgs.Bool(call.Arguments, "confirm", false)
                ? runner.Run(call.Context, Action("DELETE_PROJECT"), ProjectData(call), "Video Studio")
                : Task.FromResult(McpResults.Text("Not deleted. Name the project to the user, and call again with confirm=true once they agree.", isError: true)),
            destructive: true));

        // Registered directly with its own bucket and limit instead of through Write; destructive
        // is false for every kind, FINAL included.
        registry.Add(McpToolRegistry.Tool("video_render", "Render a video",
            "Queues STILL (one PNG frame), DRAFT (quick preview) or FINAL (full MP4, RENDER permission and confirm=true required). Poll video_get_render.", Action("REQUEST_RENDER"),
            McpSchema.Object(new
            {
                project_id = Project(),
                kind = McpSchema.Enum("Render kind.", "STILL", "DRAFT", "FINAL"),
                at = McpSchema.Number("STILL only: seconds from video start.", 0),
                confirm = McpSchema.Boolean("FINAL only: true after the user agreed."),
            }, ["project_id", "kind"]),
            async call =>
            {
                // kind is required; the schema limits it to STILL, DRAFT or FINAL, and DRAFT needs
                // no extra check.
                var kind = McpArgs.String(call.Arguments, "kind", true, 128);
                // FINAL without confirm returns an error result and queues nothing.
                if (kind == "FINAL" && !McpArgs.Bool(call.Arguments, "confirm", false))
                    return McpResults.Text("Not queued. Tell the user a FINAL render is about to start, and call again with confirm=true once they agree.", isError: true);
                // Presence is checked first because GetProperty below would throw on a missing at.
                // DRAFT and FINAL ignore at.
                if (kind == "STILL" && !call.Arguments.TryGetProperty("at", out _))
                    return McpResults.Text("A STILL render needs `at`: the second of the video to render.", isError: true);
                // The payload starts from just these two pairs, under the names ProjectId and
                // Kind.
                var data = McpArgs.Only(call.Arguments,
                    ("project_id", "ProjectId"), ("kind", "Kind"));
                if (kind == "STILL")
                {
                    // Clone detaches the value from the call's JsonDocument, so it stays usable
                    // after that document is released.
                    data["At"] = call.Arguments.GetProperty("at").Clone();
                }
                return await runner.Run(call.Context, Action("REQUEST_RENDER"), data, "Video Studio");
            }, destructive: false, bucket: RenderBucket, writeLimit: 20));
        // Ends registration; Write below is a local function, visible only inside Register.
        return;

        // All edit tools share EditBucket and a writeLimit of 30 and are never read-only.
        // destructive is set only by the two delete tools.
        static McpTool Write(UserActionRunner runner, string name, string title, string description, string action,
            JsonElement schema, Func<McpToolCall, Task<CallToolResult>> handler, bool destructive = false)
            => McpToolRegistry.Tool(name, title, description, Action(action), schema, handler,
                readOnly: false, destructive, EditBucket, writeLimit: 30);
    }

    /// <summary>
    /// Builds a read-only tool whose handler runs the named action with the payload that data
    /// returns. The same action name is stored on the tool and used in the call.
    /// </summary>
    private static void Read(McpToolRegistry registry, UserActionRunner runner, string name, string title,
        string description, string action, JsonElement schema, Func<McpToolCall, object> data) =>
        registry.Add(McpToolRegistry.Tool(name, title, description, Action(action), schema,
            call => runner.Run(call.Context, Action(action), data(call), "Video Studio"), readOnly: true));

    /// <summary>
    /// Payload holding only ProjectId. project_id is required here, and the value is capped at 128
    /// characters.
    /// </summary>
    private static object ProjectData(McpToolCall call) => new { ProjectId = McpArgs.String(call.Arguments, "project_id", true, 128) };

    /// <summary>
    /// Adds an image or audio asset to a project (brand false) or a brand kit (brand true). A
    /// media_id is used as it is. A url or base64 file is first loaded and uploaded to the Media
    /// provider, and the new id is used instead.
    /// </summary>
    private static async Task<CallToolResult> AddFromLibrary(McpToolCall call, UserActionRunner runner, bool brand)
    {
        var a = call.Arguments;
        // Counts the source fields that are non-blank strings and needs exactly one. media_id plus
        // url gives 2 and is refused, while a blank url next to a real media_id counts as 1.
        if (new[] { "media_id", "url", "content_base64" }.Count(name =>
                a.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(p.GetString())) != 1)
        {
            return McpResults.Text("Give exactly one of media_id, url or content_base64.", isError: true);
        }

        var mediaId = McpArgs.String(a, "media_id", false, 128);
        // Owner payload for ADD_ASSET: it holds BrandKitId or ProjectId, then MediaId once that is
        // known.
        var owner = new Dictionary<string, object?>();
        if (brand)
        {
            owner["BrandKitId"] = McpArgs.String(a, "brand_kit_id", true, 128);
        }
        else
        {
            owner["ProjectId"] = McpArgs.String(a, "project_id", true, 128);
        }
        // Library path: an existing media id needs no upload and skips the Media permission check.
        if (mediaId.Length > 0)
        {
            owner["MediaId"] = mediaId;
            return await runner.Run(call.Context, Action("ADD_ASSET"), owner, "Video Studio");
        }

        // Uploading needs the Media upload action both installed for this context and within the
        // call's scope. This is checked before any file is fetched or decoded.
        if (!call.Context.InstalledActions.Contains("HWS_PROVIDER_MEDIA_UPLOAD_MEDIA") ||
            !McpRequestContext.HasActionScope(call.Context, "HWS_PROVIDER_MEDIA_UPLOAD_MEDIA"))
        {
            return McpResults.Text("Uploading needs Media library access. Give media_id for a file already in the library.", isError: true);
        }
        // Only the presence of file_name is checked, and before loading, so a missing name fails
        // without fetching anything.
        if (!a.TryGetProperty("file_name", out _))
        {
            return McpResults.Text("file_name is needed with url or content_base64 (e.g. logo.png).", isError: true);
        }
        // LoadFile reads the url or base64 content from the call; on failure its error result is
        // returned as it is.
        var (file, error) = await MediaTools.LoadFile(call);
        if (error is not null)
        {
            return error;
        }
        // The uploaded id becomes the MediaId; the second tuple element is not used.
        var (uploaded, _, uploadError) = await MediaTools.UploadToProvider(call, runner, file!, false);
        if (uploadError is not null)
        {
            return uploadError;
        }
        owner["MediaId"] = uploaded;
        // Same ADD_ASSET call as the library path, now with the uploaded id.
        return await runner.Run(call.Context, Action("ADD_ASSET"), owner, "Video Studio");
    }

    /// <summary>
    /// The two shapes differ only in the owner id, which is the one required field. content_base64
    /// is capped at 14,000,000 characters, which decode to at most 14,000,000 × 3 / 4 = 10,500,000
    /// bytes.
    /// </summary>
    private static JsonElement AssetSchema(bool brand) => McpSchema.Object(brand
        ? new
        {
            brand_kit_id = Ref("From video_list_brand_kits."),
            media_id = McpSchema.String("Existing Media library file id."),
            url = McpSchema.String("Public https URL.", pattern: "^https://", maxLength: 2000),
            content_base64 = McpSchema.String("Base64 file bytes.", maxLength: 14_000_000),
            file_name = McpSchema.String("Required with URL/base64; include extension.", maxLength: 200),
        }
        : new
        {
            project_id = Project(),
            media_id = McpSchema.String("Existing Media library file id."),
            url = McpSchema.String("Public https URL.", pattern: "^https://", maxLength: 2000),
            content_base64 = McpSchema.String("Base64 file bytes.", maxLength: 14_000_000),
            file_name = McpSchema.String("Required with URL/base64; include extension.", maxLength: 200),
        }, brand ? ["brand_kit_id"] : ["project_id"]);

    /// <summary>
    /// Builds the brand kit schema. For create (update false) name is required; for update
    /// brand_kit_id is required and every other field is optional.
    /// </summary>
    private static JsonElement KitSchema(bool update)
    {
        // colors is free-form; the seven named keys appear only in its description.
        var colors = McpSchema.RawObject("Brand colours as #RRGGBB: bgTop, bgBottom, primary, accent, text, muted and label.");
        var fonts = McpSchema.RawObject("display/body fonts: " + string.Join(", ", Fonts) + ".");
        if (update)
        {
            return McpSchema.Object(new
            {
                brand_kit_id = Ref("From video_list_brand_kits."),
                name = McpSchema.String("New name.", 1, 200),
                description = McpSchema.String("Description.", maxLength: 2000),
                colors,
                fonts,
                voice = McpSchema.String("Default voice id.", maxLength: 100),
                logo_asset_id = Ref("Image added to this kit with video_add_brand_asset."),
            }, ["brand_kit_id"]);
        }
        return McpSchema.Object(new
        {
            name = McpSchema.String("Brand kit name.", 1, 200),
            description = McpSchema.String("Description.", maxLength: 2000),
            colors,
            fonts,
            voice = McpSchema.String("Default voice id.", maxLength: 100),
            logo_asset_id = Ref("Image added to this kit with video_add_brand_asset."),
        }, ["name"]);
    }

    /// <summary>
    /// Brand kit payload from McpArgs.Data; the only entry in the name mapping it passes is voice
    /// to DefaultVoice.
    /// </summary>
    private static Dictionary<string, object?> KitData(JsonElement a) => McpArgs.Data(a,
        new Dictionary<string, string> { ["voice"] = "DefaultVoice" });

    /// <summary>
    /// Checks every clip in every scene against ClipTypes and RequiredProps and returns a message
    /// for the first failure, or null. It checks only that the required keys exist in Props, not
    /// their values: a poll clip with Props {question: Q} fails on items, while {question: Q,
    /// items: []} passes.
    /// </summary>
    private static string? ValidateTimeline(JsonElement args)
    {
        foreach (var scene in args.GetProperty("scenes").EnumerateArray())
        {
            // A scene without a Clips array has nothing to check and is skipped.
            if (!scene.TryGetProperty("Clips", out var clips) || clips.ValueKind != JsonValueKind.Array) continue;
            foreach (var clip in clips.EnumerateArray())
            {
                // A null Type becomes an empty string, which then fails as an unknown type.
                var type = clip.GetProperty("Type").GetString() ?? "";
                if (!ClipTypes().ContainsKey(type))
                    return $"Unknown clip type {type}.";
                // Types absent from RequiredProps, such as logo or shape, fall back to an empty
                // list and pass.
                foreach (var required in RequiredProps.GetValueOrDefault(type, []))
                {
                    // A missing Props object fails on the first required key, so the message names
                    // that key.
                    if (!clip.TryGetProperty("Props", out var props) || props.ValueKind != JsonValueKind.Object
                        || !props.TryGetProperty(required, out _))
                        return $"A {type} clip needs Props.{required} (see video_describe_clip_types).";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps the voices whose Language equals the requested value or starts with it plus a hyphen,
    /// ignoring case: en keeps en, en-US and EN-gb but not eng. Error results, non-text content and
    /// unparseable JSON are returned unchanged.
    /// </summary>
    private static CallToolResult FilterVoices(CallToolResult result, string language)
    {
        // Only the first content block is inspected; an error result or a non-text block skips
        // filtering.
        var text = result.IsError == true ? null : result.Content.FirstOrDefault() as TextContentBlock;
        if (text is null) return result;
        try
        {
            // The document is disposed at the end of the block, which is why every element that is
            // kept is cloned.
            using var document = JsonDocument.Parse(text.Text);
            var root = document.RootElement;
            // Items that are not objects, or that lack a string Language, are dropped from the
            // filtered lists.
            bool Match(JsonElement voice) =>
                voice.ValueKind == JsonValueKind.Object
                && voice.TryGetProperty("Language", out var value) && value.ValueKind == JsonValueKind.String
                && (value.GetString()!.Equals(language, StringComparison.OrdinalIgnoreCase)
                    || value.GetString()!.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase));
            if (root.ValueKind == JsonValueKind.Array)
            {
                // A bare array root becomes a new array of the matching voices.
                return McpResults.Data(root.EnumerateArray().Where(Match).Select(item => item.Clone()).ToArray());
            }
            if (root.ValueKind == JsonValueKind.Object)
            {
                // An object root is copied field by field, so fields other than the voice list
                // survive.
                var copy = root.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone());
                // Voices and Items are each filtered when present as arrays; every other field
                // keeps its cloned value.
                foreach (var collection in new[] { "Voices", "Items" })
                {
                    if (root.TryGetProperty(collection, out var value) && value.ValueKind == JsonValueKind.Array)
                        copy[collection] = value.EnumerateArray().Where(Match).Select(item => item.Clone()).ToArray();
                }
                return McpResults.Data(copy);
            }
        }
        catch
        {
            // Keep the original result if it cannot be filtered.
        }
        // Reached for roots that are neither arrays nor objects, and after a parse failure.
        return result;
    }

    /// <summary>
    /// Describes every clip type: its required Props keys and a summary of its optional fields. The
    /// keys also feed the Type enum in the clip schema and the known-type check in
    /// ValidateTimeline. A new dictionary is built on each call.
    /// </summary>
    private static Dictionary<string, object> ClipTypes() => new()
    {
        ["text"] = new { required = new[] { "text" }, optional = "x center/px, y, style mega/huge/big/title/body/label/stat, font, size, color, maxWidth, lineHeight, rise; In pop supports from, motion, delay" },
        ["pill"] = new { required = new[] { "text" }, optional = "y, style, size, padding, height, fill, color; centred horizontally" },
        ["card"] = new { required = new[] { "title" }, optional = "y, margin, height, icon shield/scales/compass, iconColor, fill, color, size" },
        ["stat"] = new { required = new[] { "value" }, optional = "x centre, y, label, labelColor, color, style, countAt, countDuration; numeric values count up" },
        ["checklist"] = new { required = new[] { "items" }, optional = "items strings or {text,at}; y, spacing, margin, stagger, style, fill, tick, color" },
        ["image"] = new { required = new[] { "assetId" }, optional = "x, y, anchor center, width, pulse; In pop supports from, motion, delay" },
        ["phone"] = new { required = new[] { "screen" }, optional = "y, screenColor, float {amplitude,speed}; screen elements text/image/progress/quiz/tabs in phone coordinates" },
        ["button"] = new { required = new[] { "text" }, optional = "y, width, height, fill, color, shimmer" },
        ["strike"] = new { required = new[] { "items" }, optional = "items [{text,x,y}], strikeAt, stagger, drift, opacity, color, strikeColor, size" },
        ["logo"] = new { required = Array.Empty<string>(), optional = "Project brand-kit logo: x centre, y centre, width, pulse" },
        ["shape"] = new { required = Array.Empty<string>(), optional = "shape rect/circle/line, x, y, width, height, radius, fill, fillTo, stroke, strokeWidth, opacity" },
        ["bar"] = new { required = Array.Empty<string>(), optional = "x, y, width, height, label, showValue, from/to 0–1, fillAt, fillDuration, fill, trackColor, labelColor, color" },
        ["profile"] = new { required = new[] { "name" }, optional = "x, y, width, handle, avatarAssetId, verified, posts, followers, following, button, followAt, followedText, buttonFill, theme, numbers" },
        ["chat"] = new { required = new[] { "items" }, optional = "items [{text,side left/right,at}], x,y,width,names,avatars,fills/colors,size,typing,stagger,animation" },
        ["engagement"] = new { required = new[] { "items" }, optional = "items [{icon,value,label,color}], x,y,scale,layout,labels,iconColor,chips,stagger,numbers" },
        ["reactions"] = new { required = Array.Empty<string>(), optional = "items icon names/emoji, count max80, direction, speed, life, size, sizeVariation, loop, random, area x/y/width/height, color" },
        ["discount"] = new { required = Array.Empty<string>(), optional = "value, label, text, shape burst/circle/square/tag/ribbon, size,x,y,fill,color,stroke,rotation,shadow,ring; loop pulse" },
        ["pricing"] = new { required = Array.Empty<string>(), optional = "x,y,width,plan,price,currency,period,description,items,cta,badge,highlight,theme" },
        ["notification"] = new { required = new[] { "title" }, optional = "x,y,width,text,time,appName,kind,icon,avatarAssetId,position,dismissAfter,theme" },
        ["browser"] = new { required = Array.Empty<string>(), optional = "x,y,width,url,assetId,theme,toolbar,lights,height,zoom/scroll fields" },
        ["chart"] = new { required = new[] { "items" }, optional = "items [{label,value,color}], x,y,width,height,title,orientation,axis,showValues,max,fill,highlight,growDuration,stagger,numbers" },
        ["ring"] = new { required = Array.Empty<string>(), optional = "size,x,y,from,to,label,caption,fill,fillTo,trackColor,thickness,startAngle,fillAt,fillDuration" },
        ["journey"] = new { required = new[] { "items" }, optional = "items [{label,text,icon}], x,y,width,title,orientation,fill,progressColor,spacing,stagger" },
        ["compare"] = new { required = Array.Empty<string>(), optional = "beforeAssetId,afterAssetId,beforeLabel,afterLabel,from,split,direction,divider,sweepAt,sweepDuration" },
        ["countdown"] = new { required = Array.Empty<string>(), optional = "size,x,y,from,to,stepDuration,format number/mm:ss/hh:mm:ss,prefix,suffix,style,doneText,fill" },
        ["poll"] = new { required = new[] { "question", "items" }, optional = "items [{text,votes}], x,y,width,label,selected,showPercent,revealAt,totalText,barColor,selectedColor,theme" },
        ["quote"] = new { required = new[] { "text" }, optional = "x,y,width,author,role,avatarAssetId,rating,mark,align,size,theme" },
        ["visualizer"] = new { required = Array.Empty<string>(), optional = "x,y,width,height,style bars/mirror/wave/circle,source simulated/soundtrack,count,barWidth,gap,fill,fillTo,sensitivity,speed" },
        ["location"] = new { required = new[] { "name" }, optional = "x,y,width,country,coords,variant card/tag,assetId,pin,pinColor,theme" },
    };

    /// <summary>
    /// Reference data returned by video_describe_clip_types: canvas sizes per format, the clip
    /// types, animation presets with their default durations, and the font list.
    /// </summary>
    private static object DescribeClips() => new
    {
        Canvas = "Coordinates are canvas pixels from top-left: 9x16=1080x1920, 16x9=1920x1080, 1x1=1080x1080. Colours accept brand names, #RRGGBB or [r,g,b,a]. Unset values use the brand kit.",
        ClipTypes = ClipTypes(),
        Animations = new
        {
            Entrance = "fade,rise,slide-left,pop,wipe,count-up,float,zoom-in,zoom-out,enter-bottom/top/left/right,bounce,drop,spin,blur,typewriter(text only)",
            Exit = "fade,zoom-out,zoom-in,exit-up/down/left/right,blur,spin; Out.at normally equals clip End",
            Loop = "Props.loop preset pulse,breathe,wiggle,float,shake,spin with speed and amount",
            Fields = "In/Out preset, at seconds from scene start, duration seconds (defaults In .45 / Out .35)",
        },
        Fonts = Fonts,
    };
}
