/*
 * Drives the media, ads and video tools end to end through a freshly installed workspace, checking
 * both the JSON each tool returns and the exact text of its refusals. Every test starts from
 * TestWorkspace.Installed, so storage starts empty and no state is shared between tests. Data is
 * used where success is expected and Refusal where an error result is expected. Several checks
 * read back what was forwarded to the host action, through the Data or Action property of the
 * answer, which shows how tool arguments are renamed and which defaults are filled in before the
 * action runs.
 */
using System.Text;
using System.Text.Json.Nodes;
using Dorravel.Workspace.Host;

namespace Dorravel.Workspace.App.Mcp.Tests;

public class MediaAdsVideoTests
{
    /// <summary>
    /// One small base64 payload serves every upload; only its being valid and non-empty matters.
    /// </summary>
    private static readonly string Hello = Convert.ToBase64String(Encoding.UTF8.GetBytes("hello world"));

    [Fact]
    public async Task Media_UploadThenListGetLinksAndDelete()
    {
        var workspace = await TestWorkspace.Installed();
        // This upload gives no privacy flag and is later listed as Private, so private is the
        // default. The title is what the text filter below finds. The folder prefix in file_name
        // is dropped from the stored FileName. The returned Id is kept for the URL, delete and
        // not-found checks.
        var id = (await workspace.Data("media_upload", new { file_name = "dir/notes.txt", content_base64 = Hello, content_type = "text/plain", title = "Team notes" })).GetProperty("Id").GetString()!;
        // @private is how C# writes an argument named private; false makes this file visible
        // beyond the admin, and its image content type is what the by-type listing matches.
        await workspace.Data("media_upload", new { file_name = "logo.png", content_base64 = Hello, content_type = "image/png", @private = false });
        // The only item returned is the one titled "Team notes", though the filter is lower case,
        // so the match ignores case; neither file name nor content contains the word.
        var listed = await workspace.Data("media_list", new { filter_text = "team" });
        var file = Assert.Single(listed.GetProperty("Items").EnumerateArray());
        Assert.Equal("notes.txt", file.GetProperty("FileName").GetString());
        Assert.Equal("Private", file.GetProperty("Visibility").GetString());
        // Unfiltered, the admin sees both files.
        Assert.Equal(2, (await workspace.Data("media_list")).GetProperty("Total").GetInt32());
        Assert.Equal("logo.png", Assert.Single((await workspace.Data("media_list_by_type", new { media_type_name = "image" })).EnumerateArray()).GetProperty("FileName").GetString());
        // The same listing under the User token counts only one of the two files, so what is
        // listed depends on who asks.
        Assert.Equal(1, (await workspace.Data("media_list", token: TestWorkspace.User)).GetProperty("Total").GetInt32());
        // The URL is built from the id and the stored file name, without the folder prefix.
        Assert.Equal($"/media/{id}/notes.txt", (await workspace.Data("media_get_url", new { media_id = id })).GetProperty("Url").GetString());
        // Delete without confirm is refused and leaves the file in place; only confirm = true
        // deletes it.
        Assert.StartsWith("Not deleted.", await workspace.Refusal("media_delete", new { media_id = id }));
        await workspace.Data("media_delete", new { media_id = id, confirm = true });
        // Once the file is deleted, the host action's not-found code comes back wrapped as "Media
        // refused the request (CODE): message".
        Assert.StartsWith("Media refused the request (HWS_PROVIDER_MEDIA_MEDIA_NOT_FOUND): No media with id", await workspace.Refusal("media_get_download_url", new { media_id = id }));
        // Only the logo remains.
        Assert.Equal(1, (await workspace.Data("media_storage_info")).GetProperty("Files").GetInt32());
    }

