/*
 * Registers the Ads Manager tool set on an McpToolRegistry. Each tool turns its MCP arguments into
 * data for one prefixed Ads Manager action, run through UserActionRunner under "Ads". Read adds
 * read-only tools whose data comes from a builder called on every invocation. Write adds write
 * tools that first run an optional guard, then rename arguments, drop "confirm", optionally
 * default PostType, and share one bucket with a writeLimit of 30. The sync and daily-report tools
 * are registered inline with their own handlers. Shared schema helpers keep project ids, ids and
 * dates validated the same way in every tool.
 */
using Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol.Protocol;
using System;
using System.Collections.Generic;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>
/// MCP tools for the Ads Manager app. Reads, sync and reports run through the
/// app's actions; posts stop at a draft until an approver approves them.
/// </summary>
public static class AdsTools
{
    /// <summary>
    /// Prepended to every action name, e.g. "SYNC_NOW" becomes "HWS_APP_ADS_MANAGER_SYNC_NOW"; the
    /// registry entry and the runner call both use the prefixed name.
    /// </summary>
    private const string Prefix = "HWS_APP_ADS_MANAGER_";
    /// <summary>
    /// One bucket shared by every tool built through Write, passed to the registry together with
    /// writeLimit 30.
    /// </summary>
    private const string Bucket = "mcp-shared-writes";
    /// <summary>
    /// The schema checks only the four-two-two digit shape of yyyy-MM-dd; it does not check
    /// calendar values.
    /// </summary>
    private const string DatePattern = @"^\d{4}-\d{2}-\d{2}$";
    /// <summary>
    /// One leading letter or digit followed by up to 127 letters, digits, dots, underscores or
    /// hyphens, so 1 to 128 characters in total: "act_1" passes, while "-a" and "" fail.
    /// </summary>
    private const string RefPattern = @"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$";

    private static string Action(string name) => Prefix + name;
    private static object Project() => McpSchema.String("Ads project id, from ads_list_projects.", pattern: RefPattern);
    /// <summary>
    /// The default description is used wherever a call gives none, as for post_id and media_ids
    /// items.
    /// </summary>
    private static object Id(string what = "Id from an earlier ads_* result.") => McpSchema.String(what, pattern: RefPattern);
    private static object Date(string what = "Date as yyyy-MM-dd.") => McpSchema.String(what, pattern: DatePattern);

