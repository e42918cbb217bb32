/*
 * Tests SharedWeb: loading the manifest and scripts copied beside the app, composing each recipe
 * into one injectable script, and refusing bad manifests. It also covers the URL checks that
 * decide whether an address is the site itself, a performer page, a page of a category list, or a
 * typed address.
 */
using Babe.Models;
using Xunit;

namespace Babe.Tests;

public class SharedWebTests
{
    [Fact]
    public void LoadsTheAppFolderAndComposesEachRecipe()
    {
        // With no argument the constructor reads the SharedWeb folder under the app's base
        // directory, the same folder the test reads bridge.js from.
        var shared = new SharedWeb();
        var bridge = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SharedWeb", "bridge.js"));
        // Categories must appear in manifest order.
        Assert.Equal(["followed", "couple"], shared.Config.Categories.Select(category => category.Id));
        Assert.Contains(shared.Config.Layouts, layout => layout.Id == "four" && layout.Count == 4);
        // Each composed recipe must begin with the babeShared config prelude and must embed
        // bridge.js, the full text of every listed script, and every style name as a JSON key.
        foreach (var (name, recipe) in shared.Config.Recipes!)
        {
            var composed = shared.Compose(name);
            Assert.StartsWith("window.babeShared ||= {config:{", composed);
            Assert.Contains(bridge, composed);
            foreach (var script in recipe.Scripts!)
                Assert.Contains(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SharedWeb", script)), composed);
            foreach (var style in recipe.Styles!)
                Assert.Contains($"\"{style}\":", composed);
        }
    }

    [Theory]
    [InlineData(1, "../bridge.js")]
    [InlineData(2, "bridge.js")]
    public void RefusesAnAssetPathOrAnotherVersion(int version, string script)
    {
        // The constructor can take any directory; bridge.js exists but is empty, so only the
        // script path or the version can cause the refusal.
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "bridge.js"), "");
        File.WriteAllText(Path.Combine(directory, "manifest.json"), $$"""
            {"version": {{version}}, "categories": [], "layouts": [], "managementURL": "", "recordingsBaseURL": "",
             "recipes": {"listEnd": {"phase": "end", "scripts": ["{{script}}"], "styles": [] } } }
            """);
        Assert.Throws<InvalidDataException>(() => new SharedWeb(directory));
    }

    /// <summary>
    /// Only https on the bare host with the default port and no user info counts as the site.
    /// </summary>
    [Theory]
    [InlineData("https://chaturbate.com/alice/", true)]
    [InlineData("http://chaturbate.com/alice/", false)]
    [InlineData("https://www.chaturbate.com/alice/", false)]
    [InlineData("https://chaturbate.com:444/alice/", false)]
    [InlineData("https://user@chaturbate.com/alice/", false)]
    public void SiteUri(string url, bool site) => Assert.Equal(site, SharedWeb.SiteUri(url, out _));

    [Theory]
    [InlineData("https://chaturbate.com/alice_a/", true)]
    [InlineData("https://chaturbate.com/Login/", false)]
    [InlineData("https://chaturbate.com/al-ice/", false)]
    public void PerformerUri(string url, bool performer) => Assert.Equal(performer, SharedWeb.PerformerUri(url, out _));

    /// <summary>
    /// A page is accepted only on the category path passed as the third argument. That is why
    /// couple-cams is refused even when the current page is also couple-cams.
    /// </summary>
    [Theory]
    [InlineData("https://chaturbate.com/followed-cams/?page=3", "https://chaturbate.com/followed-cams/?page=2", true)]
    [InlineData("https://chaturbate.com/couple-cams/?page=3", "https://chaturbate.com/followed-cams/", false)]
    [InlineData("https://chaturbate.com/couple-cams/?page=2", "https://chaturbate.com/couple-cams/", false)]
    public void ListPageUriStaysOnTheCategoryPath(string url, string current, bool accepted) =>
        Assert.Equal(accepted, SharedWeb.ListPageUri(url, current, "https://chaturbate.com/followed-cams", out _));

    /// <summary>
    /// Blank text is trimmed and https is added when no scheme is given. Empty input, spaces inside
    /// the host, non-http schemes and user info all give null.
    /// </summary>
    [Theory]
    [InlineData("example.com/a", "https://example.com/a")]
    [InlineData("  http://example.com/  ", "http://example.com/")]
    [InlineData("", null)]
    [InlineData("example .com", null)]
    [InlineData("ftp://example.com/", null)]
    [InlineData("https://user@example.com/", null)]
    public void Address(string text, string? expected) => Assert.Equal(expected, SharedWeb.Address(text)?.AbsoluteUri);
}
