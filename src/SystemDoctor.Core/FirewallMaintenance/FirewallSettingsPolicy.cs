/*
 * Checks a parsed snapshot of a firewall rule and reduces it to a ValidatedFirewallSettings
 * record. The snapshot is a dictionary tree holding one rule object and its static filters, with
 * every property stored as a [CIM type, value] pair. Validate works from the top down: it fixes
 * the shape of the root and checks each object's class and property types against a
 * space-separated schema. It then ties every filter to the rule by InstanceID and reads the names,
 * path, protocol, ports and addresses through bounded text and integer readers.
 * AssertObservedMatches runs the same validation on a later snapshot and compares it field by
 * field with an earlier result. Any failure surfaces as InvalidDataException.
 */
namespace SystemDoctor.Core.FirewallMaintenance;

public static class FirewallSettingsPolicy
{
    public const string RuleVersion = "local-disabled-app.v1";
    /// <summary>
    /// Protocol values that Validate accepts, compared case-sensitively; Any also stands in for an
    /// absent port or address list.
    /// </summary>
    public const string Tcp = "TCP", Udp = "UDP", Any = "Any";
    private const string RuleClass = "MSFT_NetFirewallRule";
    /// <summary>
    /// The six filter classes a snapshot must carry, each exactly once; Validate checks them in
    /// ordinal-sorted order, not in the order written here.
    /// </summary>
    private static readonly string[] FilterClasses =
    {
        "MSFT_NetApplicationFilter",
        "MSFT_NetServiceFilter",
        "MSFT_NetProtocolPortFilter",
        "MSFT_NetAddressFilter",
        "MSFT_NetInterfaceFilter",
        "MSFT_NetInterfaceTypeFilter",
    };
    /// <summary>
    /// Space-separated Name:CimType pairs that every filter must declare with exactly these type
    /// names; further properties, such as ports, may exist beyond them.
    /// </summary>
    private const string Common = "Caption:String CommunicationStatus:UInt16 CreationClassName:String Description:String DetailedStatus:UInt16 ElementName:String HealthState:UInt16 InstallDate:DateTime InstanceID:String IsNegated:Boolean Name:String OperatingStatus:UInt16 OperationalStatus:UInt16Array PrimaryStatus:UInt16 Status:String StatusDescriptions:StringArray SystemCreationClassName:String SystemName:String";
    /// <summary>
    /// Same Name:CimType format, applied to the rule object itself.
    /// </summary>
    private const string RuleSchema = "Action:UInt16 Caption:String CommonName:String ConditionListType:UInt16 CreationClassName:String Description:String Direction:UInt16 DisplayGroup:String DisplayName:String EdgeTraversalPolicy:UInt16 ElementName:String Enabled:UInt16 EnforcementStatus:UInt16Array ExecutionStrategy:UInt16 InstanceID:String LocalOnlyMapping:Boolean LooseSourceMapping:Boolean Mandatory:Boolean Owner:String PackageFamilyName:String Platforms:StringArray PolicyAppId:String PolicyDecisionStrategy:UInt16 PolicyKeywords:StringArray PolicyRoles:StringArray PolicyRuleName:String PolicyStoreSource:String PolicyStoreSourceType:UInt16 PrimaryStatus:UInt16 Priority:UInt16 Profiles:UInt16 RemoteDynamicKeywordAddresses:StringArray RuleGroup:String RuleUsage:String SequencedActions:UInt16 Status:String StatusCode:UInt32 SystemCreationClassName:String SystemName:String";
    public static bool CanClean => false;
    /// <summary>
    /// Every rejection in this class throws InvalidDataException, so a caller needs to catch only
    /// that one exception type.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    private static System.Collections.Generic.IDictionary<string, object> Map(object value) => value as System.Collections.Generic.IDictionary<string, object> ?? throw new InvalidDataException("Firewall rule identity is invalid.");
    private static object Get(System.Collections.Generic.IDictionary<string, object> d, string name) { Require(d.ContainsKey(name), "Firewall rule identity is missing " + name); return d[name]; }
    /// <summary>
    /// Only an object[] is accepted; any other collection type, or an array longer than maximum, is
    /// rejected.
    /// </summary>
    private static object[] List(object value, int maximum) { var a = value as object[]; if (a is null || a.Length > maximum) throw new InvalidDataException("Firewall rule identity has an invalid collection."); return a; }
    /// <summary>
    /// The value must be a string of at most maximum characters with no control characters, and it
    /// must be non-empty unless empty is true. The strict UTF-16 encoder throws on an unpaired
    /// surrogate, which is rethrown as InvalidDataException.
    /// </summary>
    private static string Text(object value, int maximum, bool empty) { var a = value as string; Require(a is not null, "Firewall rule identity has invalid text."); if (a is null) throw new InvalidDataException("Firewall rule identity has invalid text."); Require(a.Length <= maximum && (empty || a.Length > 0) && !a.Any(char.IsControl), "Firewall rule identity has invalid text."); try { new System.Text.UnicodeEncoding(false, false, true).GetByteCount(a); } catch (System.Text.EncoderFallbackException e) { throw new InvalidDataException("Firewall rule identity is not valid UTF-16.", e); } return a; }
    /// <summary>
    /// Only boxed integral types pass, so a string "2" or a double is refused. A negative value
    /// makes Convert.ToUInt64 overflow, so -1 becomes an InvalidDataException rather than a huge
    /// ulong.
    /// </summary>
    private static ulong Integer(object value, ulong maximum) { Require(value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong, "Firewall setting is not an integer."); ulong item; try { item = Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture); } catch (OverflowException e) { throw new InvalidDataException("Firewall setting is invalid.", e); } Require(item <= maximum, "Firewall setting is outside its known range."); return item; }
    /// <summary>
    /// Index 0 of a property pair is its CIM type name and index 1 is its value.
    /// </summary>
    private static object Raw(System.Collections.Generic.IDictionary<string, object> p, string name) => List(Get(p, name), 2)[1];
    /// <summary>
    /// The names argument is space-separated, and each listed property must hold null.
    /// </summary>
    private static void Nulls(System.Collections.Generic.IDictionary<string, object> p, string names) { foreach (var n in names.Split(' ')) Require(Raw(p, n) is null, "Firewall rule identity has a non-empty legacy field " + n); }
    private static void Number(System.Collections.Generic.IDictionary<string, object> p, string name, ulong expected) { Require(Integer(Raw(p, name), uint.MaxValue) == expected, "Firewall rule identity has an unsupported " + name); }
    /// <summary>
    /// A null value and a zero-length array both count as empty.
    /// </summary>
    private static void EmptyArray(System.Collections.Generic.IDictionary<string, object> p, string name) { var value = Raw(p, name); Require(value is null || List(value, 64).Length == 0, "Firewall rule identity has a non-empty legacy field " + name); }
    private static string[] Ports(object value)
    {
        // A missing port list means all ports.
        if (value is null) return new[] { "Any" };
        var items = List(value, 64); Require(items.Length > 0, "Firewall port identity is invalid.");
        var ports = items.Select(x => Text(x, 16, false)).ToArray();
        // A lone Any is kept as it is; Any mixed with numbers fails the pattern check below.
        if (ports.Length == 1 && ports[0] == "Any") return ports;
        var ranges = new System.Collections.Generic.List<Tuple<int,int>>();
        foreach (var port in ports)
        {
            Require(System.Text.RegularExpressions.Regex.IsMatch(port, @"^[0-9]{1,5}(?:-[0-9]{1,5})?$"), "Firewall port identity is invalid.");
            // Each number has at most five digits, so int.Parse cannot overflow; a single port
            // becomes a range where low equals high.
            var parts = port.Split('-'); var low = int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture); var high = parts.Length == 1 ? low : int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            Require(low <= high && high <= 65535, "Firewall port identity is invalid.");
            // Two inclusive ranges overlap when each starts before the other ends. For example,
            // 80-90 followed by 85 gives 85 <= 90 and 85 >= 80, so the list is refused.
            Require(!ranges.Any(r => low <= r.Item2 && high >= r.Item1), "Firewall ports overlap.");
            ranges.Add(Tuple.Create(low, high));
        }
        return ports;
    }

    /// <summary>
    /// Each schema entry must exist as a two-element pair whose type text exactly equals the
    /// expected type. The returned map still holds any extra properties.
    /// </summary>
    private static System.Collections.Generic.IDictionary<string, object> Properties(System.Collections.Generic.IDictionary<string, object> item, string schema)
    {
        var p = Map(Get(item, "Properties"));
        foreach (var pair in schema.Split(' ').Select(x => x.Split(':'))) Require(p.ContainsKey(pair[0]) && List(p[pair[0]], 2) is { Length: 2 } value && Text(value[0], 32, false) == pair[1], "Firewall rule identity has an unexpected " + pair[0]);
        return p;
    }
    /// <summary>
    /// A null value means Any; entries are only checked for length and control characters, not
    /// parsed as addresses.
    /// </summary>
    private static string[] Addresses(object value) => value is null ? new[] { Any } : List(value, 64).Select(x => Text(x, 64, false)).ToArray();

    /// <summary>Reads a rule snapshot (its MSFT_NetFirewallRule and static filters, each property as [CIM type, value]) into the settings a restore recreates.</summary>
    public static ValidatedFirewallSettings Validate(object? parsed, int version)
    {
        Require(version == 1, "Firewall settings version is unsupported.");
        // A null parse reaches Map and fails there; the root must hold only the Rule and Filters
        // members.
        var root = Map(parsed!); Require(root.Count == 2, "Firewall rule identity has unexpected members.");
        var rule = Map(Get(root, "Rule")); Require(Text(Get(rule, "Class"), 64, false) == RuleClass, "Firewall rule identity has an unsupported class.");
        var p = Properties(rule, RuleSchema);
        var filters = List(Get(root, "Filters"), FilterClasses.Length).Select(Map).ToArray();
        // Sequence equality with the sorted list forces exactly six filters with no duplicates, in
        // ordinal order. For example, MSFT_NetAddressFilter must come before
        // MSFT_NetApplicationFilter.
        Require(filters.Select(f => Text(Get(f, "Class"), 64, false)).SequenceEqual(FilterClasses.Order(StringComparer.Ordinal)), "Firewall rule static filter set is incomplete.");
        // Class was validated above, so the cast succeeds and the keys are unique. Filters are
        // checked only against Common; their own properties are read later through Raw.
        var f = filters.ToDictionary(x => (string)x["Class"], x => Properties(x, Common), StringComparer.Ordinal);
        var id = Text(Raw(p, "InstanceID"), 128, false);
        // A filter whose InstanceID is not a string, or differs from the rule's, is refused.
        Require(f.Values.All(x => Raw(x, "InstanceID") as string == id), "Firewall filter belongs to another rule.");
        // Only rules with exactly these Enabled, Action and PolicyStoreSourceType values, and no
        // Platforms entries, are accepted.
        Number(p, "Enabled", 2); Number(p, "Action", 2); Number(p, "PolicyStoreSourceType", 1); EmptyArray(p, "Platforms");
        var ports = f["MSFT_NetProtocolPortFilter"]; var protocol = Text(Raw(ports, "Protocol"), 16, false);
        // Protocol must be exactly TCP, UDP or Any, so a lowercase tcp is refused.
        Require(protocol is Tcp or Udp or Any, "Firewall protocol is unsupported.");
        var addresses = f["MSFT_NetAddressFilter"];
        // A null Description becomes an empty string. Direction is capped at 2 and Profiles at the
        // ushort range, so the casts cannot truncate.
        return new ValidatedFirewallSettings(id, Text(Raw(p, "DisplayName"), 256, false), Raw(p, "Description") is null ? "" : Text(Raw(p, "Description"), 1024, true),
            Text(Raw(f["MSFT_NetApplicationFilter"], "AppPath"), 32767, false), protocol, (ushort)Integer(Raw(p, "Direction"), 2), (ushort)Integer(Raw(p, "Profiles"), ushort.MaxValue),
            Ports(Raw(ports, "LocalPort")), Ports(Raw(ports, "RemotePort")), Addresses(Raw(addresses, "LocalAddress")), Addresses(Raw(addresses, "RemoteAddress")));
    }

    public static void AssertObservedMatches(ValidatedFirewallSettings expected, object? observed)
    {
        // The observed snapshot goes through the same checks as the approved one, so an invalid
        // snapshot throws before any comparison.
        var actual = Validate(observed, 1);
        // Only the application path comparison ignores case; port and address lists must match in
        // the same order.
        Require(actual.Id == expected.Id && actual.DisplayName == expected.DisplayName && actual.Description == expected.Description && string.Equals(actual.ApplicationPath, expected.ApplicationPath, StringComparison.OrdinalIgnoreCase)
            && actual.Protocol == expected.Protocol && actual.Enabled == expected.Enabled && actual.Direction == expected.Direction && actual.Profiles == expected.Profiles
            && actual.LocalPorts.SequenceEqual(expected.LocalPorts) && actual.RemotePorts.SequenceEqual(expected.RemotePorts) && actual.LocalAddresses.SequenceEqual(expected.LocalAddresses) && actual.RemoteAddresses.SequenceEqual(expected.RemoteAddresses),
            "Firewall rule " + expected.Id + " differs from its approved settings.");
    }
}
