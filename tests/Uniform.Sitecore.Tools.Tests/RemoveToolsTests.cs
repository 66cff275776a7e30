/*
 * Runs RemoveTools twice against one fixture site, then checks both the returned log and the files
 * on disk. The first run, without unicorn=true, must fail and leave the Tools folder in place. The
 * second run must delete Tools, the Unicorn config and both assemblies.
 */
using Xunit;

namespace Uniform.Sitecore.Tools.Tests;

// RemoveTools deletes the pages, so it runs on a site of its own.
public class RemoveToolsTests : IClassFixture<SiteFixture>
{
    private readonly SiteFixture site;

    public RemoveToolsTests(SiteFixture site) => this.site = site;

    [Fact]
    public void RemoveTools_DeletesToolsAndUnicorn()
    {
        var tools = Path.Combine(site.SiteDir, "Tools");
        var unicornConfig = Path.Combine(site.SiteDir, "App_Config", "Include", "Unicorn", "Unicorn.Configs.config");

        // This run must come first, because the second run deletes the pages and no tool call can
        // follow it.
        var log = site.Run("RemoveTools");
        Assert.Contains("Removing tools has failed.", log);
        Assert.True(Directory.Exists(tools));

        log = site.Run("RemoveTools", "unicorn=true");
        Assert.Contains("Deleting directory: " + tools, log);
        Assert.Contains("Deleting file: " + unicornConfig, log);
        Assert.Contains("Deleting file: " + Path.Combine(site.SiteDir, "bin", "Uniform.Sitecore.Tools.dll"), log);
        Assert.Contains("Deleting file: " + Path.Combine(site.SiteDir, "bin", "Unicorn.dll"), log);
        // An assembly that is already absent is only logged, and the run still reports completion
        // on the next line.
        Assert.Contains("File does not exist: " + Path.Combine(site.SiteDir, "bin", "Rainbow.dll"), log);
        Assert.Contains("Removing tools has been completed.", log);
        Assert.False(Directory.Exists(tools));
        Assert.False(File.Exists(unicornConfig));
        // Rainbow.config's removal is checked only on disk, not in the log.
        Assert.False(File.Exists(Path.Combine(site.SiteDir, "App_Config", "Include", "Rainbow.config")));
        Assert.False(File.Exists(Path.Combine(site.SiteDir, "bin", "Unicorn.dll")));
    }
}