    [Fact]
    public async Task Media_UploadIsRefusedWithoutExactlyOneReadableNonEmptySource()
    {
        var workspace = await TestWorkspace.Installed();
        // Source checks run before anything is stored. A missing source and two sources both get
        // the same message.
        Assert.Equal("Give exactly one of url or content_base64.", await workspace.Refusal("media_upload", new { file_name = "a.txt" }));
        Assert.Equal("Give exactly one of url or content_base64.", await workspace.Refusal("media_upload", new { file_name = "a.txt", content_base64 = Hello, url = "https://files.test/a.txt" }));
        Assert.Equal("content_base64 is not valid base64.", await workspace.Refusal("media_upload", new { file_name = "a.txt", content_base64 = "not base64!" }));
        // A single space passes as base64, because whitespace is ignored, but decodes to zero
        // bytes, so it reaches the empty-file check and not the base64 check.
        Assert.Equal("The file is empty.", await workspace.Refusal("media_upload", new { file_name = "a.txt", content_base64 = " " }));
        // No refused upload wrote a file.
        Assert.Equal(0, (await workspace.Data("media_storage_info")).GetProperty("Files").GetInt32());
    }

    [Fact]
    public async Task Ads_MapsArgumentsToTheActionAndGatesSendingAndApproval()
    {
        var workspace = await TestWorkspace.Installed();
        // Returns the Data member of a tool's answer, which for these ads tools is the payload
        // sent to the host action; parsing it as a JsonNode allows comparison as compact JSON text
        // and indexing into its members.
        async Task<JsonNode> Sent(string tool, object arguments) => JsonNode.Parse((await workspace.Data(tool, arguments)).GetRawText())!["Data"]!;
        // project_id becomes ProjectId, and a single state becomes a one-element States array.
        Assert.Equal("""{"ProjectId":"p","States":["DRAFT"]}""", (await Sent("ads_list_posts", new { project_id = "p", state = "DRAFT" })).ToJsonString());
        // With no state given, no States key is sent at all.
        Assert.Equal("""{"ProjectId":"p"}""", (await Sent("ads_list_posts", new { project_id = "p" })).ToJsonString());
        Assert.Equal("""{"ProjectId":"p"}""", (await Sent("ads_get_project", new { project_id = "p" })).ToJsonString());
        // send_email defaults to false and is forwarded as Email.
        Assert.Equal("""{"ProjectId":"p","Email":false}""", (await Sent("ads_send_daily_report", new { project_id = "p" })).ToJsonString());
        // Asking for email without confirm_send is refused; Email is true only in the confirmed
        // call that follows.
        Assert.StartsWith("Not sent.", await workspace.Refusal("ads_send_daily_report", new { project_id = "p", send_email = true }));
        Assert.Equal("""{"ProjectId":"p","Email":true}""", (await Sent("ads_send_daily_report", new { project_id = "p", send_email = true, confirm_send = true })).ToJsonString());
        // text is forwarded as Message, and text_by_target as TextOverrides keyed by target.
        var draft = await Sent("ads_create_post_draft", new { project_id = "p", targets = new[] { "PAGE" }, text = "Hi", text_by_target = new { PAGE = "Hello" }, publish_at = "2026-12-20T10:00:00Z" });
        Assert.Equal("Hi", draft["Message"]!.GetValue<string>());
        Assert.Equal("Hello", draft["TextOverrides"]!["PAGE"]!.GetValue<string>());
        // A created draft with no post type gets FEED, whereas the update below sends no PostType
        // key at all.
        Assert.Equal("FEED", draft["PostType"]!.GetValue<string>());
        Assert.Null((await Sent("ads_update_post_draft", new { project_id = "p", post_id = "d1", text = "Hey" }))["PostType"]);
        // confirm = false is refused; with confirm = true only ProjectId and PostId are forwarded.
        Assert.StartsWith("Not sent.", await workspace.Refusal("ads_request_approval", new { project_id = "p", post_id = "d1", confirm = false }));
        Assert.Equal("""{"ProjectId":"p","PostId":"d1"}""", (await Sent("ads_request_approval", new { project_id = "p", post_id = "d1", confirm = true })).ToJsonString());
        // Ads uploads apply the same one-source rule and message as media_upload.
        Assert.Equal("Give exactly one of url or content_base64.", await workspace.Refusal("ads_upload_media", new { project_id = "p", media_type = "IMAGE" }));
        // A url source is forwarded unchanged as Url.
        Assert.Equal("https://files.test/a.png", (await Sent("ads_upload_media", new { project_id = "p", media_type = "IMAGE", url = "https://files.test/a.png" }))["Url"]!.GetValue<string>());
    }

