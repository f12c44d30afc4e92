/*
 * Checks settings validation and copying, domain list normalization, export and import, and that
 * the automation checks return zero.
 */
using FreeVpn;
using Xunit;

namespace ElraVex.Tests;

public class ModelTests {
    [Fact]
    public async Task AutomationChecksPass() => Assert.Equal(0, await AutomationChecks.Run());

    [Fact]
    public void ValidateRefusesBadValuesAndCopyKeepsOptOuts() {
        ClientSettings settings = new() { DnsMode = "custom", DnsServers = ["bad dns"] };
        Assert.Throws<FormatException>(settings.Validate);
        settings.DnsServers = [];
        Assert.Throws<FormatException>(settings.Validate);
        settings.DnsServers = ["https://dns.example/dns-query"];
        // A DNS-over-HTTPS address that names a host is refused, while one with an IP literal
        // passes alongside a plain IP.
        Assert.Throws<FormatException>(settings.Validate);
        settings.DnsServers = ["9.9.9.9", "https://1.1.1.1/dns-query"];
        settings.Validate();
        Assert.Throws<FormatException>(new ClientSettings { AppMode = "some" }.Validate);
        Assert.Throws<FormatException>(new ClientSettings { PingMethod = "UDP" }.Validate);
        Assert.Throws<FormatException>(new ClientSettings { BypassDomains = ["bad domain"] }.Validate);

        settings.AutoPing = settings.PingOnResume = settings.UsageStatistics = false;
        ClientSettings copy = settings.Copy();
        copy.DnsServers.Add("8.8.8.8");
        Assert.False(copy.AutoPing || copy.PingOnResume || copy.UsageStatistics);
        Assert.Equal(2, settings.DnsServers.Count);
        // Copy gets its own DNS list, so the original keeps two servers, and PolicyKey follows the
        // content, differing once the copy gains 8.8.8.8.
        Assert.NotEqual(settings.PolicyKey, copy.PolicyKey);
    }

    [Fact]
    public void DomainListsNormalizeExportAndImport() {
        // Normalize lowercases, strips a wildcard prefix, reduces a URL to its host, turns an
        // international name into its xn-- form and drops the repeated example.com; it also trims
        // spaces, a port and a trailing dot and skips empty entries.
        Assert.Equal(["example.com", "xn--e1afmkfd.xn--p1ai"], DomainLists.Normalize(["*.Example.COM", "https://example.com/path", "пример.рф"]));
        Assert.Equal(["sub.example.org"], DomainLists.Normalize([" sub.example.org:8443. ", ""]));
        Assert.Throws<FormatException>(() => DomainLists.Normalize(["not a domain"]));

        var lists = DomainLists.Parse(DomainLists.Export(["example.com"], ["other.org"]));
        Assert.Equal(["example.com"], lists.Direct);
        Assert.Equal(["other.org"], lists.Proxy);
        // Text without sections is read as the direct list, one lowercased domain per line, with
        // blank lines and either line ending ignored.
        var text = DomainLists.Parse("Example.com\r\n\r\nvk.com\n");
        Assert.Equal(["example.com", "vk.com"], text.Direct);
        Assert.Empty(text.Proxy);
    }
}
