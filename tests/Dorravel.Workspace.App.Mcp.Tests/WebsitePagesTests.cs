/*
 * Unit-tests the static helpers of WebsitePages on JSON built from literals, with no workspace.
 * CheckBlocks validates and normalizes a block array, ApplyOps runs edit operations on a copy of a
 * page, Outline lists problems in a block page, and HtmlOutline reads a rendered document. The
 * expected problem lists are compared exactly and in order, so they pin down both the wording and
 * the order in which checks report.
 */
using System.Text.Json.Nodes;
using Dorravel.Workspace.App.Mcp.Services;

namespace Dorravel.Workspace.App.Mcp.Tests;

public class WebsitePagesTests
{
    private static JsonArray Json(string text) => JsonNode.Parse(text)!.AsArray();

    /// <summary>
    /// Outline returns a dictionary whose Issues entry is a List&lt;string&gt;; this cast fails if
    /// that type changes.
    /// </summary>
    private static List<string> Issues(string blocks) => ((List<string>)WebsitePages.Outline(Json(blocks))["Issues"]!);

    [Fact]
    public void CheckBlocks_ReportsEachProblemAndFillsDefaults()
    {
        var result = WebsitePages.CheckBlocks(Json("""
            [
              { "type": "Nope" },
              { "type": "Heading", "style": { "glow": 1, "align": null } },
              { "type": "Row", "data": { "Columns": [] } },
              { "type": "Grid", "data": { "Layout": "grid", "Columns": [ { "span": 13, "blocks": [ { "type": "Paragraph", "layout": { "x": 0, "y": 0, "w": 1, "h": 1 } } ] } ] } },
              { "type": "Row", "data": { "Layout": "masonry", "Columns": [ { "width": 100 } ] } },
              { "type": "Paragraph", "id": "has space", "layout": { "x": "1", "y": 0, "w": 1, "h": 1 } }
            ]
            """));
        // Each block carries one fault, reported under its own blocks[i] path. An empty Columns
        // list is out of the 1 to 6 range, span 13 is above 12, "1" as a string is not a number,
        // and in block 3 the nested layout is reported before the column span. The null align in
        // block 1 draws no problem.
        Assert.False(result.Success);
        Assert.Equal(
        [
            "blocks[0]: unknown type \"Nope\" (website_describe_blocks lists them)",
            "blocks[1].style.glow: not a style option (website_describe_blocks lists them)",
            "blocks[2].data.Columns: 1 to 6 columns, each { width, blocks: [...] }",
            "blocks[3].data.Columns[0].blocks[0].layout: only top-level blocks have a layout",
            "blocks[3].data.Columns[0].span: a whole number from 1 to 12",
            "blocks[4].data.Layout: \"grid\", \"flex\" or \"container\" (or leave it out for plain columns)",
            "blocks[5].id: letters, digits, '-' and '_' only (or leave it out for a new id)",
            "blocks[5].layout: { x, y, w, h } in px (free-layout pages only)",
        ], result.Problems);

        // Both ids are "a", Card is not a plain block type, align is null, and layout has an extra
        // key q; all of this passes and is normalized.
        var good = WebsitePages.CheckBlocks(Json("""[ { "id": "a", "type": "Card" }, { "id": "a", "type": "Heading", "style": { "align": null }, "layout": { "x": 1, "y": 2, "w": 3, "h": 4, "q": 5 } } ]"""));
        Assert.True(good.Success);
        var card = good.Blocks[0]!;
        // A Card becomes a Row with container layout, and its column gets a generated id starting
        // "block-".
        Assert.Equal("Row", card["type"]!.GetValue<string>());
        Assert.Equal("container", card["data"]!["Layout"]!.GetValue<string>());
        Assert.StartsWith("block-", card["data"]!["Columns"]![0]!["id"]!.GetValue<string>());
        // The duplicate id is replaced with a new one.
        Assert.NotEqual("a", good.Blocks[1]!["id"]!.GetValue<string>());
        // The null style value and the extra layout key are dropped, and the Heading gets Level h2
        // by default.
        Assert.Equal("""{}""", good.Blocks[1]!["style"]!.ToJsonString());
        Assert.Equal("""{"x":1,"y":2,"w":3,"h":4}""", good.Blocks[1]!["layout"]!.ToJsonString());
        Assert.Equal("h2", good.Blocks[1]!["data"]!["Level"]!.GetValue<string>());
    }