    [Fact]
    public async Task Components_RefusalsNameTheAppAndResultsHideSecrets()
    {
        var workspace = await TestWorkspace.Installed();
        // Handle replaces the host's answer for this action, so the test controls a result that
        // mixes plain fields with a token and a nested key.
        workspace.Host.Handle("HWS_APP_ADS_MANAGER_GET_CONNECTION_STATUS", _ => WorkspaceContext.Ok(new { Connected = true, AccessToken = "EAAB123", Page = new { ApiKey = "k", Name = "Shop" } }));
        workspace.Host.Handle("HWS_APP_ADS_MANAGER_SYNC_NOW", _ => WorkspaceContext.Fail("META_DOWN", "Meta said password=hunter2"));
        // AccessToken and the nested ApiKey are removed at any depth, while Connected and
        // Page.Name survive.
        Assert.Equal("""{"Connected":true,"Page":{"Name":"Shop"}}""", (await workspace.Data("ads_check_connection", new { project_id = "p" })).GetRawText());
        // The refusal names the app as Ads and carries the failing code, and the value after
        // password= is replaced by [secret].
        Assert.Equal("Ads refused the request (META_DOWN): Meta said password=[secret]", await workspace.Refusal("ads_sync_now", new { project_id = "p" }));
        workspace.Host.Handle("HWS_APP_ADS_MANAGER_GET_PROJECT", _ => WorkspaceContext.Ok(new { Name = "Shop", Tokens = new[] { "EAAB1", "EAAB2" } }));
        // Every string under Tokens is removed, but the key is kept with an empty array.
        Assert.Equal("""{"Name":"Shop","Tokens":[]}""", (await workspace.Data("ads_get_project", new { project_id = "p" })).GetRawText());
    }

    [Fact]
    public async Task Video_ChecksTimelineRenderAndStyleBeforeTheActionRuns()
    {
        var workspace = await TestWorkspace.Installed();
        // Timeline checks run before the action. A clip type outside the allowed set is refused
        // with a path naming the exact scene and clip.
        Assert.Equal("arguments.scenes[0].Clips[0].Type is not one of the allowed values.", await workspace.Refusal("video_save_timeline", new { project_id = "v", version = 1, scenes = new[] { new { Clips = new[] { new { Type = "wobble" } } } } }));
        // A poll clip also needs Props.items; a question alone is not enough.
        Assert.Equal("A poll clip needs Props.items (see video_describe_clip_types).", await workspace.Refusal("video_save_timeline", new { project_id = "v", version = 1, scenes = new[] { new { Clips = new[] { new { Type = "poll", Props = new { question = "?" } } } } } }));
        // A valid timeline reaches the host action, whose name is echoed in Action.
        Assert.Equal("HWS_APP_VIDEO_STUDIO_SAVE_TIMELINE", (await workspace.Data("video_save_timeline", new { project_id = "v", version = 1, scenes = new[] { new { Clips = new[] { new { Type = "logo" } } } } })).GetProperty("Action").GetString());
        Assert.Equal("HWS_APP_VIDEO_STUDIO_SAVE_VOICE_LINES", (await workspace.Data("video_set_voice_lines", new { project_id = "v", lines = new[] { new { Text = "Hi" } } })).GetProperty("Action").GetString());
        // A FINAL render without confirm is not queued.
        Assert.StartsWith("Not queued.", await workspace.Refusal("video_render", new { project_id = "v", kind = "FINAL" }));
        // A STILL render without at is refused for that reason, even though confirm is missing
        // too.
        Assert.StartsWith("A STILL render needs `at`", await workspace.Refusal("video_render", new { project_id = "v", kind = "STILL" }));
        // At is forwarded for a STILL render; the FINAL render below sends no At key.
        Assert.Equal("""{"ProjectId":"v","Kind":"STILL","At":2.5}""", (await workspace.Data("video_render", new { project_id = "v", kind = "STILL", at = 2.5, confirm = true })).GetProperty("Data").GetRawText());
        Assert.Equal("""{"ProjectId":"v","Kind":"FINAL"}""", (await workspace.Data("video_render", new { project_id = "v", kind = "FINAL", confirm = true })).GetProperty("Data").GetRawText());
        // Only a version, with no style field, is refused as nothing to change.
        Assert.StartsWith("Nothing to change", await workspace.Refusal("video_set_project_style", new { project_id = "v", version = 1 }));
        // Music takes a preset or an asset id, never both.
        Assert.Equal("Give music.preset or music.assetId, not both.", await workspace.Refusal("video_set_project_style", new { project_id = "v", version = 1, music = new { preset = "none", assetId = "a" } }));
        // The forwarded payload carries the project id as Id.
        Assert.Equal("v", (await workspace.Data("video_set_project_style", new { project_id = "v", version = 1, voice = "nova" })).GetProperty("Data").GetProperty("Id").GetString());
        // Giving a template id routes creation to the from-template action.
        Assert.Equal("HWS_APP_VIDEO_STUDIO_CREATE_PROJECT_FROM_TEMPLATE", (await workspace.Data("video_create_project", new { name = "Promo", template_id = "t1" })).GetProperty("Action").GetString());
        // For a brand kit, voice is forwarded as DefaultVoice.
        Assert.Equal("nova", (await workspace.Data("video_update_brand_kit", new { brand_kit_id = "k", voice = "nova" })).GetProperty("Data").GetProperty("DefaultVoice").GetString());
        // Deleting a project also needs confirmation.
        Assert.StartsWith("Not deleted.", await workspace.Refusal("video_delete_project", new { project_id = "v" }));
    }

