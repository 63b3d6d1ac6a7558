/*
 * Tests WindowsFirewall's internal rule logic against in-memory policy objects. Each test starts
 * from an empty policy and calls ConfigureRules and IsConfigured with one executable path. It then
 * checks the stored rules, the returned exit code, or how ExitCode maps exceptions.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using LedPrinter.Stubs;
using Xunit;

namespace LedPrinter.Tests;

public class WindowsFirewallTests
{
    private const string Executable = @"C:\LedBooth\LedPrinter.exe";

    private static int Configure(FirewallPolicy policy)
        => WindowsFirewall.ConfigureRules(policy, Executable, () => new FirewallRule(), _ => { });

    private static bool IsConfigured(FirewallPolicy policy) => WindowsFirewall.IsConfigured(policy, Executable, _ => { });

    [Fact]
    public void ConfiguringAnEmptyFirewallCreatesEachRequiredRule()
    {
        var policy = new FirewallPolicy();
        Assert.False(IsConfigured(policy));

        // A return of 0 means every required rule was added without error.
        Assert.Equal(0, Configure(policy));

        foreach (var specification in PrinterFirewallRule.Required)
        {
            var rule = policy.Rules.Item(specification.Name);
            Assert.Equal("LedBooth: conexão com aparelhos na mesma rede local.", rule.Description);
            // Each rule shares one description and grouping, is tied to this executable and the
            // local subnet, and stores its port as text.
            Assert.Equal(("LedBooth.LocalPrinting.v1", Executable, specification.Protocol, specification.Port.ToString(), "LocalSubnet"),
                (rule.Grouping, rule.ApplicationName, rule.Protocol, rule.LocalPorts, rule.RemoteAddresses));
            Assert.Equal((6, 1, 1, false, true), (rule.Profiles, rule.Direction, rule.Action, rule.EdgeTraversal, rule.Enabled));
        }
        Assert.True(IsConfigured(policy));
    }

    [Fact]
    public void ADisabledMatchingRuleIsEnabledAgain()
    {
        var policy = new FirewallPolicy();
        Configure(policy);
        // Disabling only the UDP rule is enough to make IsConfigured false.
        var rule = policy.Rules.Item(PrinterFirewallRule.Required[1].Name);
        rule.Enabled = false;
        Assert.False(IsConfigured(policy));

        Assert.Equal(0, Configure(policy));

        // The same rule object is enabled again in place rather than replaced.
        Assert.True(rule.Enabled);
        Assert.True(IsConfigured(policy));
    }

    [Fact]
    public void ARuleOfThatNameForAnotherExecutableGives13()
    {
        var policy = new FirewallPolicy();
        WindowsFirewall.ConfigureRules(policy, @"C:\Outro\App.exe", () => new FirewallRule(), _ => { });

        // A rule with the same name for another program does not count as a match, so configuring
        // returns 13 and IsConfigured stays false.
        Assert.Equal(13, Configure(policy));
        Assert.False(IsConfigured(policy));
    }

    [Fact]
    public void ExitCodeKeepsNativeCodesAndMapsHResults()
    {
        // Win32 codes pass through unchanged, an HRESULT such as 0x80070005 yields 5, and a zero
        // code falls back to 1.
        Assert.Equal(1155, WindowsFirewall.ExitCode(new Win32Exception(1155)));
        Assert.Equal(5, WindowsFirewall.ExitCode(new COMException("", unchecked((int)0x80070005))));
        Assert.Equal(1, WindowsFirewall.ExitCode(new COMException("", 0)));
    }
}
