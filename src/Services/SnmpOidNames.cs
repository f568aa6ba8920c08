/*
 * Builds one fixed OID-to-name dictionary when the type is first used, then answers lookups
 * against it by longest matching prefix. Format trims whitespace and leading dots and hands the
 * result to TryResolve. TryResolve walks from the full OID down to shorter dotted prefixes and, on
 * the first dictionary hit, appends the unmatched tail to the name. Create fills the table through
 * Add, for single nodes, and Table, for runs of numbered children under one prefix. Nothing writes
 * to the dictionary after Create returns, so every lookup reads the same contents.
 */
using System.Collections.Generic;

namespace TalleTec.Services;

/// <summary>
/// Translates SNMP numeric OIDs into readable names — the kind network equipment admins
/// recognise on sight (sysName, ifHCInOctets, dot1dTpFdbPort) — so the browser shows
/// <c>sysName.0 = cs1</c> instead of <c>1.3.6.1.2.1.1.5.0 = cs1</c>.
///
/// Table columns are stored without their instance suffix: <c>.1.3.6.1.2.1.1.5</c> is the
/// sysName object, and <c>.0</c> on the end marks it as a scalar instance — <see cref="Format"/>
/// knows about both so a raw <c>snmpwalk</c> result reads like Net-SNMP's output. Anything
/// not in this list passes through numeric; nothing is invented.
/// </summary>
internal static class SnmpOidNames
{
    /// <summary>
    /// Filled once by Create during type initialisation and only read afterwards. Keys are dotted
    /// decimal with no leading dot and are compared ordinally, so a key matches only on exact
    /// characters.
    /// </summary>
    private static readonly Dictionary<string, string> Names = Create();

    /// <summary>
    /// Presentation form of an OID: <c>sysName.0</c> for a scalar, <c>ifIndex.2</c> for a
    /// table column, and <c>mib-2.something.unknown.1</c>-style tails carried through
    /// untouched. An unmapped OID is returned numeric.
    /// </summary>
    public static string Format(string oid)
    {
        // Strips surrounding whitespace and every leading dot, so " .1.3.6.1.2.1.1.5.0" becomes
        // "1.3.6.1.2.1.1.5.0". A null oid throws here. Input that is only whitespace becomes ""
        // and is returned as "".
        var normalized = oid.Trim().TrimStart('.');
        // On a miss the normalized text comes back, not the caller's original string, so leading
        // dots and whitespace are gone even when no name is found.
        return TryResolve(normalized, out var name) ? name : normalized;
    }

    /// <summary>
    /// Resolve a bare or instance-suffixed OID to its name, with any sub-identifiers past
    /// the longest known prefix appended (<c>sysName.0</c>, <c>ifDescr.2</c>).
    /// </summary>
    public static bool TryResolve(string oid, out string name)
    {
        // The out value is "" whenever the method returns false.
        name = "";
        // TryResolve does no trimming itself. Format strips leading dots before calling it, and a
        // direct caller passing ".1.3…" produces an empty first part that no key contains.
        if (oid.Length == 0)
        {
            return false;
        }

        // Splitting on '.' keeps empty parts, so "1..3" gives three parts, and Join puts them back
        // exactly as they were.
        var parts = oid.Split('.');
        // Longest known prefix wins: the exact OID first, then progressively shorter ones
        // with the trailing instance sub-identifiers carried through.
        for (var len = parts.Length; len >= 3; len--)
        {
            // At full length the original string is the prefix, which avoids a Join. Shorter
            // lengths rebuild the first len parts. Prefixes with fewer than three parts are never
            // tried.
            var prefix = len == parts.Length ? oid : string.Join('.', parts, 0, len);
            // A miss moves on to the next shorter prefix, so "1.3.6.1.4.1.9.2.1" tries nine, then
            // eight parts without a hit, and matches "1.3.6.1.4.1.9" (cisco) at seven.
            if (!Names.TryGetValue(prefix, out var prefixName))
            {
                continue;
            }

            // The unmatched parts are appended in order. For example, "1.3.6.1.2.1.1.5.0" has nine
            // parts. The full string misses, and the eight-part "1.3.6.1.2.1.1.5" hits sysName,
            // giving "sysName.0". Likewise "1.3.6.1.2.1.2.2.1.2.2" gives "ifDescr.2".
            name = len == parts.Length
                ? prefixName
                : prefixName + "." + string.Join('.', parts, len, parts.Length - len);
            return true;
        }

        // Reached when no prefix of three or more parts is a key, for example any OID outside the
        // trees added in Create.
        return false;
    }

