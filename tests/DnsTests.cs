/*
 * Runs DnsLookupService.LookupAsync against the names and addresses of a lab DNS zone,
 * netbench.test, whose records the assertions fix. The cases cover a full domain with its mail
 * checks, an MX host that does not resolve, a name that does not exist, and reverse lookups of
 * plain IP addresses, including blacklist results.
 */
using TalleTec.Services;

namespace TalleTec.Tests;

public class DnsTests
{
    [Fact]
    public async Task The_test_domain_has_its_records_and_mail_checks()
    {
        // The lookup starts at www, which is a CNAME to the bare domain, so the A, AAAA, MX and
        // TXT records below come from the alias target.
        var result = await DnsLookupService.LookupAsync("www.netbench.test", null, CancellationToken.None);

        Assert.Null(result.Error);
        Assert.Contains(result.Records, r => r.Type == "CNAME" && r.Name == "www.netbench.test" && r.Value == "netbench.test");
        Assert.Contains(result.Records, r => r.Type == "A" && r.Value == "10.77.0.1");
        Assert.Contains(result.Records, r => r.Type == "AAAA" && r.Value == "fd77::1");
        Assert.Contains(result.Records, r => r.Type == "MX" && r.Value == "10 mail.netbench.test");
        Assert.Contains(result.Records, r => r.Type == "TXT" && r.Value.StartsWith("v=spf1"));
        // The PTR record is the reverse name of the A address 10.77.0.1.
        Assert.Contains(result.Records, r => r.Type == "PTR" && r.Value == "gw.netbench.test");
        Assert.Contains(result.Checks, c => c.Kind == "MX" && c.Level == DnsCheckLevel.Ok);
        Assert.Contains(result.Checks, c => c.Title == "SPF authorizes MX");
        Assert.Contains(result.Checks, c => c.Title == "DMARC p=reject" && c.Level == DnsCheckLevel.Ok);
        // The RBL check is Ok, meaning the domain's address is not listed.
        Assert.Contains(result.Checks, c => c.Kind == "RBL" && c.Level == DnsCheckLevel.Ok);
    }

    [Fact]
    public async Task An_mx_host_that_does_not_resolve_fails()
    {
        var result = await DnsLookupService.LookupAsync("badmx.netbench.test", null, CancellationToken.None);

        var mx = Assert.Single(result.Checks, c => c.Kind == "MX");
        Assert.Equal(DnsCheckLevel.Fail, mx.Level);
        // Detail carries the MX target that failed to resolve.
        Assert.Equal("nomail.netbench.test", mx.Detail);
    }

    [Fact]
    public async Task An_unknown_name_does_not_exist()
    {
        var result = await DnsLookupService.LookupAsync("nosuch.netbench.test", null, CancellationToken.None);
        // A name the zone does not know gives an error message and no records at all.
        Assert.Equal("Name does not exist.", result.Error);
        Assert.Empty(result.Records);
    }

    [Fact]
    public async Task An_address_gets_its_ptr_and_blacklist_checks()
    {
        // A literal address is looked up by its PTR, and the reverse name is then compared with
        // that name's A record.
        var gateway = await DnsLookupService.LookupAsync("10.77.0.1", null, CancellationToken.None);
        Assert.Contains(gateway.Records, r => r.Type == "PTR" && r.Value == "gw.netbench.test");
        Assert.Contains(gateway.Checks, c => c.Title == "PTR matches A");

        var listed = await DnsLookupService.LookupAsync("127.0.0.2", null, CancellationToken.None);
        var rbl = Assert.Single(listed.Checks, c => c.Kind == "RBL");
        Assert.Equal(DnsCheckLevel.Fail, rbl.Level);
        Assert.Equal("Listed on 5 blacklists", rbl.Title);
    }
}
