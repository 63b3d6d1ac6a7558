/*
 * Configures the firewall directly when given the configure argument; otherwise it requests
 * configuration.
 */
namespace LedPrinter;

internal static class Program
{
    static async Task<int> Main(string[] args)
        => args.Contains(WindowsFirewall.ConfigureArgument) ? WindowsFirewall.Configure() : await WindowsFirewall.RequestConfiguration();
}
