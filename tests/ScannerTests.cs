using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using TalleTec.Controls;
using TalleTec.Services;

namespace TalleTec.Tests;

public class ScannerTests
{
    /// <summary>
    /// The gateway, prefix and address here are what the scope tests compare against.
    /// </summary>
    private static readonly LanInfo Lan = new("eth0", "10.77.0.10", "255.255.255.0", "10.77.0.1", 24, "10.77.0.0/24",
        "pc", "AA:BB:CC:00:00:10", "10 Gbps", "No", "127.0.0.1", "—", null!, null, null);

    [Fact]
    public async Task A_scan_of_the_lab_finds_the_gateway_and_this_pc()
    {
        // 8192 is the cap on addresses in one scope.
        var scope = NetworkInfoService.GetScanScope(NetworkInfoService.ReadLan()!, 8192)!;
        var hits = new List<ScanHit>();
        // SyncProgress reports inline rather than posting later, so every hit is in the list once
        // RunAsync returns. The lock covers reports arriving from several threads.
        await SubnetScanner.RunAsync(scope, new SyncProgress(u => { if (u.Hit is not null) lock (hits) hits.Add(u.Hit); }),
            CancellationToken.None);

        var gateway = Assert.Single(hits, h => h.Ip == "10.77.0.1");
        Assert.True(gateway.IsGateway);
        Assert.Equal("F4:BD:9E:77:00:01", gateway.Mac);
        Assert.Equal("Cisco", OuiVendor.Lookup(gateway.Mac));
        // The scanned hit for this PC's own address is flagged IsSelf.
        Assert.True(Assert.Single(hits, h => h.Ip == "10.77.0.10").IsSelf);
    }

    [Theory]
    [InlineData("10.77.0.0/24")]
    [InlineData("10.77.0.0 255.255.255.0")]
    [InlineData("10.77.0.10/255.255.255.0")]
    public void Scope_forms_cover_the_usable_hosts(string text)
    {
        // All three forms, including a host address with a mask, reduce to the same network.
        var scope = NetworkInfoService.GetScanScope(text, Lan, 8192)!;

        Assert.Equal("10.77.0.0/24", scope.Cidr);
        // A /24 has 256 addresses; without the network and broadcast addresses, 254 remain, from
        // .1 to .254.
        Assert.Equal(254, scope.Hosts.Count);
        Assert.Equal("10.77.0.1", scope.Hosts[0]);
        Assert.Equal("10.77.0.254", scope.Hosts[^1]);
        Assert.Equal("10.77.0.10", scope.SelfIp);
        Assert.Equal("10.77.0.1", scope.GatewayIp);
        Assert.False(scope.Truncated);
    }

    /// <summary>
    /// Rejected cases: no prefix, a prefix above 32, a mask with non-contiguous bits, and an IPv6
    /// address.
    /// </summary>
    [Theory]
    [InlineData("bad")]
    [InlineData("10.77.0.0")]
    [InlineData("10.77.0.0/33")]
    [InlineData("10.77.0.0 255.0.255.0")]
    [InlineData("::1/64")]
    public void Bad_scope_text_gives_no_scope(string text) => Assert.Null(NetworkInfoService.GetScanScope(text, Lan, 8192));

    [Fact]
    public void Small_and_large_subnets()
    {
        var small = NetworkInfoService.GetScanScope("127.0.0.0/29", Lan, 8192)!;
        Assert.Equal(6, small.Hosts.Count);
        Assert.Equal("", small.SelfIp);

        // A /8 narrows to the /19 that holds this PC.
        var large = NetworkInfoService.GetScanScope("10.0.0.0/8", Lan, 8192)!;
        Assert.True(large.Truncated);
        Assert.Equal("10.77.0.0/19", large.Cidr);
        // A /19 holds 8192 addresses; without network and broadcast that is 8190 hosts, within the
        // 8192 cap.
        Assert.Equal(8190, large.Hosts.Count);
        Assert.Equal("10.77.0.10", large.SelfIp);

        // Without this PC inside, the first block.
        Assert.Equal("172.16.0.0/19", NetworkInfoService.GetScanScope("172.16.0.0/12", Lan, 8192)!.Cidr);
    }

