using System.Net;
using System.Runtime.InteropServices;

namespace ValmeBex;

/// <summary>
/// The names are written to connections.txt and printed on the test receipt.
/// </summary>
internal enum SetupMode
{
    Usb,
    Wifi,
    Lan,
    Bluetooth,
    UsbWifi
}

internal sealed record NetworkSnapshot(string Ssid, IPAddress LocalIp, IPAddress Subnet, IPAddress Gateway);

internal enum PrimaryConnectionType
{
    None,
    Ethernet,
    Wifi
}

[StructLayout(LayoutKind.Sequential)]
internal struct SP_DEVINFO_DATA
{
    public uint cbSize;
    public Guid ClassGuid;
    public uint DevInst;
    public IntPtr Reserved;
}