    /// <summary>
    /// Tools are added in the order written here, so listings show project and read tools before
    /// sync, reports and posting tools.
    /// </summary>
    public static void Register(McpToolRegistry registry, UserActionRunner runner)
    {
        // ===== Reads. =============================================================

        Read(registry, runner, "ads_list_projects", "List Ads projects",
            "Ads Manager projects you can open. Start here; every other ads_* tool needs a project id from this list.",
            "GET_PROJECTS", McpSchema.Empty(),
            _ => new { });

        // ProjectData forwards only ProjectId, so any other argument sent to this tool is dropped.
        Read(registry, runner, "ads_get_project", "Get Ads project",
            "One Ads project. Managers see which Meta keys are set, never their values, and the member list.",
            "GET_PROJECT",
            McpSchema.Object(new { project_id = Project() }, ["project_id"]),
            call => ProjectData(call));

        // The whole argument object goes to McpArgs.Data, so since and until reach the action only
        // when the caller gives them.
        Read(registry, runner, "ads_list_campaigns", "List campaigns",
            "Campaigns with spend, reach, clicks, leads/purchases and cost per result for a date range, from the last sync.",
            "GET_CAMPAIGNS",
            McpSchema.Object(new { project_id = Project(), since = Date("Date as yyyy-MM-dd."), until = Date("Inclusive end date; default today.") }, ["project_id"]),
            call => McpArgs.Data(call.Arguments));

        // The schema requires meta_campaign_id, the Meta campaign id from the campaign list, not
        // the stored Id.
        Read(registry, runner, "ads_get_campaign_detail", "Get campaign detail",
            "One campaign with daily series and per-ad totals. include_live also asks Meta for country/placement breakdowns and review status.",
            "GET_CAMPAIGN_DETAIL",
            McpSchema.Object(new { project_id = Project(), meta_campaign_id = Id("MetaCampaignId from ads_list_campaigns, not Id."), since = Date(), until = Date(), include_live = McpSchema.Boolean("Also request live Meta detail (slower).") },
                ["project_id", "meta_campaign_id"]),
            call => McpArgs.Data(call.Arguments));

        // The schema limits period to the four listed values and limit to 1–200 before the action
        // is called.
        Read(registry, runner, "ads_list_reports", "List ads reports",
            "Stored performance reports, newest first, with AI summaries and recommendations.",
            "GET_REPORTS",
            McpSchema.Object(new { project_id = Project(),
                period = McpSchema.Enum("Optional report period.", "2H", "DAILY", "WEEKLY", "FINAL"),
                limit = McpSchema.Integer("Maximum reports (1–200).", 1, 200) },
                ["project_id"]),
            call => McpArgs.Data(call.Arguments));

        // Only the project id is forwarded; the live Meta check happens inside the action.
        Read(registry, runner, "ads_check_connection", "Check Ads connection",
            "Which Meta keys are set and what Meta reports live for the ad account, Page, Instagram, Pixel and token.",
            "GET_CONNECTION_STATUS",
            McpSchema.Object(new { project_id = Project() }, ["project_id"]),
            call => ProjectData(call));

        // ===== Sync: refreshes stored data from Meta. =============================

        registry.Add(McpToolRegistry.Tool("ads_sync_now", "Sync Ads data now",
            "Re-fetch campaigns and insights from Meta into Dorravel. Changes nothing in Meta.",
            Action("SYNC_NOW"),
            McpSchema.Object(new { project_id = Project(), days = McpSchema.Integer("Days back to re-fetch (default 3).", 1, 30) }, ["project_id"]),
            call => runner.Run(call.Context, Action("SYNC_NOW"), McpArgs.Data(call.Arguments), "Ads")));

        // ===== Reports. Sending e-mail is off by default. =========================

        registry.Add(McpToolRegistry.Tool("ads_send_daily_report", "Build / email daily ads report",
            "Builds and stores a daily report. It is not emailed unless send_email=true; emailing requires confirm_send=true after the user agrees.",
            Action("SEND_DAILY_REPORT"),
            McpSchema.Object(new { project_id = Project(), day = Date("Default yesterday."),
                send_email = McpSchema.Boolean("Email the project's recipients (default false)."),
                confirm_send = McpSchema.Boolean("True only after the user agreed to email.") }, ["project_id"]),
            async call =>
            {
                // send_email true without confirm_send true returns a text result flagged true and
                // never calls the action. When send_email is false or absent, the call goes ahead
                // whatever confirm_send says.
                if (McpArgs.Bool(call.Arguments, "send_email") && !McpArgs.Bool(call.Arguments, "confirm_send"))
                {
                    return McpResults.Text("Not sent. Ask the user to confirm, then call again with send_email=true and confirm_send=true.", true);
                }
                // send_email is renamed to Email and confirm_send is excluded, so the action never
                // receives the confirmation flag.
                var data = McpArgs.Data(call.Arguments, names: new Dictionary<string, string> { ["send_email"] = "Email" }, exclude: ["confirm_send"]);
                // If send_email was not given at all, Email is set to false explicitly, so leaving
                // the flag out also means no e-mail on the action side.
                if (!call.Arguments.TryGetProperty("send_email", out _))
                {
                    data["Email"] = false;
                }
                // This inline tool is not built through Write, so it gets no write bucket or write
                // limit; it is only marked non-read-only and non-destructive.
                return await runner.Run(call.Context, Action("SEND_DAILY_REPORT"), data, "Ads");
            }, readOnly: false, destructive: false));

        // ===== Posting: everything stops at a draft until an approver approves. ===

        Read(registry, runner, "ads_posting_status", "Check posting readiness",
            "Whether a project can post, missing Meta permissions, Instagram posts left today and project posting limits.",
            "GET_POSTING_STATUS",
            McpSchema.Object(new { project_id = Project() }, ["project_id"]),
            call => ProjectData(call));

        // The schema limits limit to 1–100 and state and target to their listed values.
        Read(registry, runner, "ads_list_posts", "List posts",
            "Draft, approval, scheduled, rejected, published and failed posts in a project.",
            "LIST_POSTS",
            McpSchema.Object(new { project_id = Project(),
                state = McpSchema.Enum("Only posts in this state.", "DRAFT", "PENDING_APPROVAL", "SCHEDULED", "PUBLISHING", "PUBLISHED", "REJECTED", "EXPIRED", "CANCELLED", "FAILED"),
                target = McpSchema.Enum("Optional post target.", "PAGE", "INSTAGRAM"),
                since = Date(), until = Date(), limit = McpSchema.Integer("Maximum posts (1–100).", 1, 100) }, ["project_id"]),
            call =>
            {
                // state is excluded and added back as a one-element States array, e.g. "DRAFT"
                // becomes States ["DRAFT"]. An empty or missing state leaves States unset.
                var data = McpArgs.Data(call.Arguments, exclude: ["state"]);
                var state = McpArgs.String(call.Arguments, "state");
                if (state.Length > 0)
                {
                    data["States"] = new[] { state };
                }
                return data;
            });

        // Uses the same project_id plus post_id schema as ads_preview_post and ads_cancel_post.
        Read(registry, runner, "ads_get_post", "Get post",
            "One post with its state, requester, approver, rejection/failure reason and live link.",
            "GET_POST", PostSchema(), call => McpArgs.Data(call.Arguments));

        Read(registry, runner, "ads_preview_post", "Preview post",
            "Checks a draft against Meta's rules and returns its per-target preview. Show this before requesting approval.",
            "PREVIEW_POST", PostSchema(), call => McpArgs.Data(call.Arguments));

        // Between one and two items, each PAGE or INSTAGRAM. The same schema objects are reused by
        // the create and update draft tools.
        var targets = McpSchema.Array("Where to post: Facebook Page, Instagram, or both.",
            McpSchema.Enum("Post target.", "PAGE", "INSTAGRAM"), 1, 2);
        var postType = McpSchema.Enum("Post type (default FEED).", "FEED", "CAROUSEL", "REEL");
        var textByTarget = McpSchema.RawObject("Optional per-platform text overrides, with PAGE and/or INSTAGRAM keys.");
        // The schema only describes the format and has no pattern, so any string passes the schema
        // check.
        var publishAt = McpSchema.String("When it should go live, ISO 8601 including a time zone.");

        // Media first, so drafts can reference it.
        registry.Add(Write(runner, "ads_upload_media", "Add media for a post",
            "Registers an image or video for posts from a public https URL or base64 contents (give one). Returns a media id for ads_create_post_draft.",
            "UPLOAD_MEDIA",
            McpSchema.Object(new { project_id = Project(), url = McpSchema.String("Public https media URL.", maxLength: 2000, pattern: "^https://"),
                content_base64 = McpSchema.String("File bytes as base64, no data: prefix.", maxLength: 35000000), file_name = McpSchema.String("File name including extension.", maxLength: 200),
                media_type = McpSchema.Enum("Media kind.", "IMAGE", "VIDEO") },
                ["project_id", "media_type"]),
            guard: call =>
            {
                // Both values are read with the same maxLength the schema declares for these
                // arguments.
                var url = McpArgs.String(call.Arguments, "url", maxLength: 2000);
                var content = McpArgs.String(call.Arguments, "content_base64", maxLength: 35000000);
                // Compares two booleans. When both url and content are given, or neither is, they
                // are equal and the guard blocks the call. When exactly one is given, e.g. a url
                // but no content (true == false), the guard returns null and the upload action
                // runs.
                return url.Length > 0 == content.Length > 0
                    ? McpResults.Text("Give exactly one of url or content_base64.", true) : null;
            }));

        // With feedDefault set, a call without post_type is sent with PostType "FEED". text
        // becomes Message and text_by_target becomes TextOverrides.
        registry.Add(Write(runner, "ads_create_post_draft", "Draft a post",
            "Creates a DRAFT post. Nothing is published. Next preview it, show the user, then request approval.",
            "CREATE_POST_DRAFT",
            McpSchema.Object(new { project_id = Project(), targets,
                text = McpSchema.String("Plain-text post body/caption; no Markdown or HTML.", minLength: 1, maxLength: 5000),
                text_by_target = textByTarget,
                link = McpSchema.String("Optional Facebook post link.", maxLength: 2000, pattern: "^https://"),
                media_ids = McpSchema.Array("Media ids from ads_upload_media; Instagram needs at least one.", Id(), maxItems: 10),
                post_type = postType, publish_at = publishAt },
                ["project_id", "targets", "text", "publish_at"]),
            names: new Dictionary<string, string> { ["text"] = "Message", ["text_by_target"] = "TextOverrides" },
            feedDefault: true));

        // Same renames as the create tool, but without feedDefault, so an omitted post_type adds
        // no PostType field.
        registry.Add(Write(runner, "ads_update_post_draft", "Edit a draft",
            "Changes a draft or rejected post. Editing an approval/scheduled post returns it to DRAFT and requires new approval.",
            "UPDATE_POST_DRAFT",
            McpSchema.Object(new { project_id = Project(), post_id = Id(), targets,
                text = McpSchema.String("Replacement plain-text post body.", minLength: 1, maxLength: 5000),
                text_by_target = textByTarget,
                link = McpSchema.String("Facebook post link.", maxLength: 2000, pattern: "^https://"),
                media_ids = McpSchema.Array("Replacement media ids.", Id(), maxItems: 10),
                post_type = postType, publish_at = publishAt },
                ["project_id", "post_id"]),
            names: new Dictionary<string, string> { ["text"] = "Message", ["text_by_target"] = "TextOverrides" }));

        // The guard passes only when confirm is true. Write then removes confirm, so the action
        // never sees it.
        registry.Add(Write(runner, "ads_request_approval", "Send a post for approval",
            "Sends a draft to project approvers. Show the preview, targets and publish time and get the user's yes before confirm=true.",
            "REQUEST_APPROVAL",
            McpSchema.Object(new { project_id = Project(), post_id = Id(), note = McpSchema.String("Optional note for the approver.", maxLength: 500),
                confirm = McpSchema.Boolean("True only after the user agreed.") }, ["project_id", "post_id", "confirm"]),
            guard: call => McpArgs.Bool(call.Arguments, "confirm")
                ? null : McpResults.Text("Not sent. Show the preview, targets and publish time, then call again with confirm=true once the user agrees.", true)));

        // No guard; the tool is marked destructive and forwards the project and post ids.
        registry.Add(Write(runner, "ads_cancel_post", "Cancel a post",
            "Cancels a draft, rejected, approval-pending or scheduled post on every target. Cannot remove an already published post.",
            "CANCEL_POST", PostSchema(), destructive: true));
    }