    [Fact]
    public void ApplyOps_RunsEachOperationAndStopsAtTheFirstFailureWithoutTouchingThePage()
    {
        var page = Json("""
            [
              { "id": "h", "type": "Heading", "data": { "Heading": "Hi", "Level": "h1" }, "style": {} },
              { "id": "p", "type": "Paragraph", "data": { "Html": "a b a" }, "style": {} },
              { "id": "r", "type": "Row", "data": { "Columns": [ { "id": "c0", "width": 50, "blocks": [] }, { "id": "c1", "width": 50, "blocks": [] } ] }, "style": {} }
            ]
            """);
        // A snapshot of the page, compared at the end to show that ApplyOps edits a copy.
        var original = page.ToJsonString();
        // Traced in order: p's Html "a b a" becomes "z b z", p moves into column 1 of row r, h is
        // updated, p is replaced in place by a Quote that keeps id p, b is added before h, and h
        // is removed, leaving b and r at the top level.
        var edit = WebsitePages.ApplyOps(page, Json("""
            [
              { "op": "patch", "id": "p", "find": "a", "replace": "z", "all": true },
              { "op": "move", "id": "p", "into": { "row_id": "r", "column": 1 } },
              { "op": "update", "id": "h", "data": { "Heading": "Hello" }, "style": { "align": "center" } },
              { "op": "replace", "id": "p", "block": { "type": "Quote", "data": { "Text": "Q" } } },
              { "op": "add", "block": { "id": "b", "type": "Button" }, "before": "h" },
              { "op": "remove", "id": "h" }
            ]
            """));
        Assert.True(edit.Success, string.Join("; ", edit.Problems));
        // Changed lists each operation's target id in order, including the added and the removed
        // block.
        Assert.Equal(["p", "p", "h", "p", "b", "h"], edit.Changed);
        Assert.Equal(["b", "r"], edit.Blocks.Select(block => block!["id"]!.GetValue<string>()));
        // The replacement stays where p was moved, the first block of column 1 in r.
        var moved = edit.Blocks[1]!["data"]!["Columns"]![1]!["blocks"]![0]!;
        Assert.Equal("Quote", moved["type"]!.GetValue<string>());
        Assert.Equal(original, page.ToJsonString());

        // Runs operations against the untouched page and expects exactly one problem.
        string Problem(string operations) => Assert.Single(WebsitePages.ApplyOps(page, Json(operations)).Problems);
        // "a" occurs twice in "a b a", so a patch without all: true is ambiguous.
        Assert.Equal("operations[0] (patch): \"a\" is in Html 2 times; make find longer so it is unique, or pass all: true", Problem("""[ { "op": "patch", "id": "p", "find": "a", "replace": "z" } ]"""));
        Assert.Equal("operations[0] (patch): block h has no text field Html", Problem("""[ { "op": "patch", "id": "h", "find": "a", "replace": "z" } ]"""));
        Assert.Equal("operations[0] (move): a block can't move into itself", Problem("""[ { "op": "move", "id": "r", "into": { "row_id": "r", "column": 0 } } ]"""));
        Assert.Equal("operations[0] (add): give only one of before, after or into", Problem("""[ { "op": "add", "block": { "type": "Button" }, "before": "h", "after": "p" } ]"""));
        // Row r has two columns, so index 5 is out of range.
        Assert.Equal("operations[0] (add): Row r has no column 5 (columns count from 0)", Problem("""[ { "op": "add", "block": { "type": "Button" }, "into": { "row_id": "r", "column": 5 } } ]"""));
        // Style problems inside an update are prefixed with the block id.
        Assert.Equal("operations[0] (update): block h.style.glow: not a style option (website_describe_blocks lists them)", Problem("""[ { "op": "update", "id": "h", "style": { "glow": 1 } } ]"""));
        // The first operation succeeds. The second is checked for its id before its name, so the
        // missing id is reported instead of the unknown operation.
        Assert.Equal("operations[1] (spin): no block with id x", Problem("""[ { "op": "remove", "id": "p" }, { "op": "spin", "id": "x" } ]"""));
        Assert.Equal("operations[0] (spin): unknown operation", Problem("""[ { "op": "spin", "id": "p" } ]"""));
    }

    [Fact]
    public void Outline_NamesWhatLooksWrongOnAPage()
    {
        // An empty page gets two issues, and the second one names every way a page can supply an
        // h1.
        Assert.Equal(["the page is empty", "no h1 heading (a Hero, a Heading with Level h1, or an <h1> in an Html block): search engines read it as the page's title"], Issues("[]"));
        // Per-block issues come first in block order, then page-wide ones. The empty h1 Heading
        // and the <h1> in the Html block together make two h1 headings. A "#" Url counts as going
        // nowhere, and the Image with no data gets both the missing-picture and the missing-alt
        // issue.
        Assert.Equal(
        [
            "e: empty heading",
            "b: button \"Go\" goes nowhere (Url)",
            "i: image without a picture (Url)",
            "i: image without alt text",
            "s: <script> in an Html block is removed when the page is shown",
            "r: empty row",
            "2 h1 headings: keep one per page",
            "a link uses javascript: (javascript:run()), which is removed",
        ], Issues("""
            [
              { "id": "e", "type": "Heading", "data": { "Level": "h1" } },
              { "id": "b", "type": "Button", "data": { "Label": "Go", "Url": "#" } },
              { "id": "i", "type": "Image", "data": { } },
              { "id": "s", "type": "Html", "data": { "Html": "<h1>Top</h1><script>x()</script><a href=\"javascript:run()\">x</a>" } },
              { "id": "r", "type": "Row", "data": { "Columns": [ { "blocks": [] } ] } }
            ]
            """));
    }

    [Fact]
    public void HtmlOutline_ReadsARenderedDocument()
    {
        // The entity in the title is decoded, an empty alt attribute counts as alt text, and links
        // are read from href values.
        var good = WebsitePages.HtmlOutline("<html><head><title>Home &amp; more</title><meta name=\"description\" content=\"All of it\"></head><body><h1>Hi</h1><img src=\"a.png\" alt=\"\"><a href=\"/x\">x</a></body></html>");
        Assert.Equal("Home & more", good["Title"]);
        Assert.Equal("All of it", good["Description"]);
        Assert.Equal(["/x"], (string[])good["Links"]!);
        Assert.Empty((List<string>)good["Issues"]!);
        // The trailing cleanup comment is read as a count of removed CSS declarations, and each
        // line after the first is returned in CleanupRemoved.
        var bad = WebsitePages.HtmlOutline("<body><h1>a</h1><h1>b</h1><img src=\"x.png\"></body><!-- ws-cleanup removed 1:\nposition: fixed\n-->");
        Assert.Equal(["no <title>", "no meta description (set the page's Description)", "2 h1 headings", "1 picture(s) without alt text", "1 CSS declaration(s) removed as unsafe (see CleanupRemoved)"], (List<string>)bad["Issues"]!);
        Assert.Equal(["position: fixed"], (string[])bad["CleanupRemoved"]!);
    }
}
