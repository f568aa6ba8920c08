/*
 * Tests PortCheckService and SslCertService against loopback and lab TLS endpoints. LabPort lets
 * environment variables move the lab TLS ports, with fixed defaults. The port test opens its own
 * listener so that one port is known to be open. The certificate tests cover a self-signed, an
 * expired, a client-auth-refusing and an unreachable endpoint.
 */
using System.Net;
using System.Net.Sockets;
using TalleTec.Services;

namespace TalleTec.Tests;

public class PortAndCertificateTests
{
    /// <summary>
    /// An unset or non-numeric variable falls back to the default port.
    /// </summary>
    private static int LabPort(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var port) ? port : fallback;

    [Fact]
    public async Task Ports_are_open_closed_or_unresolved()
    {
        // Port 0 lets the system pick a free port, read back below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var results = await PortCheckService.CheckAsync($"127.0.0.1:{port}", CancellationToken.None);

            var custom = Assert.Single(results, r => r.Port == port);
            // A port not in the common list is reported as "Custom".
            Assert.Equal(("Custom", true, "open"), (custom.Name, custom.Open, custom.Status));
            // The test expects nothing to listen on port 22 on loopback.
            Assert.Equal("closed", Assert.Single(results, r => r.Port == 22).Status);
            // The result holds every common port plus the one given in the text.
            Assert.Equal(PortCheckService.Common.Length + 1, results.Count);
        }
        finally
        {
            listener.Stop();
        }

        // A host that does not resolve marks every port "unresolved" rather than closed.
        var unresolved = await PortCheckService.CheckAsync("nosuch.netbench.test", CancellationToken.None);
        Assert.All(unresolved, r => Assert.Equal("unresolved", r.Status));
    }

    [Fact]
    public async Task A_self_signed_certificate_is_a_warning()
    {
        var report = await SslCertService.CheckAsync($"tls.netbench.test:{LabPort("LAB_TLS_PORT", 8443)}", CancellationToken.None);

        Assert.Null(report.Error);
        Assert.Equal(CertLevel.Warn, report.Level);
        Assert.Contains(report.Checks, c => c.Title == "Self-signed" && c.Level == CertLevel.Warn);
        Assert.Contains(report.Checks, c => c.Title == "Name matches");
        var sans = Assert.Single(report.Fields, f => f.Label == "SANs").Value;
        // The SANs are joined in certificate order, DNS names before IP addresses.
        Assert.Equal("tls.netbench.test, netbench.test, 127.0.0.1, 10.77.0.10", sans);
        Assert.Contains(report.Fields, f => f.Label == "Protocol" && f.Value == "TLS 1.2");
        // No Cipher field is expected in the report.
        Assert.DoesNotContain(report.Fields, f => f.Label == "Cipher");
    }

    [Fact]
    public async Task An_expired_certificate_fails()
    {
        var report = await SslCertService.CheckAsync($"127.0.0.1:{LabPort("LAB_TLS_EXPIRED_PORT", 8444)}", CancellationToken.None);

        Assert.Equal(CertLevel.Fail, report.Level);
        Assert.StartsWith("Expired", report.Summary);
    }

    [Fact]
    public async Task A_handshake_refused_after_the_certificate_still_reports_it()
    {
        // This endpoint sends its certificate and then refuses the handshake, so the certificate
        // fields are filled but the TLS check fails.
        var report = await SslCertService.CheckAsync($"127.0.0.1:{LabPort("LAB_TLS_CLIENT_AUTH_PORT", 8445)}", CancellationToken.None);

        Assert.Equal(CertLevel.Fail, report.Level);
        Assert.Equal("TLS", report.Checks[0].Kind);
        Assert.Contains(report.Fields, f => f.Label == "Subject" && f.Value == "tls.netbench.test");
        // With no completed handshake, there is no negotiated protocol.
        Assert.Null(report.Protocol);
    }

    [Fact]
    public async Task A_closed_port_is_refused()
    {
        // Port 9 on loopback is expected to refuse the connection, which becomes the report's
        // Error.
        var report = await SslCertService.CheckAsync("127.0.0.1:9", CancellationToken.None);

        Assert.Equal("Connection refused", report.Error);
        Assert.Equal(CertLevel.Fail, report.Level);
    }
}
