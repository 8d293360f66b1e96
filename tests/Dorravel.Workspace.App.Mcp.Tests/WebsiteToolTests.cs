/*
 * Exercises the Website Studio tools end to end through a TestWorkspace, calling each tool by name
 * with an anonymous argument object and an optional token. Data is used for calls expected to
 * succeed, and its JSON answer is read with GetProperty; Refusal is used for calls expected to
 * fail, and its message text is compared. Each test starts from its own TestWorkspace.Installed()
 * and chains calls in order, so later assertions depend on the state that earlier calls left, such
 * as a page being published before it renders. The two private helpers cover the repeated steps of
 * creating a page and reading its block ids.
 */
using System.Text;
using System.Text.Json;

namespace Dorravel.Workspace.App.Mcp.Tests;

public class WebsiteToolTests
{
    /// <summary>
    /// Creates a page and returns only the id from the answer. The token defaults to
    /// TestWorkspace.Admin, so callers pass TestWorkspace.User only when ownership matters.
    /// </summary>
    private static async Task<string> CreatePage(TestWorkspace workspace, object arguments, string token = TestWorkspace.Admin) =>
        (await workspace.Data("website_create_page", arguments, token)).GetProperty("id").GetString()!;

    /// <summary>
    /// Returns the ids of the page's top-level blocks in page order, read from the Blocks array of
    /// website_get_page. Blocks nested inside rows are not included.
    /// </summary>
    private static async Task<string[]> BlockIds(TestWorkspace workspace, string page) =>
        (await workspace.Data("website_get_page", new { page_id = page })).GetProperty("Blocks").EnumerateArray().Select(block => block.GetProperty("id").GetString()!).ToArray();

