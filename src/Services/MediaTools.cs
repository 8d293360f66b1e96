/*
 * Exposes the instance Media library as MCP tools: six read tools, an upload tool and a
 * confirm-gated delete tool, each registered once by Register. Every tool forwards to
 * UserActionRunner under an action name built from the shared prefix, with the "Media" label. Read
 * tools only turn tool arguments into a parameter object. Upload goes through LoadFile, which
 * fetches or decodes the bytes and checks their size, and then UploadToProvider, which sends a
 * form upload and pulls the new media id out of the reply with UploadedMediaId.
 */
using System.Text.Json;
using Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol.Protocol;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>Instance media tools. Files are uploaded by URL or base64.</summary>
public static class MediaTools
{
    /// <summary>Largest file accepted for upload, 25 MB.</summary>
    public const int MaxUploadBytes = 25 * 1024 * 1024;

    /// <summary>
    /// Prepended by Action to every action name, so "GET_MEDIA" becomes
    /// "HWS_PROVIDER_MEDIA_GET_MEDIA".
    /// </summary>
    private const string Prefix = "HWS_PROVIDER_MEDIA_";
    /// <summary>
    /// Passed only to the upload and delete registrations, not to the read tools added through
    /// AddRead.
    /// </summary>
    private const string Bucket = "mcp-shared-writes";

    private static string Action(string name) => Prefix + name;

