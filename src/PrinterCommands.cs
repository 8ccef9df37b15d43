using System.Net;
using System.Text;

namespace ValmeBex;

/// <summary>
/// Byte commands for the KP307 in ESC/POS style. Network settings travel in one envelope,
/// GS ( W pL pH fn data, where pL + 256 * pH counts fn and data.
/// </summary>
internal static class PrinterCommands
{
    private const byte WifiCredentialsFunction = 0x30;
    private const byte NetworkInfoFunction = 0x31;
    private const byte DhcpOnceFunction = 0x32;

    /// <summary>
    /// Maps the manager's presets onto the printer's 0-15 density scale; an unknown name prints as
    /// Normal.
    /// </summary>
    internal static int DarknessLevel(string preset) => preset switch
    {
        "Light" => 0,
        "Dark" => 11,
        "Extra Dark" => 15,
        _ => 7
    };

    /// <summary>
    /// GS ( E 3 0 5 5 n: the customized print density, stored by the printer.
    /// </summary>
    internal static byte[] BuildPersistentPrintConcentration(int level) =>
        [0x1D, 0x28, 0x45, 0x03, 0x00, 0x05, 0x05, (byte)Math.Max(0, Math.Min(15, level))];

    internal static byte[] BuildDarknessTestReceipt(string preset, int level)
    {
        var text = new StringBuilder()
            .Append("PRINT DARKNESS TEST\n")
            .Append("Preset: ").Append(preset).Append('\n')
            .Append("Density level: ").Append(level).Append("/15\n")
            .Append("--------------------------------\n")
            .Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ\n")
            .Append("abcdefghijklmnopqrstuvwxyz\n")
            .Append("0123456789 #*@&%$\n")
            .Append("################################\n");
        return [0x1B, 0x40, 0x1B, 0x61, 0x01, .. Encoding.ASCII.GetBytes(text.ToString()), 0x1B, 0x64, 0x04, 0x1D, 0x56, 0x42, 0x00];
    }

    /// <summary>
    /// The router's Wi-Fi name and password, each UTF-8 and NUL-terminated.
    /// </summary>
    internal static byte[] BuildWifiCredentials(string ssid, string password) =>
        NetworkCommand(WifiCredentialsFunction, [.. Encoding.UTF8.GetBytes(ssid), 0x00, .. Encoding.UTF8.GetBytes(password), 0x00]);

    /// <summary>
    /// A fixed address: flags, then IP, mask, gateway and two DNS servers, four bytes each.
    /// </summary>
    internal static byte[] BuildNetworkInfo(bool keep, bool applyNow, IPAddress ip, IPAddress mask, IPAddress gateway, IPAddress dns1, IPAddress dns2) =>
        NetworkCommand(NetworkInfoFunction, [Flags(keep, applyNow), .. ip.GetAddressBytes(), .. mask.GetAddressBytes(), .. gateway.GetAddressBytes(), .. dns1.GetAddressBytes(), .. dns2.GetAddressBytes()]);

    /// <summary>
    /// Returns the printer to an address from the router's DHCP.
    /// </summary>
    internal static byte[] BuildDhcpOnce(bool keep, bool applyNow) => NetworkCommand(DhcpOnceFunction, [Flags(keep, applyNow)]);

    /// <summary>
    /// Bit 0 keeps the setting over a restart, bit 1 applies it now.
    /// </summary>
    private static byte Flags(bool keep, bool applyNow) => (byte)((keep ? 1 : 0) | (applyNow ? 2 : 0));

    private static byte[] NetworkCommand(byte function, byte[] data)
    {
        int length = data.Length + 1;
        return [0x1D, 0x28, 0x57, (byte)(length & 0xFF), (byte)(length >> 8), function, .. data];
    }
}
