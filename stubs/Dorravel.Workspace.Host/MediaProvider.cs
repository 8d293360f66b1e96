// Stand-in for the Dorravel Workspace media provider: a small working replacement that keeps uploaded
// files in memory and answers only from them. A private file is seen only by the user who uploaded it.
using System.Text.Json.Nodes;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Host;

public sealed class MediaProvider
{
    private const string Prefix = "HWS_PROVIDER_MEDIA_";

    /// <summary>The media types, each with the content types it takes.</summary>
    private static readonly (string Id, string Name, string ContentType)[] Types =
    [
        ("4a1d0c52-9d7e-4f0b-8b61-000000000001", "Image", "image/"),
        ("4a1d0c52-9d7e-4f0b-8b61-000000000002", "Video", "video/"),
        ("4a1d0c52-9d7e-4f0b-8b61-000000000003", "Audio", "audio/"),
        ("4a1d0c52-9d7e-4f0b-8b61-000000000004", "Document", ""),
    ];

    private readonly List<(JsonObject Info, byte[] Bytes)> _files = [];

    public MediaProvider(WorkspaceContext host)
    {
        host.Handle(Prefix + "UPLOAD_MEDIA", call => Locked(() =>
        {
            if (call.File is null) return WorkspaceContext.Fail(Prefix + "NO_FILE", "The upload holds no file.");
            using var stream = new MemoryStream();
            call.File.CopyTo(stream);
            var data = call.Data;
            var replaced = Database.Text(data["MediaId"]);
            if (replaced.Length > 0 && Find(replaced, call.User) is null) return NotFound(replaced);
            var type = Types.FirstOrDefault(item => item.Id == Database.Text(data["MediaType"]));
            if (type.Id is null) type = Types.First(item => call.File.ContentType.StartsWith(item.ContentType, StringComparison.OrdinalIgnoreCase));
            var id = replaced.Length > 0 ? replaced : Guid.NewGuid().ToString();
            _files.RemoveAll(file => Database.Text(file.Info["Id"]) == id);
            var info = new JsonObject
            {
                ["Id"] = id,
                ["FileName"] = Database.Text(data["FileName"]) is { Length: > 0 } name ? name : call.File.FileName,
                ["Title"] = Database.Text(data["Title"]),
                ["Visibility"] = Database.Text(data["Visibility"]) is { Length: > 0 } visibility ? visibility : "Private",
                ["FolderId"] = data["FolderId"]?.DeepClone(),
                ["MediaType"] = type.Id,
                ["MediaTypeName"] = type.Name,
                ["Description"] = data["Description"]?.DeepClone(),
                ["Caption"] = data["Caption"]?.DeepClone(),
                ["ContentType"] = call.File.ContentType,
                ["Size"] = stream.Length,
                ["CreatedBy"] = call.User?.Id.ToString(),
                ["CreatedOn"] = DateTime.UtcNow,
            };
            _files.Add((info, stream.ToArray()));
            return WorkspaceContext.Ok(new { Id = id });
        }));
        host.Handle(Prefix + "GET_MEDIA", call => Locked(() =>
        {
            var settings = call.Data["SelectSettings"] as JsonObject ?? [];
            var page = Math.Max(1, settings["Page"]?.GetValue<int>() ?? 1);
            var size = Math.Max(1, settings["PageSize"]?.GetValue<int>() ?? 25);
            var type = Database.Text(call.Data["MediaType"]);
            var text = Database.Text(call.Data["FilterText"]);
            var found = Visible(call.User).Where(file => type.Length == 0 || Database.Text(file["MediaType"]) == type)
                .Where(file => text.Length == 0 || new[] { "FileName", "Title", "Description" }.Any(key => Database.Text(file[key]).Contains(text, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            return WorkspaceContext.Ok(new { Items = new JsonArray(found.Skip((page - 1) * size).Take(size).Select(file => file.DeepClone()).ToArray()), Total = found.Count, Page = page, PageSize = size });
        }));
        host.Handle(Prefix + "GET_MEDIA_BY_TYPE", call => Locked(() => WorkspaceContext.Ok(new JsonArray(Visible(call.User)
            .Where(file => Database.Text(file["MediaTypeName"]).Equals(Database.Text(call.Data["MediaTypeName"]), StringComparison.OrdinalIgnoreCase))
            .Select(file => file.DeepClone()).ToArray()))));
        host.Handle(Prefix + "GET_LOOKUPS", _ => WorkspaceContext.Ok(new { MediaTypes = Types.Select(type => new { type.Id, type.Name }).ToArray() }));
        host.Handle(Prefix + "GET_MEDIA_URL_BY_ID", call => Locked(() => Address(Database.Text(call.Data["Id"]), call.User, "")));
        host.Handle(Prefix + "GET_DOWNLOAD_URL", call => Locked(() => Address(Database.Text(call.Data["Media"]), call.User, "?download=1")));
        host.Handle(Prefix + "GET_MEDIA_STORAGE_INFO", _ => Locked(() =>
            WorkspaceContext.Ok(new { Files = _files.Count, Bytes = _files.Sum(file => (long)file.Bytes.Length), Storage = "In memory on the Workspace host" })));
        host.Handle(Prefix + "DELETE_MEDIA", call => Locked(() =>
        {
            var id = Database.Text(call.Data["Id"]);
            if (Find(id, call.User) is null) return NotFound(id);
            _files.RemoveAll(file => Database.Text(file.Info["Id"]) == id);
            return WorkspaceContext.Ok(new { Id = id, Deleted = true });
        }));
    }

    private IEnumerable<JsonObject> Visible(WorkspaceUser? user) => _files.Select(file => file.Info).Reverse()
        .Where(file => Database.Text(file["Visibility"]) == "Public" || user is null || Database.Text(file["CreatedBy"]) == user.Id.ToString());

    private JsonObject? Find(string id, WorkspaceUser? user) => Visible(user).FirstOrDefault(file => Database.Text(file["Id"]) == id);

    private APIResult Address(string id, WorkspaceUser? user, string query) => Find(id, user) is { } file
        ? WorkspaceContext.Ok(new { Url = $"/media/{id}/{Uri.EscapeDataString(Database.Text(file["FileName"]))}{query}" })
        : NotFound(id);

    private static APIResult NotFound(string id) => WorkspaceContext.Fail(Prefix + "MEDIA_NOT_FOUND", $"No media with id {id}.");

    private T Locked<T>(Func<T> action)
    {
        lock (_files) return action();
    }
}
