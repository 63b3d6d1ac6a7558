/*
 * Checks and installs Windows Firewall rules through the HNetCfg COM objects so that the running
 * executable accepts local-subnet traffic for each entry in PrinterFirewallRule.Required.
 * IsConfigured reads the policy's rule collection and requires every listed rule to exist, match
 * exactly and be enabled. Configure, which needs administrator rights, enables matching rules,
 * creates absent ones and then re-verifies them. RequestConfiguration relaunches this same
 * executable elevated with ConfigureArgument and waits for its exit code. Results are integers
 * with 0 for success, and each COM object obtained is released in a finally block.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace LedPrinter;

internal static class WindowsFirewall
{
    /// <summary>
    /// RequestConfiguration passes this command-line argument to the elevated copy of the
    /// executable.
    /// </summary>
    public const string ConfigureArgument = "--configure-local-network";

    /// <summary>
    /// Throws instead of yielding null, so the callers' catch blocks turn a missing path into false
    /// or an exit code.
    /// </summary>
    private static string Executable => Environment.ProcessPath ?? throw new InvalidOperationException("Aplicativo não localizado.");

    /// <summary>
    /// Each call creates a fresh policy object; the true argument makes GetTypeFromProgID throw if
    /// the ProgID is not registered.
    /// </summary>
    private static object Policy() => Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
    /// <summary>
    /// FinalReleaseComObject drops every wrapper reference at once; values that are not COM objects
    /// are left alone.
    /// </summary>
    private static void Release(object value)
    {
        if (Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }

    /// <summary>
    /// Any failure, including failure to create the COM policy, counts as not configured.
    /// </summary>
    public static bool IsConfigured()
    {
        object? policy = null;
        try
        {
            policy = Policy();
            return IsConfigured(policy, Executable, Release);
        }
        catch
        {
            return false;
        }
        finally
        {
            if (policy is not null)
                Release(policy);
        }
    }

    /// <summary>
    /// The caller keeps ownership of the policy object; this method releases only the rules
    /// collection and each rule it fetches.
    /// </summary>
    internal static bool IsConfigured(object policyObject, string executable, Action<object> release)
    {
        object? rules = null;
        try
        {
            dynamic policy = policyObject;
            rules = policy.Rules;
            return VerifyRules(rules, executable, release);
        }
        catch
        {
            return false;
        }
        finally
        {
            if (rules is not null)
                release(rules);
        }
    }

    /// <summary>
    /// Stops at the first rule that mismatches or is disabled, and the finally block still releases
    /// it. A missing name makes Rules.Item throw, which surfaces as false in IsConfigured and as an
    /// exit code in ConfigureRules.
    /// </summary>
    private static bool VerifyRules(object rulesObject, string executable, Action<object> release)
    {
        dynamic rules = rulesObject;
        foreach (var specification in PrinterFirewallRule.Required)
        {
            object? candidate = null;
            try
            {
                dynamic candidateRule = candidate = rules.Item(specification.Name);
                if (!Matches(candidateRule, specification, executable) || !(bool)candidateRule.Enabled)
                    return false;
            }
            finally
            {
                if (candidate is not null)
                    release(candidate);
            }
        }

        return true;
    }

    /// <summary>
    /// In the firewall API, Direction 1 is inbound and Action 1 is allow. Profiles 6 is private (2)
    /// plus public (4), so a rule that also covers the domain profile fails. Ports are compared as
    /// text, so port 9100 must read exactly "9100".
    /// </summary>
    private static bool Matches(dynamic rule, PrinterFirewallRule specification, string executable)
        => (string)rule.Grouping == "LedBooth.LocalPrinting.v1"
            && string.Equals((string)rule.ApplicationName, executable, StringComparison.OrdinalIgnoreCase)
            && (int)rule.Direction == 1
            && (int)rule.Action == 1
            && (int)rule.Protocol == specification.Protocol
            && (string)rule.LocalPorts == specification.Port.ToString()
            && (int)rule.Profiles == 6
            && string.Equals((string)rule.RemoteAddresses, "LocalSubnet", StringComparison.OrdinalIgnoreCase)
            && (bool)rule.EdgeTraversal is false;

    public static int Configure()
    {
        object? policy = null;
        try
        {
            // Returns 5, the same value ExitCode gives for access denied, without touching the
            // firewall.
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                return 5;

            policy = Policy();
            return ConfigureRules(policy, Executable, () => Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!, Release);
        }
        catch (Exception exception)
        {
            return ExitCode(exception);
        }
        finally
        {
            if (policy is not null)
                Release(policy);
        }
    }

    /// <summary>
    /// A same-named rule with different settings stops the loop with 13 and is left unchanged, but
    /// rules handled before it have already been enabled or added.
    /// </summary>
    internal static int ConfigureRules(object policyObject, string executable, Func<object> createRule, Action<object> release)
    {
        object? rules = null;
        try
        {
            dynamic policy = policyObject;
            dynamic rulesObject = rules = policy.Rules;

            foreach (var specification in PrinterFirewallRule.Required)
            {
                object? existingRule = null;
                try
                {
                    // 0x80070002 is the file-not-found HRESULT that Item raises for an unknown
                    // name; any other error reaches the outer catch and ExitCode.
                    existingRule = rulesObject.Item(specification.Name);
                }
                catch (Exception exception) when (exception.HResult == unchecked((int)0x80070002))
                {
                    // Rule doesn't exist, will create new one below
                }

                if (existingRule is not null)
                {
                    try
                    {
                        dynamic existing = existingRule;
                        if (!Matches(existing, specification, executable))
                            return 13;

                        // A rule that already matches only needs re-enabling; its other settings
                        // are kept.
                        existing.Enabled = true;
                    }
                    finally
                    {
                        release(existingRule);
                    }

                    continue;
                }

                // These settings mirror every check in Matches, so the final verification accepts
                // the new rule.
                var value = createRule();
                try
                {
                    dynamic rule = value;
                    rule.Name = specification.Name;
                    rule.Description = "LedBooth: conexão com aparelhos na mesma rede local.";
                    rule.Grouping = "LedBooth.LocalPrinting.v1";
                    rule.ApplicationName = executable;
                    rule.Protocol = specification.Protocol;
                    rule.LocalPorts = specification.Port.ToString();
                    rule.RemoteAddresses = "LocalSubnet";
                    rule.Profiles = 6;
                    rule.Direction = 1;
                    rule.Action = 1;
                    rule.EdgeTraversal = false;
                    rule.Enabled = true;
                    rulesObject.Add(value);
                }
                finally
                {
                    release(value);
                }
            }

            // Reads the rules back from the same collection, so a rule the firewall altered or
            // refused yields 1.
            return VerifyRules(rules!, executable, release) ? 0 : 1;
        }
        catch (Exception exception)
        {
            return ExitCode(exception);
        }
        finally
        {
            if (rules is not null)
                release(rules);
        }
    }

    /// <summary>
    /// A Win32Exception with a nonzero native code returns that code. Otherwise, HResult 0x80070005
    /// gives 5, HResult 0 gives 1, and any other HResult is returned unchanged, which is usually
    /// negative.
    /// </summary>
    internal static int ExitCode(Exception error)
    {
        if (error is Win32Exception { NativeErrorCode: var native and not 0 })
            return native;

        return error.HResult switch
        {
            unchecked((int)0x80070005) => 5,
            0 => 1,
            var value => value,
        };
    }

    public static async Task<int> RequestConfiguration()
    {
        if (IsConfigured())
            return 0;

        try
        {
            // With shell execute, the runas verb raises the elevation prompt; if the user
            // declines, Process.Start throws and ExitCode maps the exception.
            var startInfo = new ProcessStartInfo(Executable) { UseShellExecute = true, Verb = "runas" };
            startInfo.ArgumentList.Add(ConfigureArgument);
            using var process = Process.Start(startInfo);
            if (process is null)
                return 1;

            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                return process.ExitCode;

            // Even after a zero exit code, the rules are checked again from this unelevated
            // process.
            return IsConfigured() ? 0 : 1;
        }
        catch (Exception exception)
        {
            return ExitCode(exception);
        }
    }
}