    /// <summary>
    /// Builds one write tool. A non-null guard result is returned as the tool's answer and the
    /// action is skipped. Otherwise the arguments are mapped with the given renames and "confirm"
    /// excluded, and the prefixed action runs under "Ads". Every write tool uses the shared bucket
    /// and writeLimit 30.
    /// </summary>
    private static McpTool Write(
        UserActionRunner runner, string name, string title, string description, string action, System.Text.Json.JsonElement schema,
        Func<McpToolCall, CallToolResult?>? guard = null, IReadOnlyDictionary<string, string>? names = null,
        bool feedDefault = false, bool destructive = false)
    {
        return McpToolRegistry.Tool(name, title, description, Action(action), schema,
            async call =>
            {
                // A missing guard, or one that returns null, lets the call proceed.
                if (guard?.Invoke(call) is { } blocked)
                {
                    return blocked;
                }
                // "confirm" is excluded for every write tool, including those that never declare
                // it.
                var data = McpArgs.Data(call.Arguments, names, ["confirm"]);
                // Only the presence of post_type is checked. A given value, whatever it is, stays
                // as McpArgs.Data mapped it.
                if (feedDefault && !call.Arguments.TryGetProperty("post_type", out _))
                {
                    data["PostType"] = "FEED";
                }
                return await runner.Run(call.Context, Action(action), data, "Ads");
            }, destructive: destructive, bucket: Bucket, writeLimit: 30);
    }

    /// <summary>
    /// A new schema is built on each call, so every tool that uses it gets its own copy.
    /// </summary>
    private static System.Text.Json.JsonElement PostSchema() => McpSchema.Object(new { project_id = Project(), post_id = Id() }, ["project_id", "post_id"]);
    private static object ProjectData(McpToolCall call) => new { ProjectId = McpArgs.String(call.Arguments, "project_id", required: true) };

    /// <summary>
    /// Builds one read-only tool. The data builder runs on each invocation, and its result goes
    /// straight to the prefixed action without a guard, bucket or write limit.
    /// </summary>
    private static void Read(McpToolRegistry registry, UserActionRunner runner, string name, string title, string description,
        string action, System.Text.Json.JsonElement schema, Func<McpToolCall, object?> data)
    {
        registry.Add(McpToolRegistry.Tool(name, title, description, Action(action), schema,
            call => runner.Run(call.Context, Action(action), data(call), "Ads"), readOnly: true));
    }
}