    [Theory]
    [InlineData("F4:BD:9E:77:00:01")]
    [InlineData("f4-bd-9e-77-00-01")]
    [InlineData("f4bd.9e77.0001")]
    [InlineData("F4BD9E770001")]
    public void Mac_forms_parse(string text)
    {
        // Colon, dash, dotted groups of four, and bare hex forms all give the same six bytes.
        Assert.True(WakeOnLanService.TryParseMac(text, out var mac));
        Assert.Equal(new byte[] { 0xF4, 0xBD, 0x9E, 0x77, 0x00, 0x01 }, mac);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("F4:BD:9E:77:00")]
    [InlineData("G4:BD:9E:77:00:01")]
    public void Bad_macs_do_not_parse(string? text) => Assert.False(WakeOnLanService.TryParseMac(text, out _));

    [Fact]
    public async Task The_magic_packet_reaches_the_subnet_broadcast()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Any, WakeOnLanService.Port));
        // Receiving starts before sending so the packet cannot arrive before anyone listens.
        var receive = listener.ReceiveAsync();

        var message = WakeOnLanService.Send("F4:BD:9E:77:00:01", "10.77.0.10", 24);

        Assert.Equal("Magic packet sent to F4:BD:9E:77:00:01 via 10.77.0.255", message);
        var packet = (await receive.WaitAsync(TimeSpan.FromSeconds(3))).Buffer;
        // A magic packet is 6 bytes of 0xFF followed by the MAC 16 times: 6 + 16 × 6 = 102.
        Assert.Equal(102, packet.Length);
        Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
        for (var i = 0; i < 16; i++)
            Assert.Equal(new byte[] { 0xF4, 0xBD, 0x9E, 0x77, 0x00, 0x01 }, packet.Skip(6 + i * 6).Take(6));
    }

    [Fact]
    public void Neighbour_tables_of_linux_and_windows_read_alike()
    {
        // The entry with flags 0x0 and an all-zero MAC has to be dropped.
        const string linux = """
            IP address       HW type     Flags       HW address            Mask     Device
            10.77.0.1        0x1         0x2         f4:bd:9e:77:00:01     *        veth0
            10.77.0.99       0x1         0x0         00:00:00:00:00:00     *        veth0
            """;
        // The broadcast and multicast entries have to be dropped, leaving only the gateway.
        const string windows = """
            Interface: 10.77.0.10 --- 0x7
              Internet Address      Physical Address      Type
              10.77.0.1             f4-bd-9e-77-00-01     dynamic
              10.77.0.255           ff-ff-ff-ff-ff-ff     static
              224.0.0.22            01-00-5e-00-00-16     static
            """;

        foreach (var table in new[] { linux, windows })
        {
            // Parse maps IP to MAC, normalizing the MAC to upper case with colons whatever
            // separator the table used.
            var entries = NeighborService.Parse(table);
            Assert.Equal("F4:BD:9E:77:00:01", Assert.Single(entries).Value);
            Assert.Equal("10.77.0.1", entries.Keys.Single());
        }
    }

    [Fact]
    public void A_second_copy_click_still_puts_the_address_back()
    {
        using var row = new ScanHitRow(new ScanHit("10.77.0.1", 1, false, true, null, null), false);
        // _ip is a private field of the row, read through the Ui helper.
        var ip = Ui.Field<SingleLineLabel>(row, "_ip");
        // OnClick is protected, so it is called through reflection to act like a user click.
        var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Ui.Run(async () =>
        {
            click.Invoke(ip, [EventArgs.Empty]);
            // The second click arrives while the label still shows "Copied".
            click.Invoke(ip, [EventArgs.Empty]);
            Assert.Equal("Copied", ip.Text);
            // This delay gives the label time to return to the address before the asserts below.
            await Task.Delay(1500);
        });

        Assert.Equal("10.77.0.1", ip.Text);
        // The colour must also be restored, not only the text.
        Assert.Equal(Theme.Text, ip.ForeColor);
    }

    /// <summary>
    /// Calls the callback on the reporting thread at once, unlike Progress&lt;T&gt;, which posts
    /// reports to run later.
    /// </summary>
    private sealed class SyncProgress(Action<ScanUpdate> report) : IProgress<ScanUpdate>
    {
        public void Report(ScanUpdate value) => report(value);
    }
}
