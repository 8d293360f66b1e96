/*
 * Exercises the JSON-RPC layer of McpApp directly: version negotiation on initialize, ping,
 * notifications, unknown methods and malformed requests, reading the HTTP status and body that
 * TestWorkspace.Post unwraps. None of these tests needs the install phases.
 */
namespace Dorravel.Workspace.App.Mcp.Tests;

public class ProtocolTests
{
    [Fact]
    public async Task Initialize_AnswersTheAskedVersionOnlyWhenSupported()
    {
        var workspace = new TestWorkspace();
        var supported = await workspace.Rpc("initialize", new { protocolVersion = "2025-03-26" });
        Assert.Equal("2025-03-26", supported.GetProperty("result").GetProperty("protocolVersion").GetString());
        // Rpc always sends id 7, and the response echoes it.
        Assert.Equal(7, supported.GetProperty("id").GetInt32());
        var unsupported = await workspace.Rpc("initialize", new { protocolVersion = "2024-10-07" });
        // An unsupported requested version gets the server's own version instead of an error, and
        // the capabilities still list tools.
        Assert.Equal("2025-06-18", unsupported.GetProperty("result").GetProperty("protocolVersion").GetString());
        Assert.True(unsupported.GetProperty("result").GetProperty("capabilities").TryGetProperty("tools", out _));
    }

    [Fact]
    public async Task Ping_AnswersAnEmptyResult()
    {
        var (status, body) = await new TestWorkspace().Post(new { jsonrpc = "2.0", id = 1, method = "ping" });
        Assert.Equal(200, status);
        Assert.Empty(body.GetProperty("result").EnumerateObject());
    }

    [Fact]
    public async Task Notification_Is202WithAnEmptyBody()
    {
        var (status, body) = await new TestWorkspace().Post(new { jsonrpc = "2.0", method = "notifications/initialized" });
        Assert.Equal(202, status);
        // A notification has no body, so Post returns the default JsonElement, whose kind is
        // Undefined.
        Assert.Equal(System.Text.Json.JsonValueKind.Undefined, body.ValueKind);
    }

    [Fact]
    public async Task UnknownMethod_IsMethodNotFound()
    {
        var body = await new TestWorkspace().Rpc("resources/list");
        // This is the JSON-RPC method-not-found code.
        Assert.Equal(-32601, body.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task RequestWithoutJsonRpc2_IsInvalidRequest()
    {
        var (_, body) = await new TestWorkspace().Post(new { jsonrpc = "1.0", id = 3, method = "ping" });
        // This is the invalid-request code, and the id is still echoed although the request was
        // rejected.
        Assert.Equal(-32600, body.GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(3, body.GetProperty("id").GetInt32());
    }
}
