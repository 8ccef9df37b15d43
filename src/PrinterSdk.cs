using System.Runtime.InteropServices;
using System.Text;

namespace ValmeBex;

/// <summary>The printer vendor's native SDK: network discovery, USB and TCP ports.</summary>
internal static class PrinterSdk
{
    // The vendor's DLL name isn't known here, so the library is named after this class.
    private const string Library = "printersdk";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal delegate void NetPrinterCallback(string localIp, string mac, string ip, string name, UIntPtr privateData);

    /// <summary>Broadcasts the discovery probe and calls back for each printer that answers within the timeout.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int CP_Port_EnumNetPrinter(uint timeoutMs, ref int cancel, NetPrinterCallback callback, UIntPtr privateData);

    /// <summary>As CP_Port_EnumNetPrinter, but the probe goes to the given comma-separated addresses.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern int CP_Port_EnumNetPrinterAt(uint timeoutMs, ref int cancel, string addresses, NetPrinterCallback callback, UIntPtr privateData);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern UIntPtr CP_Port_OpenUsb(string name, int autoReplyMode);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern UIntPtr CP_Port_OpenTcp(string? localIp, string ip, ushort port, uint timeoutMs, int autoReplyMode);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int CP_Port_Write(UIntPtr handle, byte[] buffer, uint count, uint timeoutMs);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int CP_Port_Close(UIntPtr handle);

    /// <summary>The names of the printers on USB.</summary>
    internal static List<string> EnumerateUsb()
    {
        var buffer = new byte[256];
        int needed;
        // The list can grow between the two calls, so the size is asked again until it fits.
        while ((needed = CP_Port_EnumUsb(buffer, buffer.Length)) > buffer.Length) buffer = new byte[needed];
        return Encoding.UTF8.GetString(buffer, 0, needed)
            .Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
    }

    // Fills the buffer with the names, NUL-separated and double-NUL terminated; returns the bytes needed.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CP_Port_EnumUsb(byte[] buffer, int size);
}
