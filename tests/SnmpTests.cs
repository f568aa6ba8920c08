/*
 * Tests the SNMP client without a network by checking byte-exact encoding and the decoding of
 * typed bindings. It also runs whole polls and walks through SnmpMonitorService against a lab
 * agent. The response is built from nested tag-length-value pieces. The live tests cover both
 * protocol versions, a subtree walk and a wrong community.
 */
using System.Net;
using TalleTec.Services;

namespace TalleTec.Tests;

public class SnmpTests
{
    [Fact]
    public void A_request_encodes_as_ber()
    {
        var message = SnmpClient.EncodeRequest(SnmpVersionKind.V2c, "public", SnmpClient.GetRequest, 0x1234, 0, 0,
            ["1.3.6.1.2.1.1.5.0"]);

        Assert.Equal(Convert.FromHexString("302702010104067075626c6963a01a02021234020100020100300e300c06082b060102010105000500"), message);
    }

    [Fact]
    public void A_response_decodes_into_values()
    {
        // Builds one TLV whose single length byte is the summed length of its parts. That is the
        // short form only, which is enough for these small messages.
        static byte[] Tlv(byte tag, params byte[][] parts) => [tag, (byte)parts.Sum(p => p.Length), .. parts.SelectMany(p => p)];
        static byte[] Binding(string oid, string value) =>
            Tlv(0x30, Tlv(0x06, Convert.FromHexString(oid)), Convert.FromHexString(value));
        // sysName "gw", sysUpTime of 1d 1h 1m, an ifPhysAddress and an ifHCInOctets Counter64.
        var response = Tlv(0x30, Convert.FromHexString("020101040670756c626963"),
            Tlv(0xA2, Convert.FromHexString("020200ff020100020100"), Tlv(0x30,
                Binding("2b06010201010500", "04026777"),
                Binding("2b06010201010300", "430400896bb0"),
                Binding("2b060102010202010602", "041d15b29a343003"),
                Binding("2b060102011f0101010602", "46050100000000"))));

        var decoded = SnmpClient.Decode(response);

        Assert.Equal(0xFF, decoded.RequestId);
        Assert.Equal(0, decoded.ErrorStatus);
        Assert.Equal(("1.3.6.1.2.1.1.5.0", new SnmpValue("OCTET STRING", "gw", "gw")), decoded.Bindings[0]);
        // TimeTicks count hundredths of a second. 9006000 is 90060 seconds, which is one day of
        // 86400 plus 3660 seconds, so it shows as 1d 1h 1m.
        Assert.Equal(new SnmpValue("TimeTicks", "9006000", "1d 1h 1m"), decoded.Bindings[1].Value);
        Assert.Equal("F4:BD:9E:77:00:01", decoded.Bindings[2].Value.Display);
        // Counter64 is read at full width. The asserted value is 2 to the 32nd power, which a
        // 32-bit counter could not hold.
        Assert.Equal(("1.3.6.1.2.1.31.1.1.1.6.2", "Counter64", "4294967296"),
            (decoded.Bindings[3].Oid, decoded.Bindings[3].Value.Type, decoded.Bindings[3].Value.Value));
    }

    [Fact]
    public void Walked_table_columns_carry_their_mib_names()
    {
        // The instance index after the column or scalar OID stays on the formatted name, so
        // suffixes such as .2 and .1.1 carry through.
        Assert.Equal("dot3StatsFrameTooLongs.2", SnmpOidNames.Format("1.3.6.1.2.1.10.7.2.1.13.2"));
        Assert.Equal("dot3StatsDuplexStatus.2", SnmpOidNames.Format("1.3.6.1.2.1.10.7.2.1.19.2"));
        Assert.Equal("dot1dStpBridgeHelloTime.0", SnmpOidNames.Format("1.3.6.1.2.1.17.2.13.0"));
        Assert.Equal("dot1dStpBridgeForwardDelay.0", SnmpOidNames.Format("1.3.6.1.2.1.17.2.14.0"));
        Assert.Equal("prtMarkerSuppliesLevel.1.1", SnmpOidNames.Format("1.3.6.1.2.1.43.11.1.1.9.1.1"));
        Assert.Equal("prtMarkerSuppliesDescription.1.1", SnmpOidNames.Format("1.3.6.1.2.1.43.11.1.1.6.1.1"));
        Assert.Equal("lldpStatsRemTablesLastChangeTime.0", SnmpOidNames.Format("1.0.8802.1.1.2.1.2.1.0"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_poll_of_the_lab_gateway_reads_system_and_interfaces(bool v1)
    {
        // The theory runs the same poll once per version, and both must read the system group and
        // the interface table.
        var version = v1 ? SnmpVersionKind.V1 : SnmpVersionKind.V2c;
        var result = await SnmpMonitorService.PollAsync(new SnmpTarget("10.77.0.1", 161, "public", version, ""), CancellationToken.None);

        Assert.Null(result.Error);
        Assert.Equal("gw.netbench.test", result.System!.Name);
        Assert.Equal("Lab rack 1", result.System.Location);
        Assert.Contains(result.Interfaces, i => i.Mac == "F4:BD:9E:77:00:01" && i.OperStatus == "up");
        Assert.Contains(result.Interfaces, i => i.Name == "lo");
    }

    [Fact]
    public async Task A_walk_lists_named_bindings()
    {
        var result = await SnmpMonitorService.PollAsync(
            new SnmpTarget("10.77.0.1", 161, "public", SnmpVersionKind.V2c, "1.3.6.1.2.1.1"), CancellationToken.None);

        Assert.Null(result.Error);
        Assert.Contains(result.Walk, b => b.Name == "sysName.0" && b.Display == "gw.netbench.test");
        // A walk stays inside the subtree it starts from, so every returned OID has the base
        // followed by a dot as its prefix.
        Assert.All(result.Walk, b => Assert.StartsWith("1.3.6.1.2.1.1.", b.Oid));
    }

    [Fact]
    public async Task A_wrong_community_times_out()
    {
        // An agent drops requests with an unknown community instead of answering them, so the poll
        // ends on its timeout and reports this message.
        var result = await SnmpMonitorService.PollAsync(new SnmpTarget("10.77.0.1", 161, "wrong", SnmpVersionKind.V2c, ""), CancellationToken.None);
        Assert.Equal("No response · check IP, UDP 161, and community", result.Error);
    }
}