    /// <summary>
    /// Call once per registry; each call adds the same eight tool names again.
    /// </summary>
    public static void Register(McpToolRegistry registry, UserActionRunner runner)
    {
        AddRead(
            registry,
            runner,
            "media_list",
            "List media",
            "Files in this instance's Media library, newest first, filtered by media type id and/or text.",
            "GET_MEDIA",
            McpSchema.Object(new
            {
                media_type = McpSchema.String("Media type id, from media_get_types."),
                filter_text = McpSchema.String("Matches file name, title and description.", maxLength: 200),
                page = McpSchema.Integer("Page, from 1.", minimum: 1),
                page_size = McpSchema.Integer("Items per page, maximum 100 (default 25).", minimum: 1, maximum: 100),
            }),
            call =>
            {
                // Empty strings from McpArgs.String mean "not given", which the length checks
                // below rely on.
                var arguments = call.Arguments;
                var mediaType = McpArgs.String(arguments, "media_type", maxLength: 128);
                var filterText = McpArgs.String(arguments, "filter_text", maxLength: 200);
                // Page falls back to 1 and page size to 25 when absent, with page size bounded to
                // 1..100. The fixed descending CreatedOn order is what makes the list newest
                // first.
                var value = new Dictionary<string, object?>
                {
                    ["SelectSettings"] = new Dictionary<string, object?>
                    {
                        ["Page"] = McpArgs.Int(arguments, "page", 1, int.MaxValue) ?? 1,
                        ["PageSize"] = McpArgs.Int(arguments, "page_size", 1, 100) ?? 25,
                        ["OrderDescendingBy"] = "CreatedOn",
                    },
                };

                // An empty type or filter is left out entirely, so the action gets no filter key
                // at all instead of an empty value.
                if (mediaType.Length > 0)
                {
                    value["MediaType"] = mediaType;
                }

                if (filterText.Length > 0)
                {
                    value["FilterText"] = filterText;
                }

                return value;
            });

        // The arguments are passed through as they are, so the action receives media_type_name
        // under that name.
        AddRead(
            registry,
            runner,
            "media_list_by_type",
            "List media by type name",
            "Files of one media type, by name such as Image, Video, Audio or Document.",
            "GET_MEDIA_BY_TYPE",
            McpSchema.Object(
                new { media_type_name = McpSchema.String("Media type name.", minLength: 1, maxLength: 100) },
                required: "media_type_name"),
            call => McpArgs.Data(call.Arguments));

        // Takes no arguments, so the builder returns an empty dictionary.
        AddRead(
            registry,
            runner,
            "media_get_types",
            "List media types",
            "The media types and other lookups used by the library, including their ids.",
            "GET_LOOKUPS",
            McpSchema.Empty(),
            _ => new());

        AddRead(
            registry,
            runner,
            "media_get_url",
            "Get a media link",
            "A possibly expiring link to view one file; request it again rather than storing it.",
            "GET_MEDIA_URL_BY_ID",
            McpSchema.Object(
                new { media_id = McpSchema.String("Media id, from media_list.", pattern: "^[0-9A-Fa-f-]{36}$") },
                required: "media_id"),
            call => new Dictionary<string, object?> { ["Id"] = McpArgs.String(call.Arguments, "media_id", required: true, maxLength: 128) });

        // This action takes the id under the key "Media", while media_get_url sends it as "Id".
        AddRead(
            registry,
            runner,
            "media_get_download_url",
            "Get a download link",
            "A possibly expiring link that downloads one file.",
            "GET_DOWNLOAD_URL",
            McpSchema.Object(
                new { media_id = McpSchema.String("Media id, from media_list.", pattern: "^[0-9A-Fa-f-]{36}$") },
                required: "media_id"),
            call => new Dictionary<string, object?> { ["Media"] = McpArgs.String(call.Arguments, "media_id", required: true, maxLength: 128) });

        AddRead(
            registry,
            runner,
            "media_storage_info",
            "Media storage usage",
            "How much storage the Media library uses and where files are stored.",
            "GET_MEDIA_STORAGE_INFO",
            McpSchema.Empty(),
            _ => new());

        // The base64 limit fits the 25 MB cap: 26,214,400 bytes need ceil(26,214,400/3)×4 =
        // 34,952,536 base64 characters, just under 35,000,000.
        var schema = McpSchema.Object(
            new
            {
                url = McpSchema.String(
                    "Public https URL; give exactly one of url or content_base64.",
                    maxLength: 2000,
                    pattern: "^https://"),
                content_base64 = McpSchema.String(
                    "File bytes as base64, without a data: prefix.",
                    maxLength: 35_000_000),
                file_name = McpSchema.String("File name including extension, e.g. logo.png.", minLength: 1, maxLength: 200),
                content_type = McpSchema.String("MIME type, e.g. image/png.", maxLength: 100),
                media_type = McpSchema.String("Media type id, from media_get_types."),
                title = McpSchema.String("Title; defaults to file_name.", maxLength: 200),
                description = McpSchema.String("Description.", maxLength: 2000),
                caption = McpSchema.String("Caption.", maxLength: 2000),
                folder_id = McpSchema.String("Media library folder id; defaults to root."),
                @private = McpSchema.Boolean("Only you can see it (default true)."),
                media_id = McpSchema.String("Replace this existing media id."),
            },
            required: "file_name");

        // The handler uses privateDefault true, so publicFile is false and visibility follows the
        // private argument, which defaults to private.
        registry.Add(McpToolRegistry.Tool(
            "media_upload",
            "Upload a file",
            "Adds a file to the Media library from a public https URL or base64 contents, up to 25 MB. With media_id it replaces that file.",
            Action("UPLOAD_MEDIA"),
            schema,
            async call => await Upload(call, runner, "media_upload", privateDefault: true, websiteLimit: false),
            false,
            false,
            Bucket,
            30,
            false));

        // Unless confirm is true, the runner is never called. The tool returns an error result
        // that tells the model to ask the user first, so a call that leaves out confirm deletes
        // nothing.
        registry.Add(McpToolRegistry.Tool(
            "media_delete",
            "Delete a file",
            "Deletes one Media library file. Name it to the user and pass confirm=true only after they agree.",
            Action("DELETE_MEDIA"),
            McpSchema.Object(
                new
                {
                    media_id = McpSchema.String("Media id to delete."),
                    confirm = McpSchema.Boolean("True after the user agreed."),
                },
                required: "media_id"),
            async call => McpArgs.Bool(call.Arguments, "confirm", false)
                ? await runner.Run(
                    call.Context,
                    Action("DELETE_MEDIA"),
                    new { Id = McpArgs.String(call.Arguments, "media_id", required: true, maxLength: 128) },
                    "Media")
                : McpResults.Text(
                    "Not deleted. Name the file to the user, and call again with confirm=true once they agree.",
                    isError: true),
            false,
            true,
            Bucket,
            30,
            false));
    }

