/*
 * Checks that a site started with an empty token refuses a tool request sent without one.
 */
using Xunit;

namespace Uniform.Sitecore.Tools.Tests;

public class NoTokenTests : IClassFixture<NoTokenSiteFixture>
{
    private readonly SiteFixture site;

    public NoTokenTests(NoTokenSiteFixture site) => this.site = site;

    [Fact]
    public void Request_OnSiteWithoutConfiguredToken_IsRefused()
    {
        var log = site.Send($"CreateApiKey.aspx?apiKeyName=Key&apiKeyID={Guid.NewGuid()}", "text/plain");
        // The refusal text comes back with its quotes HTML-encoded, even though plain text was
        // requested.
        Assert.Contains("The security &quot;token&quot; query string parameter is missing or invalid", log);
        // No job output may appear, so the refused request ran nothing.
        Assert.DoesNotContain("Creating api key", log);
    }
}
