/*
 * Calls each tool page of one shared fixture site over HTTP with the fixture's token, then asserts
 * on the returned log and on files the site writes under SiteDir. Every test in the class uses the
 * same site, and parallel runs are turned off, so tests run one after another. Items created by
 * one test stay in place for the later ones. Tests that create items therefore use fresh GUIDs,
 * and each package build uses its own file name. Helper methods fill in the fixed parameters, so
 * each test passes only what it varies.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using Xunit;

namespace Uniform.Sitecore.Tools.Tests;

public class ToolsTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Package metadata sent on every build made through BuildPackage. The missing-parameter test
    /// calls Run directly so that it can leave these out.
    /// </summary>
    private const string PackageParams = "packageName=Test&author=a&license=l&publisher=p&version=1&readme=r";

    private readonly SiteFixture site;

    public ToolsTests(SiteFixture site) => this.site = site;

    /// <summary>
    /// The key name embeds the id, so id abc gives Key-abc, and the item path asserted later is
    /// unique to each call.
    /// </summary>
    private string CreateApiKey(string id) => site.Run("CreateApiKey", $"apiKeyName=Key-{id}&apiKeyID={id}");

    /// <summary>
    /// The caller's query goes after the fixed metadata and carries the items and files selections.
    /// </summary>
    private string BuildPackage(string fileName, string query) => site.Run("BuildPackage", $"packageFileName={fileName}&{PackageParams}&{query}");

    [Fact]
    public void CreateApiKey_CreatesKeyInMasterOnce()
    {
        var id = Guid.NewGuid().ToString();

        // The core database lacks the API key template on this site, so the first call creates the
        // item in master only.
        var log = CreateApiKey(id);
        Assert.Contains($"Db: master, Item: /sitecore/system/Settings/Services/API Keys/Key-{id}", log);
        Assert.Contains("Skipping creating api key in core (template is missing)", log);
        Assert.Contains("Creating API Key in all databases has been completed.", log);

        // A second call with the same id must find the existing item and skip it, so creation
        // happens once per id.
        Assert.Contains("Skipping creating api key in master (already exists)", CreateApiKey(id));
    }

    [Fact]
    public void Request_WithoutRightToken_IsRefusedAndRunsNoJob()
    {
        var id = Guid.NewGuid().ToString();
        // A wrong token must produce the same refusal as a missing one, and no job output.
        var log = site.Send($"CreateApiKey.aspx?apiKeyName=Key&apiKeyID={id}&token=wrong", "text/plain");
        Assert.Contains("The security &quot;token&quot; query string parameter is missing or invalid", log);
        Assert.DoesNotContain("Creating api key", log);

        // The same id still creates a key afterwards, which shows the refused request left nothing
        // behind.
        Assert.Contains("API key item has been created. Db: master", CreateApiKey(id));
    }

    [Fact]
    public void CreateApiKey_FailsOnIdThatIsNotGuid_InPlainTextOrHtmlByAcceptHeader()
    {
        // With Accept set to text/plain, an id that is not a GUID yields an ERROR line, the reason
        // and the failure banner, with no HTML markup.
        var plain = site.Send($"CreateApiKey.aspx?token={SiteFixture.Token}&apiKeyName=Key&apiKeyID=x", "text/plain");
        Assert.Contains("| ERROR | Creating API Key in all databases has failed.", plain);
        Assert.Contains("The apiKeyID is not a GUID: x", plain);
        Assert.Contains("REQUEST MAY HAVE BEEN UNSUCCESSFUL", plain);
        Assert.DoesNotContain("<div", plain);

        // The identical request with Accept set to text/html comes back as a styled red div, so
        // the output format follows the header alone.
        var html = site.Send($"CreateApiKey.aspx?token={SiteFixture.Token}&apiKeyName=Key&apiKeyID=x", "text/html");
        Assert.Contains("<div style=\"font-family: Courier New;white-space: nowrap;background: #FFF0F0; color: #FF0000;\">", html);
        Assert.Contains("Creating API Key in all databases has failed.", html);
    }

    [Fact]
    public void BuildPackage_WritesSelectedItemsAndFiles()
    {
        // Item patterns are separated by a pipe. As the expected list shows, ** takes Home with
        // every descendant, while * takes system and its direct children only. The files pattern
        // stays one level deep, so nothing under App_Config/Include is included.
        var log = BuildPackage("build.zip", "items=master/sitecore/content/Home/**|master/sitecore/system/*&files=/App_Config/*.config");
        Assert.Contains("Building package has been completed.", log);

        // Finished packages land in App_Data/packages under the site folder, where the zip is read
        // back.
        using var zip = ZipFile.OpenRead(Path.Combine(site.SiteDir, "App_Data", "packages", "build.zip"));
        var expected = new[]
        {
            "metadata.xml",
            "items/master/sitecore/content/Home",
            "items/master/sitecore/content/Home/About",
            "items/master/sitecore/content/Home/About/Team",
            "items/master/sitecore/content/Home/News",
            "items/master/sitecore/content/Home/Contact",
            "items/master/sitecore/system",
            "items/master/sitecore/system/Settings",
            "items/master/sitecore/system/Publishing targets",
            "files/App_Config/Sitecore.config",
        };
        // Both sides are sorted, so entry order is ignored, but the set of names must match
        // exactly, with no extra or missing entries.
        Assert.Equal(expected.OrderBy(x => x), zip.Entries.Select(x => x.FullName).OrderBy(x => x));
    }

    [Fact]
    public void BuildPackage_FailsOnMissingFileOrParameterOrPathOutsidePackageFolder()
    {
        // A file name starting with ../ would escape the packages folder, so the build must refuse
        // it and no zip may appear one level up.
        Assert.Contains("Attempt to write package outside of package folder", BuildPackage("../outside.zip", "items=master/sitecore/content/Home"));
        Assert.False(File.Exists(Path.Combine(site.SiteDir, "App_Data", "outside.zip")));

        Assert.Contains("The path does not exist: /App_Config/Missing.config", BuildPackage("missing.zip", "files=/App_Config/Missing.config"));

        // Leaving out packageName and the other metadata must fail, and the log must name
        // packageName.
        var log = site.Run("BuildPackage", "packageFileName=noname.zip&author=a");
        Assert.Contains("Building package has failed.", log);
        Assert.Contains("packageName", log);
    }

    [Fact]
    [SupportedOSPlatform("linux")]
    public void InstallPackages_RestoresPackagedFileAndRemovesPackage()
    {
        var file = Path.Combine(site.SiteDir, "App_Config", "Include", "Rainbow.config");
        // The content is kept so the test can later check that installing restores it exactly.
        var original = File.ReadAllText(file);
        Assert.Contains("Building package has been completed.", BuildPackage("install.zip", "items=master/sitecore/content/Home/*&files=/App_Config/Include/Rainbow.config"));
        // Changing the file after packaging means only the install can bring back the original
        // text.
        File.WriteAllText(file, "changed");

        var dir = Path.Combine(site.SiteDir, "upload");
        Directory.CreateDirectory(dir);
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_111_111); // the site's user removes the package
        // The zip is moved out of the packages folder into /upload, the folder the install is
        // pointed at.
        File.Move(Path.Combine(site.SiteDir, "App_Data", "packages", "install.zip"), Path.Combine(dir, "install.zip"));

        // a path not starting with a slash, resolved from the server's working folder, may not leave the site
        var outside = site.SiteDir + "-outside";
        // A real package is placed outside the site, so a refusal proves the path check rather
        // than an empty folder.
        Directory.CreateDirectory(outside);
        File.Copy(Path.Combine(dir, "install.zip"), Path.Combine(outside, "install.zip"));
        // The ../ segments climb to the filesystem root, and the absolute outside path is
        // appended. The tool must reject this before installing anything.
        var refused = site.Run("InstallPackages", $"dir=../../../../../..{outside}");
        Assert.Contains("Attempt to use directory outside of website root", refused);
        Assert.DoesNotContain("Installing Sitecore package", refused);

        // clean=packages makes the tool delete the installed zip, which the empty upload folder
        // below confirms.
        var log = site.Run("InstallPackages", "dir=/upload&clean=packages");
        Assert.Contains("Installing Sitecore package: install.zip", log);
        Assert.Contains("The package has been installed", log);
        Assert.Equal(original, File.ReadAllText(file));
        Assert.Empty(Directory.GetFiles(dir));

        // Running again on the now empty folder must report that no package was found and flag the
        // request as possibly unsuccessful.
        log = site.Run("InstallPackages", "dir=/upload");
        Assert.Contains("No Sitecore package files were found", log);
        Assert.Contains("REQUEST MAY HAVE BEEN UNSUCCESSFUL", log);
    }

    [Fact]
    public void Publish_CopiesMasterItemsToWeb()
    {
        var id = Guid.NewGuid().ToString();
        // The key exists only in master here. After a full publish to web, creating it again must
        // skip web because the item has been copied there.
        Assert.Contains("API key item has been created. Db: master", CreateApiKey(id));

        var log = site.Run("Publish", "mode=full&smart=true&source=master&target=web&language=en");
        Assert.Contains("Publish has been completed.", log);

        Assert.Contains("Skipping creating api key in web (already exists)", CreateApiKey(id));
    }

    [Fact]
    public void Publish_FailsOnModeOtherThanFull()
    {
        // Only full mode is accepted. Incremental must fail with a message naming the mode.
        var log = site.Run("Publish", "mode=incremental&smart=true&source=master&target=web&language=en");
        Assert.Contains("mode is not supported: incremental", log);
        Assert.Contains("Publish has failed.", log);
    }

    [Fact]
    public void RebuildIndexes_RebuildsEachIndex()
    {
        // Index names are separated by a semicolon, and each one is rebuilt and reported on its
        // own line.
        var log = site.Run("RebuildIndexes", "indexes=sitecore_master_index;sitecore_web_index&timeout=60");
        // The log is HTML-decoded first, since the quotes around index names may come back
        // encoded.
        Assert.Contains("Rebuilding 'sitecore_master_index' index has been completed.", System.Net.WebUtility.HtmlDecode(log));
        Assert.Contains("Rebuilding 'sitecore_web_index' index has been completed.", System.Net.WebUtility.HtmlDecode(log));
        Assert.Contains("Rebuilding indexes has been completed.", log);
        // The run must also write to the site's own log file, not just to the HTTP response.
        Assert.Contains("[RebuildIndexes] Rebuilding indexes...", File.ReadAllText(Path.Combine(site.SiteDir, "App_Data", "logs", "log.txt")));
    }

    [Fact]
    public void RebuildIndexes_FailsOnMissingOrUnknownIndex()
    {
        // Leaving out indexes entirely must fail before any rebuild starts.
        Assert.Contains("The indexes param is missing or empty", site.Run("RebuildIndexes", "timeout=60"));

        // An unknown index name must fail the whole run, and the log must name the index.
        var log = site.Run("RebuildIndexes", "indexes=no_such_index&timeout=60");
        Assert.Contains("Rebuilding indexes has failed.", log);
        Assert.Contains("no_such_index", log);
    }

    [Fact]
    public void SyncUnicorn_SyncsEachConfiguration()
    {
        // With no query beyond the token, both configurations are expected to sync and progress
        // must reach 100%.
        var log = site.Run("SyncUnicorn");
        Assert.Contains("[Unicorn]: Syncing configuration Project.Website", log);
        Assert.Contains("[Unicorn]: Syncing configuration Foundation.Serialization", log);
        Assert.Contains("[Unicorn] Progress: 100% | Working...", log);
        Assert.Contains("Syncing Unicorn has been completed.", log);
    }
}