    [Fact]
    public async Task Pages_AreCreatedCheckedPublishedRenderedAndDeleted()
    {
        var workspace = await TestWorkspace.Installed();
        var refused = await workspace.Refusal("website_create_page", new { name = "Bad", blocks = new object[] { new { type = "Hero" }, new { type = "Wobble" } } });
        Assert.Equal("The blocks need fixing:\n- blocks[1]: unknown type \"Wobble\" (website_describe_blocks lists them)", refused);
        Assert.Empty((await workspace.Data("website_list_pages")).EnumerateArray());
        // The name is padded, mixed-case and full of punctuation so that the slug rule shows in
        // the address. " Our Team & Partners_2! " is trimmed and lowercased, and each run of
        // non-alphanumeric characters becomes one hyphen, giving "/our-team-partners-2".
        var created = await workspace.Data("website_create_page", new { name = " Our Team & Partners_2! ", description = "Who we are", blocks = new object[] { new { type = "Hero", data = new { Heading = "About us" } }, new { type = "Paragraph", data = new { Html = "<p>We build.</p>" } } } });
        Assert.Equal("/our-team-partners-2", created.GetProperty("address").GetString());
        var page = created.GetProperty("id").GetString()!;
        var check = await workspace.Data("website_check_page", new { page_id = page, include_html = true });
        Assert.Equal(["h1 (hero): About us"], check.GetProperty("Outline").GetProperty("Headings").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal("Who we are", check.GetProperty("Rendered").GetProperty("Description").GetString());
        Assert.Contains("<h1>About us</h1>", check.GetProperty("Rendered").GetProperty("Html").GetString());
        // The page exists but is not yet published, so rendering its address answers status 404
        // rather than a refusal.
        Assert.Equal(404, (await workspace.Data("website_render_page", new { path = "/our-team-partners-2" })).GetProperty("Status").GetInt32());
        await workspace.Data("website_publish_page", new { page_id = page, published = true });
        var rendered = await workspace.Data("website_render_page", new { path = "/our-team-partners-2" });
        Assert.Equal(200, rendered.GetProperty("Status").GetInt32());
        // TextStart begins with the hero heading. "About us" is 8 characters, and with one
        // separator that makes 9, so slicing from index 9 leaves the paragraph text without its
        // tags.
        Assert.Equal("We build.", rendered.GetProperty("TextStart").GetString()![9..]);
        Assert.False((await workspace.Data("website_check_page", new { page_id = page })).TryGetProperty("Draft", out _));
        await workspace.Data("website_update_page", new { page_id = page, seo_title = "  Team ", full_width = false, navbar_id = (string?)null, page_font = "serif" });
        var updated = await workspace.Data("website_get_page", new { page_id = page });
        // seo_title "  Team " is saved trimmed as title "Team". full_width false is stored as
        // null, and the layout defaults to "stack".
        Assert.Equal("""{"navbar":null,"footer":null,"layout":"stack","fullWidth":null,"title":"Team","pageFont":"serif"}""", updated.GetProperty("Variables").GetRawText());
        Assert.True((await workspace.Data("website_check_page", new { page_id = page })).TryGetProperty("Draft", out _));
        // "☕ !" has no letter or digit, so no slug can be derived and a slug must be given
        // explicitly.
        Assert.Equal("Give a slug: the name has no letters or digits to make one from.", await workspace.Refusal("website_create_page", new { name = "☕ !" }));
        // Deleting without confirm is refused, and the page survives until the confirmed call on
        // the next line.
        Assert.StartsWith("Not deleted.", await workspace.Refusal("website_delete_page", new { page_id = page }));
        await workspace.Data("website_delete_page", new { page_id = page, confirm = true });
        Assert.Equal($"No page with id {page} that you can open.", await workspace.Refusal("website_get_page", new { page_id = page }));
        Assert.StartsWith("Screenshots aren't available", await workspace.Refusal("website_preview_page", new { page_id = page }));
    }

    [Fact]
    public async Task EditBlocks_AppliesEveryOperationOrSavesNothing()
    {
        var workspace = await TestWorkspace.Installed();
        var page = await CreatePage(workspace, new { name = "Home", blocks = new object[] { new { type = "Heading", data = new { Heading = "Hi", Level = "h1" } }, new { type = "Paragraph", data = new { Html = "<p>old text</p>" } } } });
        // The pattern requires exactly two top-level blocks, heading then paragraph, and throws
        // otherwise, so a wrong starting page fails here rather than later.
        var (heading, paragraph) = (await BlockIds(workspace, page)) is [var first, var second] ? (first, second) : throw new InvalidOperationException();
        var edited = await workspace.Data("website_edit_blocks", new
        {
            page_id = page,
            operations = new object[]
            {
                new { op = "patch", id = paragraph, find = "old", replace = "new" },
                new { op = "add", block = new { id = "row1", type = "Row" }, after = heading },
                new { op = "move", id = paragraph, into = new { row_id = "row1", column = 1 } },
                new { op = "update", id = heading, data = new { Heading = "Hello" } },
                new { op = "replace", id = paragraph, block = new { type = "Quote", data = new { Text = "Q" } } },
            },
        });
        // changed holds one id per operation in operation order, repeats included. Replace keeps
        // the paragraph's id even though its type becomes Quote.
        Assert.Equal([paragraph, "row1", paragraph, heading, paragraph], edited.GetProperty("changed").EnumerateArray().Select(id => id.GetString()));
        var blocks = (await workspace.Data("website_get_page", new { page_id = page })).GetProperty("Blocks");
        Assert.Equal("Hello", blocks[0].GetProperty("data").GetProperty("Heading").GetString());
        // The row was added after the heading, so it sits at index 1. move with column 1 put the
        // paragraph into Columns[1], the second column, where replace then made it a Quote.
        Assert.Equal("Quote", blocks[1].GetProperty("data").GetProperty("Columns")[1].GetProperty("blocks")[0].GetProperty("type").GetString());
        var before = blocks.GetRawText();
        // The first remove is valid and only the second fails. The error indexes operations[1] and
        // the next line proves the heading was not removed either.
        Assert.Equal("The blocks need fixing:\n- operations[1] (remove): no block with id gone", await workspace.Refusal("website_edit_blocks", new { page_id = page, operations = new object[] { new { op = "remove", id = heading }, new { op = "remove", id = "gone" } } }));
        Assert.Equal(before, (await workspace.Data("website_get_page", new { page_id = page })).GetProperty("Blocks").GetRawText());
    }

    [Fact]
    public async Task Parts_AreSavedListedReadAndDeletedAndTemplatesStartPages()
    {
        var workspace = await TestWorkspace.Installed();
        // Even an empty blocks array counts as given, so passing it with html is refused.
        Assert.Equal("Give blocks or html, not both.", await workspace.Refusal("website_save_part", new { kind = "footer", name = "F", html = "<footer/>", blocks = Array.Empty<object>() }));
        var footer = (await workspace.Data("website_save_part", new { kind = "footer", name = "F", html = "<footer>(c)</footer>" })).GetProperty("id").GetString();
        Assert.Equal("<footer>(c)</footer>", (await workspace.Data("website_get_part", new { kind = "footer", part_id = footer })).GetProperty("Html").GetString());
        var template = (await workspace.Data("website_save_part", new { kind = "template", name = "Landing", blocks = new object[] { new { type = "Hero" }, new { type = "Button" } } })).GetProperty("id").GetString();
        Assert.Equal(2, Assert.Single((await workspace.Data("website_list_parts", new { kind = "template" })).EnumerateArray()).GetProperty("Blocks").GetInt32());
        var page = await workspace.Data("website_create_page", new { name = "Offer", template_id = template, blocks = new object[] { new { type = "Paragraph" } } });
        // The template's 2 blocks plus the 1 block passed with the request give 3 blocks on the
        // new page.
        Assert.Equal(3, page.GetProperty("blocks").GetInt32());
        Assert.StartsWith("Not deleted.", await workspace.Refusal("website_delete_part", new { kind = "footer", part_id = footer }));
        await workspace.Data("website_delete_part", new { kind = "footer", part_id = footer, confirm = true });
        Assert.Equal($"No footer with id {footer}.", await workspace.Refusal("website_get_part", new { kind = "footer", part_id = footer }));
        await workspace.Data("website_set_page_role", new { role = "home", page_id = page.GetProperty("id").GetString() });
        var overview = await workspace.Data("website_overview");
        Assert.Equal(page.GetProperty("id").GetString(), Assert.Single(overview.GetProperty("PageRoles").EnumerateArray()).GetProperty("page").GetString());
        Assert.Equal("Landing", Assert.Single(overview.GetProperty("Templates").EnumerateArray()).GetProperty("Name").GetString());
    }

    [Fact]
    public async Task Themes_AreCopiedRenamedChangedPublishedAndDeletedWhenNotLive()
    {
        var workspace = await TestWorkspace.Installed();
        // The first listed theme is copied, so the copy starts from its values.
        var harbour = (await workspace.Data("website_list_themes")).GetProperty("themes")[0].GetProperty("id").GetString();
        var copy = (await workspace.Data("website_duplicate_theme", new { theme_id = harbour, name = "Dock" })).GetProperty("Id").GetString();
        await workspace.Data("website_rename_theme", new { theme_id = copy, name = "Quay" });
        await workspace.Data("website_save_theme_values", new { theme_id = copy, values = new { primary = "#000000" } });
        var theme = await workspace.Data("website_get_theme", new { theme_id = copy });
        Assert.Equal("Quay", theme.GetProperty("name").GetString());
        // Only primary was sent, and font "inter" is kept from the copied values, so saving merges
        // rather than replaces.
        Assert.Equal("""{"primary":"#000000","font":"inter"}""", theme.GetProperty("values").GetRawText());
        await workspace.Data("website_publish_theme", new { theme_id = copy });
        Assert.Equal("Quay", (await workspace.Data("website_list_themes")).GetProperty("live").GetProperty("name").GetString());
        // Confirm alone is not enough while the theme is live; the refusal carries the service's
        // error code.
        Assert.StartsWith("Website Studio refused the request (HWS_APP_WEBSITE_STUDIO_THEME_IS_LIVE)", await workspace.Refusal("website_delete_theme", new { theme_id = copy, confirm = true }));
        // Unpublishing also needs confirm, and only after it is given can the theme be deleted.
        Assert.StartsWith("Not changed.", await workspace.Refusal("website_unpublish_theme", new { theme_id = copy }));
        await workspace.Data("website_unpublish_theme", new { theme_id = copy, confirm = true });
        await workspace.Data("website_delete_theme", new { theme_id = copy, confirm = true });
        // Only the original theme remains once the copy is gone.
        Assert.Equal(1, (await workspace.Data("website_list_themes")).GetProperty("themes").GetArrayLength());
    }

    [Fact]
    public async Task BrandingAndTracking_MergeWithWhatIsSaved()
    {
        var workspace = await TestWorkspace.Installed();
        var branding = await workspace.Data("website_save_branding", new { values = new { Logo = (string?)null, SiteName = "Dock" } });
        // Logo sent as null is absent from the answer, while AllowSignUp and GuestHome appear
        // though they were not sent, so the answer is the merged branding.
        Assert.Equal("""{"SiteName":"Dock","AllowSignUp":false,"GuestHome":"/"}""", branding.GetRawText());
        Assert.True((await workspace.Data("website_get_branding")).GetProperty("Saved").GetBoolean());
        // Provider values are checked against an allowed set before saving, and the message points
        // at the exact argument path.
        Assert.Equal("arguments.tags[0].Provider is not one of the allowed values.", await workspace.Refusal("website_save_tracking", new { tags = new[] { new { Provider = "X", ExternalId = "1" } } }));
        var tracking = await workspace.Data("website_save_tracking", new { tags = new[] { new { Provider = "GOOGLE_TAG", ExternalId = "G-1" } }, consent = new { Banner = false }, publish_new_policy = true });
        Assert.Equal("""[{"Provider":"GOOGLE_TAG","ExternalId":"G-1"}]""", tracking.GetProperty("Tags").GetRawText());
        // Only Banner was sent; Text comes from what was already saved.
        Assert.Equal("""{"Banner":false,"Text":"We use cookies to measure visits."}""", tracking.GetProperty("Consent").GetRawText());
        // The policy version is expected to be 2 after a save made with publish_new_policy.
        Assert.Equal(2, (await workspace.Data("website_get_tracking")).GetProperty("PolicyVersion").GetInt32());
    }

    [Fact]
    public async Task AddImage_UploadsAPictureToMediaAndAnswersItsUrl()
    {
        var workspace = await TestWorkspace.Installed();
        var bytes = Convert.ToBase64String(Encoding.ASCII.GetBytes("\x89PNG...."));
        // The same bytes are refused under a .txt name and accepted under a .png name, so the
        // refusal turns on the file name and not only on the content.
        Assert.StartsWith("That isn't a picture", await workspace.Refusal("website_add_image", new { file_name = "notes.txt", content_base64 = bytes }));
        var image = await workspace.Data("website_add_image", new { file_name = "team.png", content_base64 = bytes });
        var media = Assert.Single((await workspace.Data("media_list")).GetProperty("Items").EnumerateArray());
        Assert.Equal("Public", media.GetProperty("Visibility").GetString());
        // The returned url is built from the media item's id and the original file name, and the
        // item is stored with Public visibility.
        Assert.Equal($"/media/{media.GetProperty("Id").GetString()}/team.png", image.GetProperty("url").GetString());
    }

    [Fact]
    public async Task Users_BuildOnlyTheirOwnPagesAndWithoutReadAreRefused()
    {
        var workspace = await TestWorkspace.Installed();
        var adminPage = await CreatePage(workspace, new { name = "Admin page" });
        var own = await CreatePage(workspace, new { name = "My page", blocks = new object[] { new { type = "Hero" } } }, TestWorkspace.User);
        // The admin's page exists, but the user's list holds only the page the user created.
        Assert.Equal([own], (await workspace.Data("website_list_pages", token: TestWorkspace.User)).EnumerateArray().Select(row => row.GetProperty("Id").GetString()));
        Assert.Equal($"No page with id {adminPage} that you can open.", await workspace.Refusal("website_get_page", new { page_id = adminPage }, TestWorkspace.User));
        await workspace.Data("website_publish_page", new { page_id = own, published = true }, TestWorkspace.User);
        // A user may still publish their own page, and the overview reports the caller's access
        // level.
        Assert.StartsWith("USER", (await workspace.Data("website_overview", token: TestWorkspace.User)).GetProperty("Access").GetString());
        // Part kind "menu" is refused with the navbars message.
        Assert.StartsWith("Only Website Studio admins change navbars", await workspace.Refusal("website_save_part", new { kind = "menu", name = "M" }, TestWorkspace.User));
        // Branding is guarded by the same rule as themes, so its refusal reads like the theme
        // refusal.
        Assert.StartsWith("Only Website Studio admins change themes", await workspace.Refusal("website_save_branding", new { values = new { } }, TestWorkspace.User));
        Assert.StartsWith("Only Website Studio admins change themes", await workspace.Refusal("website_list_themes", token: TestWorkspace.User));
        // The admin sees both pages, the admin's own and the user's.
        Assert.Equal(2, (await workspace.Data("website_list_pages")).GetArrayLength());
        Assert.StartsWith("You don't have access to Website Studio", await workspace.Refusal("website_list_pages", token: TestWorkspace.NoAccess));
        // The two refusals for the caller without access are worded differently: one is a plain
        // message and the other carries the service's error code.
        Assert.StartsWith("Website Studio refused the request (HWS_APP_WEBSITE_STUDIO_ACCESS_DENIED)", await workspace.Refusal("website_get_branding", token: TestWorkspace.NoAccess));
    }
}
