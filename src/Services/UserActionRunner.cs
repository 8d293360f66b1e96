using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.Mcp.Models;
using ModelContextProtocol.Protocol;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace Dorravel.Workspace.App.Mcp.Services;

// Runs an action as the authenticated user. Downstream permission gates see the
// user's own role
// assignments, so a user allowed to star
// a job can star it through Claude. Never uses an app role.
public sealed class UserActionRunner
{
    public async Task<CallToolResult> Run(
        McpExecutionContext context,
        string action,
        object data,
        string app)
    {
        var outcome = await Invoke(context, action, data, app);
        return outcome.Error ?? McpResults.Data(outcome.Data);
    }

    // Same as Run but hands back the raw *Result object instead of serialized JSON. A tool that
    // needs server-side access to that object calls this and serializes it itself,
    // without the JSON round trip Run does.
    public async Task<ActionResponse> Invoke(McpExecutionContext context, string action, object data, string app)
    {
        try
        {
            var result = await context.UserContext.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = action,
                Data = data
            });
            // RunAction catches downstream failures itself and hands back Success=false with the
            // ErrorCode the app set. Map it to that app's specific message rather than a blanket
            // "try again". A missing ErrorCode is reported as ACTION_FAILED.
            string errorCode = string.IsNullOrWhiteSpace(result.ErrorCode) ? "ACTION_FAILED" : result.ErrorCode;
            // On failure this code matches the one FromApiResult shows, because both fall back to
            // ACTION_FAILED in the same way.
            return result.Success
                ? new ActionResponse(result.Data, null, null)
                : new ActionResponse(null, FromApiResult(result, app), errorCode);
        }
        catch
        {
            // Any exception lands here, not only a lost connection. The cause is not kept, only
            // ACTION_FAILED.
            return new ActionResponse(null, McpResults.Text(app + " didn't answer. Try again shortly.", true), "ACTION_FAILED");
        }
    }

    // File-carrying counterpart of Run. RunAction can't send a file (it only
    // serializes Action+Data to JSON), so this builds the DorravelWorkspaceComponentFormActionRequest
    // RunFormAction takes -- the bytes wrapped in a real IFormFile, plus the full tool input serialized
    // as MetaData. Mirrors Invoke's catch-all error handling.
    public async Task<CallToolResult> RunForm(
        McpExecutionContext context,
        string action,
        object data,
        UploadFile file,
        string app)
    {
        // The stream must stay open until RunFormAction has read the file. await using disposes it
        // only when this method returns, after both the call and the catch.
        await using var stream = new MemoryStream(file.Bytes, writable: false);
        // The form field is always named "FormFile" and spans the whole array, from offset 0 to
        // Bytes.LongLength. An empty upload gives a zero-length file.
        var formFile = new FormFile(stream, 0, file.Bytes.LongLength, "FormFile", file.Name)
        {
            Headers = new HeaderDictionary(),
            ContentType = file.ContentType
        };

        try
        {
            var result = await context.UserContext.RunFormAction(new DorravelWorkspaceComponentFormActionRequest
            {
                Action = action,
                Data = data,
                MetaData = JsonSerializer.Serialize(data, McpSchema.Options),
                FormFile = formFile
            });

            return FromApiResult(result, app);
        }
        catch
        {
            return McpResults.Text(app + " didn't answer. Try again shortly.", true);
        }
    }

    // Failed calls come back as a short error text naming the app and its error code.
    // ErrorCode is the downstream app's own error constant; when none was recorded,
    // ACTION_FAILED is used. Message and AdditionalErrorInformation are added only
    // when present.
    public static CallToolResult FromApiResult(APIResult result, string app)
    {
        if (result.Success)
        {
            return McpResults.Data(result.Data);
        }

        var code = string.IsNullOrWhiteSpace(result.ErrorCode)
            ? "ACTION_FAILED"
            : result.ErrorCode;

        // These three codes mean the sign-in itself was refused. The reply asks the user to sign
        // in again and drops the code and any detail from the app.
        if (code is "USER_NOT_FOUND" or "UNAUTHORIZED" or "TOKEN_EXPIRED")
        {
            return McpResults.Text(
                "Your Dorravel sign-in has expired or doesn't include access to this app. " +
                "Sign in again and retry.",
                true);
        }

        // Echo the app's own reason for the refusal, when it gave one, so the model has
        // something to repair from. Both parts pass through SafeDetail before they are relayed.
        var detail = McpResults.SafeDetail(result.Message);
        var info = McpResults.SafeDetail(result.AdditionalErrorInformation);

        // With app "Jobs", code ACTION_FAILED and no detail or info, the text is "Jobs refused the
        // request (ACTION_FAILED)". A detail adds ": detail" and info adds " (info)".
        return McpResults.Text(
            $"{app} refused the request ({code})" +
            $"{(detail.Length > 0 ? ": " + detail : string.Empty)}" +
            $"{(info.Length > 0 ? " (" + info + ")" : string.Empty)}",
            true);
    }

    // Extracts the scalar string Data from a tool result, or null when the result is an
    // error, carries no text content, or its text is not a JSON string.
    public static string DataString(CallToolResult result)
    {
        // IsError is nullable, so null counts as success. Only the first content block is read.
        if (result.IsError == true || result.Content.Count == 0 ||
            result.Content[0] is not TextContentBlock block)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(block.Text);
            // The text "\"abc\"" gives abc. The texts "42" and "null", an object, or text that is
            // not valid JSON all give null.
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

// Outcome of one user-bound app action: Success carries the app's Data, and the
// Error/ErrorCode pair is populated together when the downstream call failed --
// Error is the model-facing tool result, ErrorCode the app's own error constant.
public sealed record ActionResponse(object Data, CallToolResult Error, string ErrorCode)
{
    /// <summary>
    /// Success depends only on Error, so a successful response may still carry null Data.
    /// </summary>
    public bool Success => Error is null;
}

// One uploaded file. Bytes is the payload; Name and ContentType describe it.
public sealed record UploadFile(byte[] Bytes, string Name, string ContentType);
