/*
 * Reads a page's stored content into a JSON array of blocks, checks and normalises blocks, applies
 * edit operations, and builds outlines and issue lists of a page. CheckBlocks is the gate for new
 * and changed blocks: it walks each block and its Row columns through CheckBlock, which shares one
 * CheckState so ids and the block count span the whole input. ApplyOps edits a deep copy of the
 * page and sends every added or changed block back through CheckBlocks, passing the ids already on
 * the page so new blocks never reuse them. Outline and HtmlOutline only read blocks or HTML, using
 * regex helpers for links, headings and images.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dorravel.Workspace.App.Mcp.Services;

/// <summary>
/// Reading and changing a website page's <c>Page.ContentJson</c>: block lists,
/// outlines, HTML pages. Ids are validated, id-less blocks get a fresh
/// <c>block-…</c> id, <c>style</c> keys are checked against
/// <see cref="WebsiteCatalogue"/> and only the known <c>layout</c> keys are kept.
/// </summary>
public static class WebsitePages
{
    /// <summary>The most blocks a page keeps, rows and their columns included.</summary>
    public const int MaxBlocks = 500;

    /// <summary>
    /// How deep Rows may nest; top-level blocks are depth 1, and a Row at this depth is reported
    /// and its columns are not walked.
    /// </summary>
    private const int MaxDepth = 6;
    /// <summary>
    /// Column limit for a plain, flex or container Row.
    /// </summary>
    private const int MaxColumns = 6;
    /// <summary>
    /// Cell limit used in place of MaxColumns when a Row's Layout is "grid".
    /// </summary>
    private const int MaxGridCells = 24;
    /// <summary>
    /// Longest allowed string value in a block's data, in characters; longer values are reported,
    /// not cut.
    /// </summary>
    private const int MaxText = 100000;
    /// <summary>
    /// Ids for blocks and columns: 1 to 80 letters, digits, '-' or '_'.
    /// </summary>
    private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{1,80}$", RegexOptions.Compiled);
    /// <summary>
    /// Known style keys from the catalogue; any other style key on a block is reported as a
    /// problem.
    /// </summary>
    private static readonly HashSet<string> StyleKeys = WebsiteCatalogue.Style.Select(item => item.Key).ToHashSet();
    /// <summary>
    /// Shared across threads through Interlocked.Increment in NewBlockId, so two ids made in the
    /// same millisecond still differ in this part.
    /// </summary>
    private static int _counter;

    /// <summary>
    /// Success is true only when no problem was found; Blocks holds the checked blocks even when
    /// Success is false.
    /// </summary>
    public sealed record CheckResult(bool Success, JsonArray Blocks, List<string> Problems);

    /// <summary>
    /// Changed lists the ids touched by operations in the order they ran.
    /// </summary>
    public sealed record EditResult(bool Success, JsonArray Blocks, List<string> Changed, List<string> Problems);

    /// <summary>
    /// State shared by every CheckBlock call of one CheckBlocks run, nested Row blocks included.
    /// </summary>
    private sealed class CheckState
    {
        public List<string> Problems { get; } = [];
        /// <summary>
        /// The ids handed out or kept so far; when a taken set is passed in, it is this same set
        /// and is added to during the check.
        /// </summary>
        public HashSet<string> Ids { get; }
        public int Count { get; set; }
        /// <summary>
        /// With Fill on, catalogue defaults are merged under the caller's data and style; off, they
        /// are copied as given.
        /// </summary>
        public bool Fill { get; }

        public CheckState(bool fill, HashSet<string>? taken)
        {
            Fill = fill;
            Ids = taken ?? [];
        }
    }

    /// <summary>
    /// Alt is null when the tag has no alt attribute at all; MissingAlt is false for an alt="" or a
    /// decorative role or aria-hidden.
    /// </summary>
    private sealed record ImageInfo(string Source, string? Alt, bool MissingAlt);
    /// <summary>
    /// A list and a position in it; for an insert the Index may equal the list's Count, which
    /// appends.
    /// </summary>
    private sealed record Location(JsonArray List, int Index);

    /// <summary>The page's blocks. An old HTML page is shown as one Html block.</summary>
    public static JsonArray ParseContent(JsonNode? content)
    {
        // A cloned array keeps the caller's node free from later edits to the result.
        if (content is JsonArray array)
        {
            return (JsonArray)array.DeepClone();
        }

        // Non-string values such as numbers or objects give an empty string here, so they read as
        // an empty page.
        var text = Text(content);
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var trimmed = text.Trim();
        // Anything not shaped like a JSON array is legacy HTML or text and becomes one Html block
        // holding the trimmed text.
        if (!trimmed.StartsWith('['))
        {
            return HtmlBlock(trimmed);
        }

        // Text that starts with '[' but does not parse, for example "[b]old", is also kept as an
        // Html block rather than lost.
        try
        {
            return JsonNode.Parse(trimmed) as JsonArray ?? [];
        }
        catch (JsonException)
        {
            return HtmlBlock(trimmed);
        }
    }

    public static JsonObject ParseObject(JsonNode? value)
    {
        if (value is JsonObject existing)
        {
            return (JsonObject)existing.DeepClone();
        }

        // A JSON string holding an object is parsed; an empty, invalid or non-object string gives
        // an empty object.
        var text = Text(value);
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        try
        {
            return JsonNode.Parse(text) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Checks blocks the way the add tool does and returns the checked copy together
    /// with the problems found.
    /// </summary>
    public static CheckResult CheckBlocks(JsonNode? input, bool fill = true, HashSet<string>? taken = null)
    {
        // Created before the array check so both paths share one result shape.
        var state = new CheckState(fill, taken);
        // Anything but an array, null included, fails with a single problem and no blocks.
        if (input is not JsonArray raw)
        {
            return new CheckResult(false, [], ["blocks must be an array"]);
        }

        var blocks = new JsonArray();
        var index = 0;
        // Blocks that fail badly (not an object, unknown type) are left out of the result; others
        // are kept even with problems.
        foreach (var node in raw)
        {
            var block = CheckBlock(node, $"blocks[{index++}]", 1, state);
            if (block is not null)
            {
                blocks.Add(block);
            }
        }

        // Checked after the walk because Count grows in CheckBlock for every block met, nested
        // ones and dropped ones included.
        if (state.Count > MaxBlocks)
        {
            state.Problems.Add($"a page holds at most {MaxBlocks} blocks (this one has {state.Count})");
        }

        // Success is decided on the full problem list; only the first 25 messages are returned.
        return new CheckResult(state.Problems.Count == 0, blocks, state.Problems.Take(25).ToList());
    }

    /// <summary>
    /// Runs an edit's operations in order; the first one that fails stops the edit and
    /// reports why. On success <c>Blocks</c> is the edited page and <c>Changed</c> the
    /// ids that were touched.
    /// </summary>
    public static EditResult ApplyOps(JsonArray current, JsonArray operations)
    {
        // All edits go to this copy, so a failing operation leaves the caller's page untouched.
        var blocks = (JsonArray)current.DeepClone();
        // Recomputed on each call so it reflects the page as edited by earlier operations.
        HashSet<string> Taken() => IdsIn(blocks).ToHashSet();
        // The page's ids minus those of the given block and everything inside it, so re-checking
        // that block does not treat its own ids as duplicates.
        HashSet<string> TakenBesides(JsonObject block)
        {
            var taken = Taken();
            foreach (var id in IdsIn(new JsonArray(block.DeepClone())))
            {
                taken.Remove(id);
            }

            return taken;
        }
        var changed = new List<string>();

        var index = 0;
        foreach (var raw in operations)
        {
            if (raw is not JsonObject operation)
            {
                return EditProblem("operation must be an object");
            }

            // A missing or non-string op gives "", which falls to the unknown operation case after
            // the id lookup.
            var op = Text(operation["op"]);
            var where = $"operations[{index++}] ({op})";
            if (op == "add")
            {
                // A missing block becomes a null entry, which CheckBlocks reports as not an
                // object.
                JsonNode? value = operation["block"]?.DeepClone();
                // Fill is on, so catalogue defaults are added, and an id already on the page is
                // swapped for a new one.
                var check = CheckBlocks(new JsonArray(value), taken: Taken());
                if (!check.Success)
                {
                    return new EditResult(false, [], changed, PrefixProblems(check.Problems, where, "block"));
                }

                // The target is found after the check, so a bad block is reported before a bad
                // position.
                var (place, problem) = Target(blocks, operation);
                if (place is null)
                {
                    return EditProblem($"{where}: {problem}");
                }

                // The inserted block's id may differ from the one sent, if that one was invalid or
                // taken.
                var added = check.Blocks[0]!.DeepClone().AsObject();
                place.List.Insert(place.Index, added);
                changed.Add(Text(added["id"]));
                continue;
            }

            // Every op other than add needs an existing block id, found at any depth.
            var id = Text(operation["id"]);
            var existing = Locate(blocks, id);
            if (existing is null)
            {
                return EditProblem($"{where}: no block with id {id}");
            }

            var block = existing.List[existing.Index]!.AsObject();
            switch (op)
            {
                case "patch":
                {
                    // `field` names the data key to change; `find` must match exactly, and
                    // only once unless `all` is set.
                    var field = Text(operation["field"]) is { Length: > 0 } named ? named : "Html";
                    // Only a string value can be patched; a missing data object, a missing key or
                    // a number all give this problem.
                    if (block["data"] is not JsonObject data || data[field] is not JsonValue holder || !holder.TryGetValue<string>(out var text))
                    {
                        return EditProblem($"{where}: block {id} has no text field {field}");
                    }

                    var find = Text(operation["find"]);
                    if (find.Length == 0)
                    {
                        return EditProblem($"{where}: find is empty");
                    }

                    if (!operation.ContainsKey("replace"))
                    {
                        return EditProblem($"{where}: replace is required");
                    }

                    // Occurrences are counted without overlap: "aa" in "aaaa" counts 2.
                    var matches = CountOccurrences(text, find);
                    if (matches == 0)
                    {
                        return EditProblem($"{where}: \"{Short(find, 80)}\" isn't in {field} of block {id} (it must match exactly, as website_get_page shows it)");
                    }

                    // The count check runs before any replace, so without all: true a find that
                    // occurs twice changes nothing.
                    var every = operation["all"]?.GetValue<bool>() ?? false;
                    if (matches > 1 && !every)
                    {
                        return EditProblem($"{where}: \"{Short(find, 80)}\" is in {field} {matches} times; make find longer so it is unique, or pass all: true");
                    }

                    var replace = Text(operation["replace"]);
                    // Ordinal matching, the same as CountOccurrences, so the count and the
                    // replacement agree.
                    var mended = every ? text.Replace(find, replace, StringComparison.Ordinal) : ReplaceFirst(text, find, replace);
                    var edited = (JsonObject)block.DeepClone();
                    edited["data"]!.AsObject()[field] = mended;
                    // Fill is off so no defaults are added to an existing block; its own ids are
                    // excluded from the taken set.
                    var check = CheckBlocks(new JsonArray(edited), fill: false, taken: TakenBesides(block));
                    if (!check.Success)
                    {
                        return new EditResult(false, [], changed, PrefixProblems(check.Problems, where, $"block {id}"));
                    }

                    // The id is set back in case the check swapped it, so the block keeps its id.
                    check.Blocks[0]!.AsObject()["id"] = id;
                    existing.List[existing.Index] = check.Blocks[0]!.DeepClone();
                    break;
                }
                case "update":
                {
                    // Data and style may be missing, but when present they must be objects.
                    if (operation["data"] is not (null or JsonObject))
                    {
                        return EditProblem($"{where}: data must be an object");
                    }

                    if (operation["style"] is not (null or JsonObject))
                    {
                        return EditProblem($"{where}: style must be an object");
                    }

                    var edited = (JsonObject)block.DeepClone();
                    // Merge is shallow: each top-level key sent replaces the old value whole, so
                    // sending Columns replaces all columns of a Row.
                    edited["data"] = Merge(AsObject(edited["data"]), operation["data"] as JsonObject);
                    edited["style"] = Merge(AsObject(edited["style"]), operation["style"] as JsonObject);
                    // A style key sent as null survives Merge and is then removed by CheckBlock,
                    // which is how a style option is cleared.
                    var check = CheckBlocks(new JsonArray(edited), fill: false, taken: TakenBesides(block));
                    if (!check.Success)
                    {
                        return new EditResult(false, [], changed, PrefixProblems(check.Problems, where, $"block {id}"));
                    }

                    check.Blocks[0]!.AsObject()["id"] = id;
                    existing.List[existing.Index] = check.Blocks[0]!.DeepClone();
                    break;
                }
                case "replace":
                {
                    // A replacement without an id takes the old block's id; with its own id it
                    // keeps that one unless it is taken elsewhere.
                    var node = operation["block"]?.DeepClone();
                    if (node is JsonObject obj && obj["id"] is null)
                    {
                        obj["id"] = id;
                    }

                    // Fill is on here, so a replacement gets catalogue defaults like a new block.
                    var check = CheckBlocks(new JsonArray(node), taken: TakenBesides(block));
                    if (!check.Success)
                    {
                        return new EditResult(false, [], changed, PrefixProblems(check.Problems, where, "block"));
                    }

                    existing.List[existing.Index] = check.Blocks[0]!.DeepClone();
                    break;
                }
                case "remove":
                    // Removes the block with all blocks inside its columns.
                    existing.List.RemoveAt(existing.Index);
                    break;
                case "move":
                {
                    // The target id is read for the self-move check only; Target reads the
                    // operation again below.
                    var intoPlace = operation["into"] as JsonObject;
                    var targetId = intoPlace is not null ? Text(intoPlace["row_id"]) : Text(operation["before"] ?? operation["after"]);
                    // Stops moving a Row into one of its own columns or next to a block inside
                    // itself.
                    if (targetId.Length > 0 && Contains(block, targetId))
                    {
                        return EditProblem($"{where}: a block can't move into itself");
                    }

                    // The copy is taken before removal so the block survives it.
                    var moved = (JsonObject)block.DeepClone();
                    // Removing first means Target computes its index on the list without the moved
                    // block; moving after a later sibling in the same list then lands right after
                    // it.
                    existing.List.RemoveAt(existing.Index);
                    // With no before, after or into, the block goes to the end of the top-level
                    // list.
                    var (place, problem) = Target(blocks, operation);
                    if (place is null)
                    {
                        return EditProblem($"{where}: {problem}");
                    }

                    place.List.Insert(place.Index, moved);
                    break;
                }
                default:
                    return EditProblem($"{where}: unknown operation");
            }

            // Patch, update, replace, remove and move all record the id they were given.
            changed.Add(id);
        }

        // Problems is empty on success; each failure path returned earlier.
        return new EditResult(true, blocks, changed, []);
    }

    /// <summary>What a page's blocks say, for getting a website ready.</summary>
    public static Dictionary<string, object?> Outline(JsonArray blocks)
    {
        // These collections are filled by Describe as it recurses into Row columns, so they cover
        // the whole page.
        var issues = new List<string>();
        var headings = new List<string>();
        var links = new HashSet<string>();
        var images = 0;
        var h1 = 0;
        var textFields = new[] { "Html", "Heading", "Subtext", "Text", "Title", "Label", "ButtonLabel", "Cite", "Badge", "About" };
        var linkFields = new[] { "Url", "ButtonUrl", "LinkUrl", "SearchUrl" };
        var imageFields = new[] { "Image", "Banner", "bgImage" };

        // Builds one block's summary and records its issues, headings, links and images in the
        // outer collections.
        Dictionary<string, object?> Describe(JsonObject block)
        {
            var data = AsObject(block["data"]);
            var id = Text(block["id"]);
            var type = Text(block["type"]);
            // Only string fields count; each is reduced to plain text and empty results are
            // dropped.
            var text = textFields.Where(key => data[key] is JsonValue value && value.TryGetValue<string>(out _))
                .Select(key => PlainText(Text(data[key]))).Where(part => part.Length > 0).ToList();
            if (WebsiteCatalogue.Definition(type) is null)
            {
                issues.Add($"{id}: unknown block type {type}; the editor can't show it");
            }

            if (type == "Heading")
            {
                var level = Text(data["Level"]);
                // A Heading without a string Level counts as h2.
                var selected = level is { Length: > 0 } ? level : "h2";
                headings.Add($"{selected}: {Short(text.FirstOrDefault() ?? string.Empty, 120)}");
                if (selected == "h1")
                {
                    h1++;
                }

                if (text.Count == 0)
                {
                    issues.Add($"{id}: empty heading");
                }
            }
            // A Hero always counts as an h1, whatever its fields hold.
            if (type == "Hero")
            {
                h1++;
                headings.Add($"h1 (hero): {Short(PlainText(Text(data["Heading"])), 120)}");
            }
            if ((type == "Paragraph" || type == "Quote") && text.Count == 0)
            {
                issues.Add($"{id}: empty {type.ToLowerInvariant()}");
            }
            if (type == "Button" && (string.IsNullOrEmpty(Text(data["Url"])) || Text(data["Url"]) == "#"))
            {
                issues.Add($"{id}: button \"{Short(PlainText(Text(data["Label"])), 40)}\" goes nowhere (Url)");
            }
            if (type == "Image")
            {
                images++;
                if (string.IsNullOrEmpty(Text(data["Url"])) && string.IsNullOrEmpty(Text(data["MediaUrl"])))
                {
                    issues.Add($"{id}: image without a picture (Url)");
                }

                if (string.IsNullOrEmpty(PlainText(Text(data["Alt"]))))
                {
                    issues.Add($"{id}: image without alt text");
                }
            }
            // Matched case-insensitively with a word boundary, so "<SCRIPT" is caught and
            // "<scripted" is not.
            if (type == "Html" && Regex.IsMatch(Text(data["Html"]), "<script\\b", RegexOptions.IgnoreCase))
            {
                issues.Add($"{id}: <script> in an Html block is removed when the page is shown");
            }

            var columns = ColumnsOf(block);
            // All() is true for an empty sequence, so a Row without any columns is also reported
            // as empty.
            if (type == "Row" && columns.OfType<JsonObject>().All(column => (column["blocks"] as JsonArray ?? []).Count == 0))
            {
                issues.Add($"{id}: empty row");
            }

            foreach (var field in linkFields)
            {
                var value = Text(data[field]);
                if (value is { Length: > 0 })
                {
                    links.Add(value);
                }
            }
            foreach (var field in textFields)
            {
                var fieldText = Text(data[field]);
                foreach (var href in Hrefs(fieldText))
                {
                    if (href.Length > 0)
                    {
                        links.Add(href);
                    }
                }

                // Heading and Hero already add their own heading, so HTML headings in their fields
                // are skipped to avoid counting them twice.
                if (type != "Heading" && type != "Hero")
                {
                    foreach (var (level, heading) in HtmlHeadings(fieldText))
                    {
                        headings.Add($"{level}: {Short(heading, 120)}");
                        if (level == "h1")
                        {
                            h1++;
                        }
                    }
                }

                // A picture counts once here for each img tag found in any text field.
                foreach (var picture in Images(fieldText))
                {
                    images++;
                    if (picture.MissingAlt)
                    {
                        issues.Add($"{id}: a picture in its text has no alt text (alt=\"\" marks a decorative one)");
                    }
                }
            }

            // Image fields count when they hold a non-empty string; an Image block's own Url is
            // counted above, not here.
            foreach (var field in imageFields)
            {
                if (data[field] is not null && Text(data[field]).Length > 0)
                {
                    images++;
                }
            }

            var summary = new Dictionary<string, object?> { ["id"] = id, ["type"] = type };
            if (text.Count > 0)
            {
                summary["text"] = Short(string.Join(" · ", text), 160);
            }

            if (block["layout"] is not null)
            {
                summary["at"] = block["layout"]!.DeepClone();
            }

            if (columns.Count > 0)
            {
                summary["columns"] = columns.OfType<JsonObject>().Select(column => new Dictionary<string, object?>
                {
                    ["width"] = column["width"]?.DeepClone(),
                    ["blocks"] = (column["blocks"] as JsonArray ?? []).OfType<JsonObject>().Select(Describe).ToArray(),
                }).ToArray();
            }

            return summary;
        }

        // Non-object entries in the page are skipped; the empty-page check uses the raw count.
        var outline = blocks.OfType<JsonObject>().Select(Describe).Cast<object?>().ToArray();
        if (blocks.Count == 0)
        {
            issues.Add("the page is empty");
        }

        // The count spans Hero blocks, h1 Heading blocks and h1 tags in text fields.
        if (h1 == 0)
        {
            issues.Add("no h1 heading (a Hero, a Heading with Level h1, or an <h1> in an Html block): search engines read it as the page's title");
        }
        if (h1 > 1)
        {
            issues.Add($"{h1} h1 headings: keep one per page");
        }

        foreach (var href in links)
        {
            if (href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add($"a link uses javascript: ({Short(href, 60)}), which is removed");
            }
        }

        // Links are deduplicated by the set and at most 100 are returned.
        return new Dictionary<string, object?>
        {
            ["Blocks"] = outline,
            ["Headings"] = headings,
            ["Links"] = links.Take(100).ToArray(),
            ["Images"] = images,
            ["Issues"] = issues,
        };
    }

    /// <summary>What a standalone page holds: its <c>head</c> and where it is a <c>body</c>.</summary>
    public static Dictionary<string, object?> HtmlOutline(string html)
    {
        // The capture runs to the last </body>; without a body tag the whole text is read as the
        // body.
        var body = Regex.Match(html, "<body[\\s\\S]*?>([\\s\\S]*)</body>", RegexOptions.IgnoreCase);
        var region = body.Success ? body.Groups[1].Value : html;
        // The title is searched in the whole HTML, not only the body, and reduced to plain text.
        var title = FirstCapture("<title[^>]*>([\\s\\S]*?)</title>", html) is { } titleText ? PlainText(titleText) : string.Empty;
        // Matches only name="description" written before content; the attribute order matters.
        var metaDescription = FirstCapture("<meta\\s+name=[\"']description[\"']\\s+content=[\"']([^\"']*)[\"']", html) ?? string.Empty;
        var headings = HtmlHeadings(region).Select(item => $"{item.Level}: {Short(item.Text, 120)}").ToList();
        var links = Hrefs(region).Distinct();
        var images = Images(region);
        var plain = PlainText(region);
        var issues = new List<string>();
        if (title.Length == 0)
        {
            issues.Add("no <title>");
        }
        if (metaDescription.Length == 0)
        {
            issues.Add("no meta description (set the page's Description)");
        }

        // Headings are formatted as "h1: text" above, so the prefix identifies their level.
        var h1Count = headings.Count(heading => heading.StartsWith("h1", StringComparison.Ordinal));
        if (h1Count == 0)
        {
            issues.Add("no h1");
        }
        if (h1Count > 1)
        {
            issues.Add($"{h1Count} h1 headings");
        }

        var missingAlt = images.Count(picture => picture.MissingAlt);
        if (missingAlt > 0)
        {
            issues.Add($"{missingAlt} picture(s) without alt text");
        }

        // Group 1 is the removed count, group 2 the removed lines, one per line.
        var cleanup = Regex.Match(html, "<!-- ws-cleanup removed (\\d+):\\n([\\s\\S]*?)\\n-->");
        var removed = cleanup.Success
            ? cleanup.Groups[2].Value.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray()
            : [];
        if (cleanup.Success)
        {
            issues.Add($"{cleanup.Groups[1].Value} CSS declaration(s) removed as unsafe (see CleanupRemoved)");
        }

        // Words is 0 for an empty text, else the number of space-separated parts of the plain
        // text.
        var summary = new Dictionary<string, object?>
        {
            ["Title"] = title,
            ["Description"] = metaDescription,
            ["Canonical"] = FirstCapture("<link\\s+rel=[\"']canonical[\"']\\s+href=[\"']([^\"']*)[\"']", html),
            ["Indexable"] = !Regex.IsMatch(html, "<meta\\s+name=[\"']robots[\"']\\s+content=[\"'][^\"']*noindex", RegexOptions.IgnoreCase),
            ["Headings"] = headings.Take(60).ToArray(),
            ["Links"] = links.Take(100).ToArray(),
            ["Images"] = images.Count,
            ["Words"] = plain.Length == 0 ? 0 : plain.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length,
            ["TextStart"] = Short(plain, 600),
            ["Standalone"] = Regex.IsMatch(html, "<meta name=\"ws-standalone\" content=\"1\"/?>"),
            ["Issues"] = issues,
        };
        // CleanupRemoved is present only when the cleanup comment listed lines.
        if (removed.Length > 0)
        {
            summary["CleanupRemoved"] = removed;
        }

        return summary;
    }

    /// <summary>Plain text with the tags removed; matches the add and edit rules.</summary>
    public static string PlainText(string html) => Regex.Replace(
        Regex.Replace(Regex.Replace(html, "<(script|style)[\\s\\S]*?</\\1>", " ", RegexOptions.IgnoreCase), "<[^>]*>", " ")
            .Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">")
            .Replace("&quot;", "\"").Replace("&#39;", "'"), "\\s+", " ").Trim();

    /// <summary>The node's own text from a <see cref="JsonValue"/>; <c>""</c> when it is not a string.</summary>
    public static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text ?? string.Empty : string.Empty;

    /// <summary>The value as a <see cref="JsonObject"/>; anything else is a new empty object.</summary>
    public static JsonObject AsObject(JsonNode? node) => node as JsonObject ?? [];

    /// <summary>The id a new block gets, unique within the moment.</summary>
    public static string NewBlockId() => $"block-{Base36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}-{Base36((uint)Interlocked.Increment(ref _counter))}{RandomNumberGenerator.GetHexString(3, false).ToLowerInvariant()}";

    /// <summary>All blocks on the page, those inside the columns of a Row included.</summary>
    public static IEnumerable<JsonObject> Walk(JsonArray blocks)
    {
        // Depth first and in page order: each block comes before the blocks inside its columns.
        foreach (var block in blocks.OfType<JsonObject>())
        {
            yield return block;
            // ColumnsOf gives nothing for non-Row blocks, so only Rows recurse.
            foreach (var cell in ColumnsOf(block))
            {
                if (cell is JsonObject column && column["blocks"] is JsonArray inner)
                {
                    foreach (var nested in Walk(inner))
                    {
                        yield return nested;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One block from a model or a caller, in the shape the page editor expects. With
    /// <paramref name="state"/>'s fill on, missing <c>data</c> and <c>style</c> keys get
    /// the catalogue defaults.
    /// </summary>
    private static JsonObject? CheckBlock(JsonNode? raw, string where, int depth, CheckState state)
    {
        // Counted before any check, so even rejected entries count toward MaxBlocks.
        state.Count++;
        if (raw is not JsonObject block)
        {
            state.Problems.Add($"{where}: must be an object {{ type, data, style? }}");
            return null;
        }

        // A type that is not a string reads as "" and fails the catalogue lookup.
        var requested = Text(block["type"]);
        var definition = WebsiteCatalogue.Definition(requested);
        if (definition is null)
        {
            state.Problems.Add($"{where}: unknown type {block["type"]?.ToJsonString() ?? "null"} (website_describe_blocks lists them)");
            return null;
        }

        // The problem is recorded but the block is still built, with data from defaults only.
        if (block.ContainsKey("data") && block["data"] is not JsonObject)
        {
            state.Problems.Add($"{where}.data: must be an object");
        }

        // A style given as JSON null passes this check and is treated as no style.
        if (block.ContainsKey("style") && block["style"] is { } styleValue && styleValue is not JsonObject)
        {
            state.Problems.Add($"{where}.style: must be an object");
        }

        // The catalogue may store a type under another name; that name is what the result's type
        // becomes.
        var stored = WebsiteCatalogue.String(definition["storedAs"]);
        var storedAs = stored is { Length: > 0 } ? stored : requested;

        JsonObject data = state.Fill ? Merge(FreshDefaults(definition["data"]) as JsonObject ?? [], block["data"] as JsonObject) : block["data"]?.DeepClone() as JsonObject ?? [];
        // Same rule for style, without id renewal.
        JsonObject style = state.Fill ? Merge(AsObject(definition["style"]?.DeepClone()), block["style"] as JsonObject) : block["style"]?.DeepClone() as JsonObject ?? [];
        // ToArray takes a snapshot so keys can be removed while iterating.
        foreach (var item in style.ToArray())
        {
            if (!StyleKeys.Contains(item.Key))
            {
                state.Problems.Add($"{where}.style.{item.Key}: not a style option (website_describe_blocks lists them)");
            }
            else if (item.Value is null || item.Value.GetValueKind() == JsonValueKind.Null)
            {
                style.Remove(item.Key);
            }
        }

        // Every string value is measured, including ones filled in from defaults.
        foreach (var field in data)
        {
            if (field.Value is JsonValue value && value.TryGetValue<string>(out var text) && text?.Length > MaxText)
            {
                state.Problems.Add($"{where}.data.{field.Key}: longer than {MaxText} characters");
            }
        }

        // A missing or non-string id reads as "" and fails the pattern.
        var id = Text(block["id"]);
        var keep = IdPattern.IsMatch(id);
        // Only an id that was given but is bad is reported; a missing one silently gets a new id.
        if (block.ContainsKey("id") && !keep)
        {
            state.Problems.Add($"{where}.id: letters, digits, '-' and '_' only (or leave it out for a new id)");
        }

        // A duplicate of an id on the page or earlier in this check is replaced quietly, without a
        // problem.
        if (!keep || state.Ids.Contains(id))
        {
            id = NewId(state.Ids);
        }

        // Recorded so later blocks and columns in the same check can't take it.
        state.Ids.Add(id);
        // Built with only these four keys; any other keys on the input block are dropped.
        var result = new JsonObject { ["id"] = id, ["type"] = storedAs, ["data"] = data, ["style"] = style };
        // A block without a layout key gets none; a bad one is reported and left off.
        if (block.ContainsKey("layout"))
        {
            var layoutValue = block["layout"];
            var keys = new[] { "x", "y", "w", "h" };
            // All of x, y, w and h must be finite numbers; for example { x: 0, y: 0, w: 200 }
            // fails for the missing h.
            if (layoutValue is not JsonObject layout
                || !keys.All(key => Number(layout[key], out var number) && double.IsFinite(number)))
            {
                state.Problems.Add($"{where}.layout: {{ x, y, w, h }} in px (free-layout pages only)");
            }
            else if (depth > 1)
            {
                state.Problems.Add($"{where}.layout: only top-level blocks have a layout");
            }
            else
            {
                // Only x, y, w and h are copied, plus z and auto when valid below.
                var kept = new JsonObject { ["x"] = layout["x"]!.DeepClone(), ["y"] = layout["y"]!.DeepClone(), ["w"] = layout["w"]!.DeepClone(), ["h"] = layout["h"]!.DeepClone() };
                // z is kept when it is numeric, with no other range check.
                if (Number(layout["z"], out _))
                {
                    kept["z"] = layout["z"]!.DeepClone();
                }

                // auto is kept only when it is JSON true; false or other values are dropped.
                if (layout["auto"] is { } automatic && automatic.GetValueKind() == JsonValueKind.True)
                {
                    kept["auto"] = true;
                }

                result["layout"] = kept;
            }
        }

        // The rest checks Row columns and their nested blocks.
        if (storedAs != "Row")
        {
            return result;
        }

        // The Row itself is kept with its columns as given, and they are not walked.
        if (depth >= MaxDepth)
        {
            state.Problems.Add($"{where}: Rows nest at most {MaxDepth} deep");
            return result;
        }

        // Grid Rows allow up to 24 cells and accept spans; other layouts allow up to 6 columns.
        var grid = Text(data["Layout"]) == "grid";
        var available = grid ? MaxGridCells : MaxColumns;
        // A non-string Layout reads as "" and is reported here too.
        if (data["Layout"] is not null && Text(data["Layout"]) is not "grid" and not "flex" and not "container")
        {
            state.Problems.Add($"{where}.data.Layout: \"grid\", \"flex\" or \"container\" (or leave it out for plain columns)");
        }

        // On failure the Row is kept with its Columns value as given and nothing inside is
        // checked.
        if (data["Columns"] is not JsonArray columns || columns.Count < 1 || columns.Count > available)
        {
            state.Problems.Add($"{where}.data.Columns: 1 to {available} {(grid ? "cells" : "columns")}, each {{ width, blocks: [...] }}");
            return result;
        }

        // The Row's Columns are replaced with these rebuilt columns at the end.
        var fixedColumns = new JsonArray();
        for (var index = 0; index < columns.Count; index++)
        {
            var slot = $"{where}.data.Columns[{index}]";
            // A non-object column is reported and replaced by an empty one so the column count
            // stays the same.
            if (columns[index] is not JsonObject column)
            {
                state.Problems.Add($"{slot}: must be {{ width, blocks }}");
                // Uses NewId so the placeholder column's id does not collide with any taken id.
                fixedColumns.Add(new JsonObject { ["id"] = NewId(state.Ids), ["width"] = 50, ["blocks"] = new JsonArray() });
                continue;
            }

            if (column.ContainsKey("blocks") && column["blocks"] is not JsonArray)
            {
                state.Problems.Add($"{slot}.blocks: must be an array");
            }

            // A missing, non-numeric or non-positive width becomes an even share: 3 columns give
            // Math.Round(33.33) = 33, 6 give 17.
            var width = Number(column["width"], out var number) && number > 0 ? number : Math.Round(100.0 / columns.Count);
            var kept = new JsonArray();
            // Nested blocks go one depth deeper and share the same state, so ids and the count
            // span the whole page.
            if (column["blocks"] is JsonArray inner)
            {
                for (var slotIndex = 0; slotIndex < inner.Count; slotIndex++)
                {
                    // Nested blocks that fail badly are dropped from the column, as at the top
                    // level.
                    var checkedBlock = CheckBlock(inner[slotIndex], $"{slot}.blocks[{slotIndex}]", depth + 1, state);
                    if (checkedBlock is not null)
                    {
                        kept.Add(checkedBlock);
                    }
                }
            }

            // Column ids follow the block id rules and share the same id set, so a column can't
            // reuse a block's id.
            var childId = Text(column["id"]);
            if (!IdPattern.IsMatch(childId) || state.Ids.Contains(childId))
            {
                childId = NewId(state.Ids);
            }

            state.Ids.Add(childId);
            var fixedColumn = new JsonObject { ["id"] = childId, ["width"] = width, ["blocks"] = kept };
            if (grid)
            {
                // valid grid spans are kept; an invalid one is reported
                foreach (var (key, max) in new[] { ("span", 12), ("spanT", 12), ("spanM", 12), ("rows", 6) })
                {
                    // A key that is missing or JSON null is simply left out.
                    if (column[key] is not null && column[key]!.GetValueKind() != JsonValueKind.Null)
                    {
                        // The value must be whole and in range: a span of 3 is kept, 2.5 or 13 are
                        // reported and left out.
                        if (Number(column[key], out var span) && span >= 1 && span <= max && span == Math.Truncate(span))
                        {
                            fixedColumn[key] = span;
                        }
                        else
                        {
                            state.Problems.Add($"{slot}.{key}: a whole number from 1 to {max}");
                        }
                    }
                }
            }

            fixedColumns.Add(fixedColumn);
        }

        // Writes the rebuilt columns into data, which is already part of result.
        data["Columns"] = fixedColumns;
        return result;
    }

    /// <summary>A copy of the value with every <c>&lt;id&gt;</c> stand-in given a new id.</summary>
    private static JsonNode? FreshDefaults(JsonNode? value) => value switch
    {
        JsonArray array => new JsonArray(array.Select(FreshDefaults).ToArray()),
        JsonObject obj => Build(obj),
        _ => value?.DeepClone(),
    };

    /// <summary>
    /// Copies each key; an "id" whose value is the string "&lt;id&gt;" gets a new block id, other
    /// values are copied through FreshDefaults.
    /// </summary>
    private static JsonObject Build(JsonObject source)
    {
        var result = new JsonObject();
        foreach (var item in source)
        {
            result[item.Key] = item.Key == "id" && Text(item.Value) == "<id>" ? NewBlockId() : FreshDefaults(item.Value);
        }

        return result;
    }

    /// <summary>
    /// Shallow merge: second's top-level keys overwrite first's, and a null second gives a plain
    /// copy of first.
    /// </summary>
    private static JsonObject Merge(JsonObject first, JsonObject? second)
    {
        var result = (JsonObject)first.DeepClone();
        if (second is not null)
        {
            foreach (var item in second)
            {
                // Values are cloned because a JsonNode can have only one parent.
                result[item.Key] = item.Value?.DeepClone();
            }
        }

        return result;
    }

    /// <summary>
    /// Only a block whose type is "Row" and whose data holds a Columns array has columns; anything
    /// else gives a new empty array.
    /// </summary>
    private static JsonArray ColumnsOf(JsonObject block) =>
        Text(block["type"]) == "Row" && block["data"] is JsonObject data && data["Columns"] is JsonArray columns
            ? columns : [];

    /// <summary>A page stored as plain text or HTML shows as one Html block.</summary>
    private static JsonArray HtmlBlock(string html)
    {
        // The id is new on every call, so reading the same legacy page twice gives two different
        // ids.
        return [new JsonObject
        {
            ["id"] = NewBlockId(),
            ["type"] = "Html",
            ["data"] = new JsonObject { ["Html"] = html },
            ["style"] = new JsonObject(),
        }];
    }

    /// <summary>Finds a block by id anywhere on the page, columns of a Row included.</summary>
    private static Location? Locate(JsonArray blocks, string id)
    {
        // This level is searched first, so a match here wins over a block with the same id inside
        // a column.
        for (var index = 0; index < blocks.Count; index++)
        {
            if (blocks[index] is JsonObject block && Text(block["id"]) == id)
            {
                return new Location(blocks, index);
            }
        }

        // Then columns are searched depth first, in page order.
        foreach (var block in blocks.OfType<JsonObject>())
        {
            foreach (var cell in ColumnsOf(block))
            {
                if (cell is JsonObject column && column["blocks"] is JsonArray inner && Locate(inner, id) is { } found)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The place an add or a move points at: <c>into</c> a Row's column, <c>before</c>
    /// or <c>after</c> a block id, else the end of the page.
    /// </summary>
    private static (Location? Place, string? Problem) Target(JsonArray blocks, JsonObject operation)
    {
        // More than one of before, after and into, not counting JSON nulls, is rejected.
        if (new[] { "before", "after", "into" }.Count(key => operation[key] is not null && operation[key]!.GetValueKind() != JsonValueKind.Null) > 1)
        {
            return (null, "give only one of before, after or into");
        }

        // An into that is not an object is ignored here and falls through to before, after or the
        // end of the page.
        if (operation["into"] is JsonObject into)
        {
            var rowId = Text(into["row_id"]);
            var row = Locate(blocks, rowId);
            if (row?.List[row.Index] is not JsonObject parent || Text(parent["type"]) != "Row")
            {
                return (null, $"no Row with id {rowId}");
            }

            // A missing or non-numeric column gives -1, which finds no cell; a fractional one is
            // truncated, so 1.7 reads as column 1.
            var column = Number(into["column"], out var number) ? (int)number : -1;
            // ElementAtOrDefault returns null outside the range, so a bad index reaches the
            // problem below.
            var cell = ColumnsOf(parent).ElementAtOrDefault(column);
            if (cell is not JsonObject inner)
            {
                return (null, $"Row {rowId} has no column {column} (columns count from 0)");
            }

            // A column without a blocks array gets an empty one, so the insert has a list to go
            // into.
            if (inner["blocks"] is not JsonArray list)
            {
                list = [];
                inner["blocks"] = list;
            }

            return (new Location(list, list.Count), null);
        }

        // When both are absent this reads "", but it is only used when one is given.
        var beside = Text(operation["before"] ?? operation["after"]);
        // A before or after holding JSON null still counts as given here and then finds no block.
        if (operation["before"] is not null || operation["after"] is not null)
        {
            var neighbour = Locate(blocks, beside);
            if (neighbour is null)
            {
                return (null, $"no block with id {beside}");
            }

            // before inserts at the neighbour's index and after at the next one; a neighbour at
            // index 2 gives 2 or 3.
            return (new Location(neighbour.List, neighbour.Index + (operation["after"] is null ? 0 : 1)), null);
        }

        // No position given: append to the top-level list.
        return (new Location(blocks, blocks.Count), null);
    }

    /// <summary>A block, or any block inside it, holds <paramref name="id"/>.</summary>
    private static bool Contains(JsonObject block, string id)
    {
        // The block is cloned because a JsonArray can only hold a node with no parent.
        return Walk(new JsonArray(block.DeepClone())).Any(item => Text(item["id"]) == id);
    }

    /// <summary>
    /// Yields block ids and Row column ids, since both share one id space.
    /// </summary>
    private static IEnumerable<string> IdsIn(JsonArray blocks)
    {
        foreach (var block in Walk(blocks))
        {
            if (Text(block["id"]) is { Length: > 0 } own)
            {
                yield return own;
            }

            // Walk does not visit columns themselves, so column ids are read here from each Row.
            foreach (var cell in ColumnsOf(block))
            {
                if (cell is JsonObject column && Text(column["id"]) is { Length: > 0 } child)
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Used for problems found before any check, so Changed is empty.
    /// </summary>
    private static EditResult EditProblem(string problem) => new(false, [], [], [problem]);

    /// <summary>Prefixes every problem with where it happened and names the block in place of <c>blocks[0]</c>.</summary>
    private static List<string> PrefixProblems(IEnumerable<string> problems, string at, string replacement) => problems
        .Select(problem => $"{at}: {Regex.Replace(problem, "^blocks\\[0\\]", replacement)}")
        .ToList();

    /// <summary>
    /// Loops until an id is found that Add accepts, then removes it again so the caller adds it
    /// when it takes the id.
    /// </summary>
    private static string NewId(HashSet<string> ids)
    {
        string id;
        do
        {
            id = NewBlockId();
        } while (!ids.Add(id));
        ids.Remove(id);
        return id;
    }

    /// <summary>
    /// Builds the digits from the lowest up by inserting at the front; for example 36 gives "10"
    /// and 71 gives "1z".
    /// </summary>
    private static string Base36(long value)
    {
        if (value == 0)
        {
            return "0";
        }

        var builder = new StringBuilder();
        // Dividing by 36 each turn drops the digit just written.
        for (; value > 0; value /= 36)
        {
            builder.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Number is 0 whenever the read fails, so callers must check the result.
    /// </summary>
    private static bool Number(JsonNode? node, out double number)
    {
        number = 0;
        // Succeeds only when the JSON value can be read as a double; a string such as "5" gives
        // false.
        return node is JsonValue value && value.TryGetValue(out number);
    }

    private static int CountOccurrences(string value, string find)
    {
        var count = 0;
        // Continuing after the whole match counts without overlap; find must not be empty or this
        // would not end, which ApplyOps rules out.
        for (var position = 0; (position = value.IndexOf(find, position, StringComparison.Ordinal)) >= 0; position += find.Length)
        {
            count++;
        }

        return count;
    }

    private static string ReplaceFirst(string value, string find, string replacement)
    {
        var position = value.IndexOf(find, StringComparison.Ordinal);
        // Only the first ordinal match is replaced; no match returns the value unchanged.
        return position < 0 ? value : value[..position] + replacement + value[(position + find.Length)..];
    }

    /// <summary>
    /// Cuts to length - 1 characters plus an ellipsis, so the result is at most length characters:
    /// Short("abcdef", 4) gives "abc…".
    /// </summary>
    private static string Short(string value, int length = 120) => value.Length <= length ? value : value[..(length - 1)] + "…";

    /// <summary>
    /// Only quoted href values are found; an unquoted href is not.
    /// </summary>
    private static IEnumerable<string> Hrefs(string html) =>
        Regex.Matches(html, "href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase)
            .Select(match => match.Groups[1].Value);

    /// <summary>
    /// Only h1 to h3 are found, and the backreference makes the closing tag match the opening
    /// level; the text is reduced to plain text.
    /// </summary>
    private static IEnumerable<(string Level, string Text)> HtmlHeadings(string html) =>
        Regex.Matches(html, "<(h[1-3])\\b[^>]*>([\\s\\S]*?)</\\1>", RegexOptions.IgnoreCase)
            .Select(match => (match.Groups[1].Value.ToLowerInvariant(), PlainText(match.Groups[2].Value)));

    /// <summary>
    /// One entry per img tag, read in document order.
    /// </summary>
    private static List<ImageInfo> Images(string html) =>
        Regex.Matches(html, "<img\\b[^>]*>", RegexOptions.IgnoreCase)
            .Select(match =>
            {
                var tag = match.Value;
                // alt="" matches with an empty capture, so an empty alt counts as present.
                var alt = Regex.Match(tag, "\\balt\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
                // role="presentation", role="none" or aria-hidden="true" mark the picture as
                // decorative, so a missing alt is not flagged.
                var decorative = Regex.IsMatch(tag, "\\brole\\s*=\\s*[\"']?(presentation|none)\\b", RegexOptions.IgnoreCase)
                    || Regex.IsMatch(tag, "\\baria-hidden\\s*=\\s*[\"']?true\\b", RegexOptions.IgnoreCase);
                var source = Regex.Match(tag, "src\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
                // MissingAlt is true only when there is no alt attribute and the tag is not
                // decorative.
                return new ImageInfo(source.Success ? source.Groups[1].Value : string.Empty, alt.Success ? alt.Groups[1].Value : null, !alt.Success && !decorative);
            })
            .ToList();

    /// <summary>
    /// Case-insensitive; gives group 1 of the first match, or null when nothing matches.
    /// </summary>
    private static string? FirstCapture(string pattern, string value) => Regex.Match(value, pattern, RegexOptions.IgnoreCase) is { Success: true } match ? match.Groups[1].Value : null;
}