    [Fact]
    public async Task Video_AssetsFromAFileAreUploadedToMediaFirst()
    {
        var workspace = await TestWorkspace.Installed();
        // Assets take exactly one of three sources.
        Assert.Equal("Give exactly one of media_id, url or content_base64.", await workspace.Refusal("video_add_asset", new { project_id = "v", media_id = "m", content_base64 = Hello }));
        // An existing media id passes straight through as MediaId.
        Assert.Equal("m", (await workspace.Data("video_add_asset", new { project_id = "v", media_id = "m" })).GetProperty("Data").GetProperty("MediaId").GetString());
        // Raw content needs a file name, because it is first stored as a media file.
        Assert.StartsWith("file_name is needed", await workspace.Refusal("video_add_brand_asset", new { brand_kit_id = "k", content_base64 = Hello }));
        var sent = (await workspace.Data("video_add_brand_asset", new { brand_kit_id = "k", content_base64 = Hello, file_name = "logo.png" })).GetProperty("Data");
        // The brand-asset call left exactly one file in media, and its id is the MediaId sent to
        // the action, so the upload ran first and its id was used.
        var file = Assert.Single((await workspace.Data("media_list")).GetProperty("Items").EnumerateArray());
        Assert.Equal(file.GetProperty("Id").GetString(), sent.GetProperty("MediaId").GetString());
        Assert.Equal("k", sent.GetProperty("BrandKitId").GetString());
    }

    [Fact]
    public async Task Video_VoicesAreFilteredByLanguage()
    {
        var workspace = await TestWorkspace.Installed();
        var voices = await workspace.Data("video_list_voices", new { language = "EN" });
        // Only ava and oliver match, in that order, yet Total still counts all four voices, so
        // Total is the unfiltered count.
        Assert.Equal(["ava", "oliver"], voices.GetProperty("Voices").EnumerateArray().Select(voice => voice.GetProperty("Id").GetString()));
        Assert.Equal(4, voices.GetProperty("Total").GetInt32());
        // With no language given, all four voices come back.
        Assert.Equal(4, (await workspace.Data("video_list_voices")).GetProperty("Voices").GetArrayLength());
    }
}
