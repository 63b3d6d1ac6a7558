/*
 * Lists the two ports the printer's firewall rules must open: one TCP and one UDP, given by
 * protocol number.
 */
namespace LedPrinter;

internal sealed record PrinterFirewallRule(string Name, int Protocol, int Port)
{
    public static IReadOnlyList<PrinterFirewallRule> Required { get; } =
    [
        new("LedBooth - Impressão local (TCP 9100)", 6, 9100),
        new("LedBooth - Descoberta local (UDP 5353)", 17, 5353),
    ];
}
