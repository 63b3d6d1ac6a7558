// Stand-in for the Windows Firewall COM objects HNetCfg.FwPolicy2 (with its Rules collection) and HNetCfg.FWRule,
// which only Windows has. The tests hand it to WindowsFirewall's internal overloads, which reach it through dynamic.
using System.Runtime.InteropServices;

namespace LedPrinter.Stubs;

public sealed class FirewallPolicy
{
    public FirewallRules Rules { get; } = new();
}

public sealed class FirewallRules
{
    private readonly Dictionary<string, FirewallRule> rules = new();

    public FirewallRule Item(string name)
        => rules.TryGetValue(name, out var rule) ? rule : throw new COMException(name, unchecked((int)0x80070002));

    /// <summary>
    /// A repeated name replaces the entry here, while Windows Firewall keeps both rules.
    /// </summary>
    public void Add(object rule) => rules[((FirewallRule)rule).Name] = (FirewallRule)rule;
}

public sealed class FirewallRule
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Grouping { get; set; }
    public string? ApplicationName { get; set; }
    public string? LocalPorts { get; set; }
    public string? RemoteAddresses { get; set; }
    public int Protocol { get; set; }
    public int Profiles { get; set; }
    public int Direction { get; set; }
    public int Action { get; set; }
    public bool EdgeTraversal { get; set; }
    public bool Enabled { get; set; }
}
