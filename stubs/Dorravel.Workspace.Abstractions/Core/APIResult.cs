// Stand-in for the Dorravel Workspace host's contract: the result envelope every component action answers with.
namespace Dorravel.Workspace.Abstractions.Core;

public class APIResult
{
    public bool Success { get; set; }
    public string? SuccessCode { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public string? AdditionalErrorInformation { get; set; }
    public object? Data { get; set; }
    public object? Meta { get; set; }
}

public class SuccessCode
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;

    public APIResult GetAPIResult() => new() { Success = true, SuccessCode = Code, Message = Message, Meta = new { } };
}