    /// <summary>Loads the single thing a tool was asked to add, from a public URL or base64.</summary>
    public static async Task<(UploadFile? File, CallToolResult? Error)> LoadFile(McpToolCall call)
    {
        // Returns either a file or an error result, never both. Callers check Error first.
        var arguments = call.Arguments;
        var url = McpArgs.String(arguments, "url", maxLength: 2000);
        var encoded = McpArgs.String(arguments, "content_base64", maxLength: 35_000_000);
        var fileName = McpArgs.String(arguments, "file_name", required: true, maxLength: 200);
        if (string.IsNullOrEmpty(url) == string.IsNullOrEmpty(encoded))
        {
            return (null, McpResults.Text("Give exactly one of url or content_base64.", isError: true));
        }

        // A caller-supplied content type takes precedence; the download's header is used only when
        // this is empty.
        var contentType = McpArgs.String(arguments, "content_type", maxLength: 100);
        byte[] bytes;
        if (encoded.Length > 0)
        {
            try
            {
                // Invalid base64 throws FormatException, which becomes a tool error and not an
                // exception.
                bytes = Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                return (null, McpResults.Text("content_base64 is not valid base64.", isError: true));
            }
        }
        else
        {
            try
            {
                // Bounds the whole download to 20 seconds. A cancellation from this timeout lands
                // in the general catch below.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var download = await call.Context.ComponentContext.Http.GetAsync(url, false, null, timeout.Token);
                if (!download.IsSuccessStatusCode)
                {
                    return (null, McpResults.Text($"Couldn't download the URL (HTTP {download.StatusCode}).", isError: true));
                }

                // Rejects early on a declared Content-Length over the cap. A missing or smaller
                // header is still caught by the byte-count check after this block.
                if (download.Headers.TryGetValue("Content-Length", out var lengths)
                    && long.TryParse(lengths.FirstOrDefault(), out var length)
                    && length > MaxUploadBytes)
                {
                    return (null, McpResults.Text("The file is larger than 25 MB.", isError: true));
                }

                bytes = download.ContentBytes;
                if (contentType.Length == 0 && download.Headers.TryGetValue("Content-Type", out var types))
                {
                    // Keeps only the media type before any parameters, so "image/png; charset=x"
                    // becomes "image/png".
                    contentType = (types.FirstOrDefault() ?? string.Empty).Split(';')[0];
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Caught before the general catch so that a refused URL gets its own message that
                // points to base64 instead.
                return (null, McpResults.Text("Workspace refused that download URL. Upload content_base64 instead.", isError: true));
            }
            catch
            {
                return (null, McpResults.Text("Couldn't download the URL. Check it is public and try again.", isError: true));
            }
        }

        // Applies to both sources: an empty decode or an empty response body is rejected.
        if (bytes.Length == 0)
        {
            return (null, McpResults.Text("The file is empty.", isError: true));
        }

        if (bytes.Length > MaxUploadBytes)
        {
            return (null, McpResults.Text("The file is larger than 25 MB.", isError: true));
        }

        // GetFileName drops any directory part, so "a/b/logo.png" is stored as "logo.png". A
        // missing content type becomes application/octet-stream.
        return (
            new UploadFile(
                bytes,
                Path.GetFileName(fileName),
                contentType.Length > 0 ? contentType : "application/octet-stream"),
            null);
    }

    /// <summary>Uploads one in-memory file to the Media library and returns its id and the parsed
    /// reply. publicFile makes the file public whatever the private argument says.</summary>
    public static async Task<(string? MediaId, object? Uploaded, CallToolResult? Error)> UploadToProvider(
        McpToolCall call,
        UserActionRunner runner,
        UploadFile file,
        bool publicFile = false,
        Dictionary<string, object?>? extra = null)
    {
        // When extra is given, the keys below are written into the caller's own dictionary,
        // overwriting any FileName, Title, Visibility or FolderId already there.
        var parameters = extra ?? new();
        parameters["FileName"] = file.Name;
        var title = McpArgs.String(call.Arguments, "title", maxLength: 200);
        parameters["Title"] = !string.IsNullOrEmpty(title) ? title : file.Name;
        // Public when the caller forces it or the private argument is false. With private omitted
        // it defaults to true, so the file is Private unless publicFile is set.
        parameters["Visibility"] = publicFile || !McpArgs.Bool(call.Arguments, "private", true) ? "Public" : "Private";
        var folder = McpArgs.String(call.Arguments, "folder_id", maxLength: 128);
        if (folder.Length > 0)
        {
            parameters["FolderId"] = folder;
        }

        // Sends the parameters and the file bytes as a form upload under the prefixed UPLOAD_MEDIA
        // action.
        var uploaded = await runner.RunForm(call.Context, Action("UPLOAD_MEDIA"), parameters, file, "Media");
        var mediaId = UploadedMediaId(uploaded);
        // An error result from the runner is returned unchanged as the error.
        if (uploaded.IsError == true)
        {
            return (null, null, uploaded);
        }

        // Covers a successful upload whose reply has no id that parses as a Guid.
        if (mediaId == null)
        {
            return (null, null, McpResults.Text("Media stored the file but returned no id. Find it with media_list and try again.", isError: true));
        }

        object? reply = null;
        // Only the first content block is read. If it isn't text or isn't valid JSON, reply stays
        // null and callers fall back to the id.
        var text = uploaded.Content.FirstOrDefault() as TextContentBlock;
        if (text != null)
        {
            try
            {
                reply = JsonSerializer.Deserialize<object>(text.Text);
            }
            catch
            {
                reply = null;
            }
        }

        return (mediaId, reply, null);
    }

    /// <summary>The id of the media an upload created (may be a bare id or an object with one).</summary>
    public static string? UploadedMediaId(CallToolResult result)
    {
        // Error results and non-text first blocks give null without any parsing.
        if (result.IsError != true && result.Content.FirstOrDefault() is TextContentBlock text)
        {
            try
            {
                using var document = JsonDocument.Parse(text.Text);
                var root = document.RootElement;
                string? value = null;
                if (root.ValueKind == JsonValueKind.String)
                {
                    // Handles a reply that is a bare JSON string such as "3f2a...".
                    value = root.GetString();
                }
                else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Id", out var id))
                {
                    // GetString throws if Id isn't a string. The catch below turns that into null.
                    value = id.GetString();
                }

                // The id must parse as a Guid, so a string like "abc" or an empty string gives
                // null.
                return Guid.TryParse(value, out _) ? value : null;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// A load error returns before anything is sent to the runner.
    /// </summary>
    private static async Task<CallToolResult> Upload(McpToolCall call, UserActionRunner runner, string tool, bool privateDefault, bool websiteLimit)
    {
        var (file, error) = await LoadFile(call);
        if (error != null)
        {
            return error;
        }

        // The pairs map tool argument names to provider field names for the extra dictionary.
        // UploadToProvider then adds the file name, title, visibility and folder to it.
        var (mediaId, uploaded, failure) = await UploadToProvider(call, runner, file!, publicFile: !privateDefault, extra: McpArgs.Only(
            call.Arguments,
            ("media_id", "MediaId"),
            ("media_type", "MediaType"),
            ("description", "Description"),
            ("caption", "Caption")));
        // Prefers an upload error, then the parsed reply, and falls back to the bare media id when
        // the reply could not be parsed.
        return failure ?? McpResults.Data(uploaded ?? mediaId);
    }

    private static void AddRead(McpToolRegistry registry, UserActionRunner runner, string name, string title, string description, string action, JsonElement schema, Func<McpToolCall, object?> data)
    {
        // The data builder runs on every call, so arguments are read and checked each time the
        // tool is invoked.
        registry.Add(McpToolRegistry.Tool(name, title, description, Action(action), schema, call => runner.Run(call.Context, Action(action), data(call), "Media")));
    }
}