    /// <summary>
    /// Which nodes are named decides how deep TryResolve can match. An OID under a table entry
    /// whose columns are not listed resolves to the entry name plus the raw column and instance
    /// numbers.
    /// </summary>
    private static Dictionary<string, string> Create()
    {
        // The capacity of 512 only pre-sizes the table and does not limit it. The ordinal comparer
        // matches the purely numeric keys without culture rules.
        var map = new Dictionary<string, string>(512, System.StringComparer.Ordinal);

        // ---- SNMPv2-MIB system group (RFC 3418) ---------------------------------------
        Add(map, "1.3.6.1.2.1", "mib-2");
        // Naming the group node lets an OID such as "1.3.6.1.2.1.1.9" resolve to "system.9",
        // because the sysORTable parent is not itself a key.
        Add(map, "1.3.6.1.2.1.1", "system");
        // Table is used here for scalars: each child becomes prefix.N, so "1.3.6.1.2.1.1.5" maps
        // to sysName, and the ".0" instance is resolved by the prefix walk.
        Table(map, "1.3.6.1.2.1.1",
            (1, "sysDescr"), (2, "sysObjectID"), (3, "sysUpTime"), (4, "sysContact"),
            (5, "sysName"), (6, "sysLocation"), (7, "sysServices"), (8, "sysORLastChange"));
        // The entry node is added alongside its columns, so a walk of the bare entry shows
        // "sysOREntry" while each cell shows "sysORDescr.<index>".
        Add(map, "1.3.6.1.2.1.1.9.1", "sysOREntry");
        Table(map, "1.3.6.1.2.1.1.9.1",
            (1, "sysORIndex"), (2, "sysORID"), (3, "sysORDescr"), (4, "sysORUpTime"));

        // ---- IF-MIB (RFC 2863) ---------------------------------------------------------
        Add(map, "1.3.6.1.2.1.2", "interfaces");
        Add(map, "1.3.6.1.2.1.2.1", "ifNumber");
        Add(map, "1.3.6.1.2.1.2.2.1", "ifEntry");
        // Column numbers become the last arc, for example 10 gives "1.3.6.1.2.1.2.2.1.10" =
        // ifInOctets. Any trailing index, such as ".3", is carried through by TryResolve.
        Table(map, "1.3.6.1.2.1.2.2.1",
            (1, "ifIndex"), (2, "ifDescr"), (3, "ifType"), (4, "ifMtu"), (5, "ifSpeed"),
            (6, "ifPhysAddress"), (7, "ifAdminStatus"), (8, "ifOperStatus"), (9, "ifLastChange"),
            (10, "ifInOctets"), (11, "ifInUcastPkts"), (12, "ifInNUcastPkts"), (13, "ifInDiscards"),
            (14, "ifInErrors"), (15, "ifInUnknownProtos"), (16, "ifOutOctets"), (17, "ifOutUcastPkts"),
            (18, "ifOutNUcastPkts"), (19, "ifOutDiscards"), (20, "ifOutErrors"), (21, "ifOutQLen"),
            (22, "ifSpecific"));

        // ---- IP address translation (MIB-II, still the table devices reliably serve) ----
        Add(map, "1.3.6.1.2.1.3.1.1", "atEntry");
        Table(map, "1.3.6.1.2.1.3.1.1", (1, "atIfIndex"), (2, "atPhysAddress"), (3, "atNetAddress"));

        // ---- IP-MIB: scalars, then the address, media and route tables.
        Add(map, "1.3.6.1.2.1.4", "ip");
        // Listed columns need not be contiguous. Numbers 20–22 are absent here, so
        // "1.3.6.1.2.1.4.21.1.1" resolves only as far as "ip.21.1.1".
        Table(map, "1.3.6.1.2.1.4",
            (1, "ipForwarding"), (2, "ipDefaultTTL"), (3, "ipInReceives"), (4, "ipInHdrErrors"),
            (5, "ipInAddrErrors"), (6, "ipForwDatagrams"), (7, "ipInUnknownProtos"),
            (8, "ipInDiscards"), (9, "ipInDelivers"), (10, "ipOutRequests"), (11, "ipOutDiscards"),
            (12, "ipOutNoRoutes"), (13, "ipReasmTimeout"), (14, "ipReasmReqds"), (15, "ipReasmOKs"),
            (16, "ipReasmFails"), (17, "ipFragOKs"), (18, "ipFragFails"), (19, "ipFragCreates"),
            (23, "ipRoutingDiscards"));
        Add(map, "1.3.6.1.2.1.4.20.1", "ipAddrEntry");
        Table(map, "1.3.6.1.2.1.4.20.1",
            (1, "ipAdEntAddr"), (2, "ipAdEntIfIndex"), (3, "ipAdEntNetMask"),
            (4, "ipAdEntBcastAddr"), (5, "ipAdEntReasmMaxSize"));
        Add(map, "1.3.6.1.2.1.4.22.1", "ipNetToMediaEntry");
        Table(map, "1.3.6.1.2.1.4.22.1",
            (1, "ipNetToMediaIfIndex"), (2, "ipNetToMediaPhysAddress"),
            (3, "ipNetToMediaNetAddress"), (4, "ipNetToMediaType"));
        // Entries added without columns still give partial names: any cell under them reads
        // "ipCidrRouteEntry.<column>.<index>".
        Add(map, "1.3.6.1.2.1.4.24.4.1", "ipCidrRouteEntry");
        Add(map, "1.3.6.1.2.1.4.35.1", "ipNetToPhysicalEntry");

        // ---- MIB-II: ICMP, TCP (listener table), UDP, legacy SNMP group ---------------
        Add(map, "1.3.6.1.2.1.5", "icmp");
        Add(map, "1.3.6.1.2.1.6", "tcp");
        // Column 13 is not listed, so the connection table below it is named only from its entry
        // node, "1.3.6.1.2.1.6.13.1", downward.
        Table(map, "1.3.6.1.2.1.6",
            (1, "tcpRtoAlgorithm"), (2, "tcpRtoMin"), (3, "tcpRtoMax"), (4, "tcpMaxConn"),
            (5, "tcpActiveOpens"), (6, "tcpPassiveOpens"), (7, "tcpAttemptFails"),
            (8, "tcpEstabResets"), (9, "tcpCurrEstab"), (10, "tcpInSegs"), (11, "tcpOutSegs"),
            (12, "tcpRetransSegs"), (14, "tcpInErrs"), (15, "tcpOutRsts"));
        Add(map, "1.3.6.1.2.1.6.13.1", "tcpConnEntry");
        Table(map, "1.3.6.1.2.1.6.13.1",
            (1, "tcpConnState"), (2, "tcpConnLocalAddress"), (3, "tcpConnLocalPort"),
            (4, "tcpConnRemAddress"), (5, "tcpConnRemPort"));
        Add(map, "1.3.6.1.2.1.7", "udp");
        Table(map, "1.3.6.1.2.1.7",
            (1, "udpInDatagrams"), (2, "udpNoPorts"), (3, "udpInErrors"), (4, "udpOutDatagrams"));
        Add(map, "1.3.6.1.2.1.7.5.1", "udpEntry");
        Table(map, "1.3.6.1.2.1.7.5.1", (1, "udpLocalAddress"), (2, "udpLocalPort"));
        // No node between mib-2 and this entry is named, so OIDs elsewhere under "1.3.6.1.2.1.10"
        // resolve as "mib-2.10…".
        Add(map, "1.3.6.1.2.1.10.7.2.1", "dot3StatsEntry");
        Table(map, "1.3.6.1.2.1.10.7.2.1",
            (1, "dot3StatsIndex"), (2, "dot3StatsAlignmentErrors"), (3, "dot3StatsFCSErrors"),
            (10, "dot3StatsInternalMacTransmitErrors"), (13, "dot3StatsFrameTooLongs"),
            (19, "dot3StatsDuplexStatus"));
        Add(map, "1.3.6.1.2.1.11", "snmp");
        Table(map, "1.3.6.1.2.1.11",
            (1, "snmpInPkts"), (2, "snmpOutPkts"), (3, "snmpInBadVersions"),
            (4, "snmpInBadCommunityNames"), (5, "snmpInBadCommunityUses"),
            (6, "snmpInASNParseErrs"), (30, "snmpEnableAuthenTraps"));

        // ---- BRIDGE-MIB — the switch's MAC-to-port table (dot1dTpFdbPort.<mac-in-OID>) --
        Add(map, "1.3.6.1.2.1.17", "dot1dBridge");
        Add(map, "1.3.6.1.2.1.17.1", "dot1dBase");
        Table(map, "1.3.6.1.2.1.17.1",
            (1, "dot1dBaseBridgeAddress"), (2, "dot1dBaseNumPorts"), (3, "dot1dBaseType"));
        Add(map, "1.3.6.1.2.1.17.1.4.1", "dot1dBasePortEntry");
        Table(map, "1.3.6.1.2.1.17.1.4.1",
            (1, "dot1dBasePort"), (2, "dot1dBasePortIfIndex"), (3, "dot1dBasePortCircuit"),
            (4, "dot1dBasePortDelayExceededDiscards"), (5, "dot1dBasePortMtuExceededDiscards"));
        Add(map, "1.3.6.1.2.1.17.2", "dot1dStp");
        Table(map, "1.3.6.1.2.1.17.2",
            (1, "dot1dStpProtocolSpecification"), (2, "dot1dStpPriority"),
            (3, "dot1dStpTimeSinceTopologyChange"), (4, "dot1dStpTopChanges"),
            (5, "dot1dStpDesignatedRoot"), (6, "dot1dStpRootCost"), (7, "dot1dStpRootPort"),
            (13, "dot1dStpBridgeHelloTime"), (14, "dot1dStpBridgeForwardDelay"));
        Add(map, "1.3.6.1.2.1.17.4.3.1", "dot1dTpFdbEntry");
        // Instances under these columns carry several numeric arcs after the column number, and
        // all of them are appended unchanged, for example "dot1dTpFdbPort.a.b.c.d.e.f".
        Table(map, "1.3.6.1.2.1.17.4.3.1",
            (1, "dot1dTpFdbAddress"), (2, "dot1dTpFdbPort"), (3, "dot1dTpFdbStatus"));

        // ---- Q-BRIDGE-MIB — 802.1Q VLAN membership per port. Without this a managed L2
        //      switch's VLAN segmentation is invisible: dot1dTpFdbPort says *where* a MAC
        //      sits, dot1qVlanStaticEgressPorts says which VLAN it sits in.
        Add(map, "1.3.6.1.2.1.17.7", "qBridgeMIB");
        // Only the static VLAN and per-port VLAN entries are named. Other Q-BRIDGE nodes resolve
        // to "qBridgeMIB" plus their raw tail.
        Add(map, "1.3.6.1.2.1.17.7.1.4.3.1", "dot1qVlanStaticEntry");
        Table(map, "1.3.6.1.2.1.17.7.1.4.3.1",
            (1, "dot1qVlanStaticName"), (2, "dot1qVlanStaticEgressPorts"),
            (3, "dot1qVlanForbiddenEgressPorts"), (4, "dot1qVlanStaticUntaggedPorts"),
            (5, "dot1qVlanStaticRowStatus"));
        Add(map, "1.3.6.1.2.1.17.7.1.4.5.1", "dot1qPortVlanEntry");
        Table(map, "1.3.6.1.2.1.17.7.1.4.5.1",
            (1, "dot1qPvid"), (2, "dot1qPortAcceptableFrameTypes"), (3, "dot1qPortIngressFiltering"));

        // ---- HOST-RESOURCES-MIB + IF-MIB high-capacity counters -----------------------
        Add(map, "1.3.6.1.2.1.25", "host");
        Add(map, "1.3.6.1.2.1.25.1", "hrSystem");
        Table(map, "1.3.6.1.2.1.25.1",
            (1, "hrSystemUptime"), (2, "hrSystemDate"), (3, "hrSystemInitialLoadDevice"),
            (4, "hrSystemInitialLoadParameters"), (5, "hrSystemNumUsers"),
            (6, "hrSystemProcesses"), (7, "hrSystemMaxProcesses"));
        Add(map, "1.3.6.1.2.1.25.2.2", "hrMemorySize");
        Add(map, "1.3.6.1.2.1.25.2.3.1", "hrStorageEntry");
        Table(map, "1.3.6.1.2.1.25.2.3.1",
            (1, "hrStorageIndex"), (2, "hrStorageType"), (3, "hrStorageDescr"),
            (4, "hrStorageAllocationUnits"), (5, "hrStorageSize"), (6, "hrStorageUsed"),
            (7, "hrStorageAllocationFailures"));
        Add(map, "1.3.6.1.2.1.25.3.2.1", "hrDeviceEntry");
        Table(map, "1.3.6.1.2.1.25.3.2.1",
            (1, "hrDeviceIndex"), (2, "hrDeviceType"), (3, "hrDeviceDescr"),
            (4, "hrDeviceID"), (5, "hrDeviceStatus"), (6, "hrDeviceErrors"));
        Add(map, "1.3.6.1.2.1.25.3.3.1", "hrProcessorEntry");
        Table(map, "1.3.6.1.2.1.25.3.3.1", (1, "hrProcessorFrwID"), (2, "hrProcessorLoad"));
        Add(map, "1.3.6.1.2.1.25.4.2.1", "hrSWRunEntry");
        Table(map, "1.3.6.1.2.1.25.4.2.1",
            (1, "hrSWRunIndex"), (2, "hrSWRunName"), (4, "hrSWRunPath"),
            (5, "hrSWRunParameters"), (6, "hrSWRunType"), (7, "hrSWRunStatus"));
        Add(map, "1.3.6.1.2.1.25.5.1.1", "hrSWRunPerfEntry");
        Table(map, "1.3.6.1.2.1.25.5.1.1", (1, "hrSWRunPerfCpu"), (2, "hrSWRunPerfMem"));
        Add(map, "1.3.6.1.2.1.25.6.3.1", "hrSWInstalledEntry");
        Table(map, "1.3.6.1.2.1.25.6.3.1",
            (1, "hrSWInstalledIndex"), (2, "hrSWInstalledName"), (3, "hrSWInstalledID"),
            (4, "hrSWInstalledType"), (5, "hrSWInstalledDate"));
        // The high-capacity interface columns sit under their own entry, so ifHCInOctets.<ifIndex>
        // and ifInOctets.<ifIndex> resolve from different prefixes even though they share an
        // index.
        Add(map, "1.3.6.1.2.1.31.1.1.1", "ifXEntry");
        Table(map, "1.3.6.1.2.1.31.1.1.1",
            (1, "ifName"), (2, "ifInMulticastPkts"), (3, "ifInBroadcastPkts"),
            (4, "ifOutMulticastPkts"), (5, "ifOutBroadcastPkts"), (6, "ifHCInOctets"),
            (7, "ifHCInUcastPkts"), (8, "ifHCInMulticastPkts"), (9, "ifHCInBroadcastPkts"),
            (10, "ifHCOutOctets"), (11, "ifHCOutUcastPkts"), (12, "ifHCOutMulticastPkts"),
            (13, "ifHCOutBroadcastPkts"), (14, "ifLinkUpDownTrapEnable"), (15, "ifHighSpeed"),
            (16, "ifPromiscuousMode"), (17, "ifConnectorPresent"), (18, "ifAlias"),
            (19, "ifCounterDiscontinuityTime"));

        // ---- UPS-MIB, PRINTER-MIB ------------------------------------------------------
        Add(map, "1.3.6.1.2.1.33", "upsMIB");
        Add(map, "1.3.6.1.2.1.33.1.1", "upsIdent");
        Table(map, "1.3.6.1.2.1.33.1.1",
            (1, "upsIdentManufacturer"), (2, "upsIdentModel"), (3, "upsIdentUPSSoftwareVersion"),
            (4, "upsIdentAgentSoftwareVersion"), (5, "upsIdentName"), (6, "upsIdentAttachedDevices"));
        Add(map, "1.3.6.1.2.1.33.1.2", "upsBattery");
        Table(map, "1.3.6.1.2.1.33.1.2",
            (1, "upsBatteryStatus"), (2, "upsSecondsOnBattery"), (3, "upsEstimatedMinutesRemaining"),
            (4, "upsEstimatedChargeRemaining"), (5, "upsBatteryVoltage"), (6, "upsBatteryCurrent"),
            (7, "upsBatteryTemperature"));
        // These UPS groups have no columns listed, so their objects appear as, for example,
        // "upsInput.<n>…".
        Add(map, "1.3.6.1.2.1.33.1.3", "upsInput");
        Add(map, "1.3.6.1.2.1.33.1.4", "upsOutput");
        Add(map, "1.3.6.1.2.1.33.1.6", "upsAlarm");

        Add(map, "1.3.6.1.2.1.43", "printerMIB");
        Add(map, "1.3.6.1.2.1.43.5.1.1", "prtGeneralEntry");
        Table(map, "1.3.6.1.2.1.43.5.1.1",
            (1, "prtGeneralConfigChanges"), (2, "prtGeneralCurrentLocalization"),
            (16, "prtGeneralPrinterName"), (17, "prtGeneralSerialNumber"));
        Add(map, "1.3.6.1.2.1.43.8.2.1", "prtInputEntry");
        Add(map, "1.3.6.1.2.1.43.11.1.1", "prtMarkerSuppliesEntry");
        Table(map, "1.3.6.1.2.1.43.11.1.1",
            (1, "prtMarkerSuppliesIndex"), (3, "prtMarkerSuppliesColorantIndex"),
            (6, "prtMarkerSuppliesDescription"), (7, "prtMarkerSuppliesSupplyUnit"),
            (8, "prtMarkerSuppliesMaxCapacity"), (9, "prtMarkerSuppliesLevel"));
        Add(map, "1.3.6.1.2.1.43.18.1.1", "prtAlertEntry");

        // ---- ENTITY-MIB (chassis/module inventory, incl. serial numbers) --------------
        Add(map, "1.3.6.1.2.1.47.1.1.1.1", "entPhysicalEntry");
        Table(map, "1.3.6.1.2.1.47.1.1.1.1",
            (1, "entPhysicalIndex"), (2, "entPhysicalDescr"), (3, "entPhysicalVendorType"),
            (4, "entPhysicalContainedIn"), (5, "entPhysicalClass"), (6, "entPhysicalParentRelPos"),
            (7, "entPhysicalName"), (8, "entPhysicalHardwareRev"), (9, "entPhysicalFirmwareRev"),
            (10, "entPhysicalSoftwareRev"), (11, "entPhysicalSerialNum"), (12, "entPhysicalMfgName"),
            (13, "entPhysicalModelName"), (14, "entPhysicalAlias"), (15, "entPhysicalAssetID"),
            (16, "entPhysicalIsFRU"));

        // ---- SNMP protocol roots -------------------------------------------------------
        Add(map, "1.3.6.1.6.3", "snmpModules");
        // These are single nodes under snmpModules. Their instance suffix, usually ".0", is added
        // by the prefix walk.
        Add(map, "1.3.6.1.6.3.1.1.4.1", "snmpTrapOID");
        Add(map, "1.3.6.1.6.3.1.1.4.3", "snmpTrapEnterprise");
        Add(map, "1.3.6.1.6.3.10.2.1.1", "snmpEngineID");
        Add(map, "1.3.6.1.6.3.10.2.1.3", "snmpEngineTime");

        // ---- IEEE 802.1AB LLDP-MIB (1.0.8802.1.1.2). Which switch port a linked device
        //      actually plugs into — the one question ARP/FDB/AP data can't answer — and
        //      what that device advertises about itself. Neighbours are keyed by this
        //      box's local port number (lldpRemLocalPortNum → lldpLocPortNum).
        Add(map, "1.0.8802.1.1.2", "lldp");
        // No Add is made for "1.0.8802.1.1.2.1.1" itself, so that node resolves through the lldp
        // root as "lldp.1.1", while its listed children get their own names.
        Table(map, "1.0.8802.1.1.2.1.1",
            (1, "lldpMessageTxInterval"), (2, "lldpMessageTxHoldMultiplier"));
        Table(map, "1.0.8802.1.1.2.1.2", (1, "lldpStatsRemTablesLastChangeTime"));
        Table(map, "1.0.8802.1.1.2.1.3",
            (1, "lldpLocChassisIdSubtype"), (2, "lldpLocChassisId"),
            (3, "lldpLocSysName"), (4, "lldpLocSysDesc"));
        Add(map, "1.0.8802.1.1.2.1.3.7.1", "lldpLocPortEntry");
        Table(map, "1.0.8802.1.1.2.1.3.7.1",
            (1, "lldpLocPortNum"), (2, "lldpLocPortIdSubtype"), (3, "lldpLocPortId"),
            (4, "lldpLocPortDesc"));
        // Instances here are the remote row index arcs after the column, so
        // "lldpRemSysName.<arcs>" keeps every arc the agent returned.
        Add(map, "1.0.8802.1.1.2.1.4.1.1", "lldpRemEntry");
        Table(map, "1.0.8802.1.1.2.1.4.1.1",
            (1, "lldpRemTimeMark"), (2, "lldpRemLocalPortNum"), (3, "lldpRemIndex"),
            (4, "lldpRemChassisIdSubtype"), (5, "lldpRemChassisId"), (6, "lldpRemPortIdSubtype"),
            (7, "lldpRemPortId"), (8, "lldpRemPortDesc"), (9, "lldpRemSysName"),
            (10, "lldpRemSysDesc"), (11, "lldpRemSysCapSupported"), (12, "lldpRemSysCapEnabled"));

        // ---- enterprises (vendor sub-trees this client commonly meets) -----------------
        Add(map, "1.3.6.1.4.1", "enterprises");
        // The order of the pairs does not matter, because the dictionary lookup ignores insertion
        // order. Each enterprise number becomes "1.3.6.1.4.1.<n>", so a sysObjectID such as
        // "1.3.6.1.4.1.2636.1.1" reads "juniper.1.1".
        Table(map, "1.3.6.1.4.1",
            (2, "ibm"), (9, "cisco"), (11, "hp"), (43, "threeCom"), (63, "apple"),
            (311, "microsoft"), (318, "apc"), (674, "dell"), (1248, "epson"), (1347, "kyocera"),
            (1602, "canon"), (1916, "extreme"), (1991, "brocade"), (2011, "huawei"),
            (2021, "ucdavis"), (2435, "brother"), (2636, "juniper"), (4526, "netgear"),
            (534, "eaton"), (641, "lexmark"), (6574, "synology"), (6876, "vmware"),
            (8072, "netSnmp"), (11863, "tplink"), (12356, "fortinet"), (14179, "airespace"),
            (14823, "aruba"), (14988, "mikrotik"), (25461, "paloAlto"), (25506, "h3c"),
            (30065, "arista"), (35047, "ubiquiti"), (3808, "cyberpower"), (41112, "ubnt"),
            (4413, "broadcom"));
        // These deeper keys take precedence over "cisco" because TryResolve tries the longest
        // prefix first: "1.3.6.1.4.1.9.1.x" gives "ciscoProducts.x", not "cisco.1.x".
        Add(map, "1.3.6.1.4.1.9.1", "ciscoProducts");
        Add(map, "1.3.6.1.4.1.9.9", "ciscoMgmt");
        Add(map, "1.3.6.1.4.1.11.2.3.9.4.2", "hpLaserJet");

        // ---- UCD-SNMP-MIB host statistics (Net-SNMP agent) -----------------------------
        Add(map, "1.3.6.1.4.1.2021.2.1", "prEntry");
        // Column numbers can be large, for example 100 and 101. They are formatted as plain
        // decimal arcs like any other column.
        Table(map, "1.3.6.1.4.1.2021.2.1",
            (1, "prIndex"), (2, "prNames"), (3, "prMin"), (4, "prMax"), (5, "prCount"),
            (100, "prErrorFlag"), (101, "prErrMessage"));
        Add(map, "1.3.6.1.4.1.2021.4", "memory");
        Table(map, "1.3.6.1.4.1.2021.4",
            (1, "memIndex"), (2, "memErrorName"), (3, "memTotalSwap"), (4, "memAvailSwap"),
            (5, "memTotalReal"), (6, "memAvailReal"), (11, "memTotalFree"), (12, "memMinimumSwap"),
            (13, "memShared"), (14, "memBuffer"), (15, "memCached"));
        // "1.3.6.1.4.1.2021.9.1.9.1" resolves to "dskPercent.1" through the eight-part-plus-one
        // match, while the enterprise entry "ucdavis" only catches OIDs under 2021 that no deeper
        // key covers.
        Add(map, "1.3.6.1.4.1.2021.9.1", "dskEntry");
        Table(map, "1.3.6.1.4.1.2021.9.1",
            (1, "dskIndex"), (2, "dskPath"), (3, "dskDevice"), (4, "dskMinimum"),
            (5, "dskMinPercent"), (6, "dskTotal"), (7, "dskAvail"), (8, "dskUsed"),
            (9, "dskPercent"), (100, "dskErrorFlag"));
        Add(map, "1.3.6.1.4.1.2021.10.1", "laEntry");
        Table(map, "1.3.6.1.4.1.2021.10.1",
            (1, "laIndex"), (2, "laNames"), (3, "laLoad"), (4, "laConfig"), (5, "laLoadInt"));
        Add(map, "1.3.6.1.4.1.2021.11", "systemStats");
        Table(map, "1.3.6.1.4.1.2021.11",
            (1, "ssIndex"), (2, "ssErrorName"), (9, "ssCpuUser"), (10, "ssCpuSystem"),
            (11, "ssCpuIdle"), (50, "ssCpuRawUser"), (52, "ssCpuRawSystem"), (53, "ssCpuRawIdle"),
            (54, "ssCpuRawWait"));
        // This table sits deeper than the netSnmp enterprise key, so its cells resolve to the
        // column names here, not to "netSnmp.…".
        Add(map, "1.3.6.1.4.1.8072.1.3.2.3.1", "nsExtendOutput1Entry");
        Table(map, "1.3.6.1.4.1.8072.1.3.2.3.1",
            (1, "nsExtendOutput1Line"), (2, "nsExtendOutputFull"), (3, "nsExtendOutNumLines"),
            (4, "nsExtendResult"));

        // The returned dictionary is assigned to Names and is not passed anywhere else, so nothing
        // changes it after this point.
        return map;
    }

    /// <summary>
    /// Indexer assignment means a key added twice keeps the last name and does not throw.
    /// </summary>
    private static void Add(Dictionary<string, string> map, string oid, string name) => map[oid] = name;

    /// <summary>
    /// The column tuples are written as "prefix.column" keys with the same last-one-wins behaviour
    /// as Add. An empty columns list adds nothing.
    /// </summary>
    private static void Table(Dictionary<string, string> map, string prefix, params (int, string)[] columns)
    {
        foreach (var (column, name) in columns)
        {
            map[$"{prefix}.{column}"] = name;
        }
    }
}
