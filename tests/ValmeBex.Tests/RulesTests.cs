using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace ValmeBex.Tests;

/// <summary>
/// The rules the jobs rest on that need no stand-in: the printer's command bytes and connections.txt.
/// </summary>
[Collection(UiCollection.Name)]
public class RulesTests
{
    [Fact]
    public void DarknessPresetsMapOntoTheDensityScale()
    {
        int normal = PrinterCommands.DarknessLevel("Normal"), dark = PrinterCommands.DarknessLevel("Dark");
        Assert.Equal(0, PrinterCommands.DarknessLevel("Light"));
        Assert.Equal(15, PrinterCommands.DarknessLevel("Extra Dark"));
        Assert.True(0 < normal && normal < dark && dark < 15);
        Assert.Equal(normal, PrinterCommands.DarknessLevel("Medium"));
        Assert.Equal(new byte[] { 0x1D, 0x28, 0x45, 3, 0, 5, 5, 15 }, PrinterCommands.BuildPersistentPrintConcentration(15));

        var receipt = PrinterCommands.BuildDarknessTestReceipt("Dark", dark);
        var text = Encoding.ASCII.GetString(receipt);
        Assert.Equal(new byte[] { 0x1B, 0x40 }, receipt.Take(2));
        Assert.Contains("Dark", text);
        Assert.Contains(dark + "/15", text);
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, receipt.Skip(receipt.Length - 4));
    }

    [Fact]
    public void NetworkSettingsTravelInOneEnvelopeWithTheSameFlags()
    {
        var wifi = PrinterCommands.BuildWifiCredentials("Café 2", "pässword");
        Assert.Equal(new byte[] { 0x1D, 0x28, 0x57 }, wifi.Take(3));
        Assert.Equal(wifi.Length - 5, wifi[3] + 256 * wifi[4]);
        Assert.Equal(0x30, wifi[5]);
        Assert.Equal(Encoding.UTF8.GetBytes("Café 2\0pässword\0"), wifi.Skip(6));

        var fixedIp = PrinterCommands.BuildNetworkInfo(true, false, IPAddress.Parse("192.168.77.30"), IPAddress.Parse("255.255.255.0"),
            IPAddress.Parse("192.168.77.1"), IPAddress.Parse("192.168.77.1"), IPAddress.Parse("8.8.8.8"));
        Assert.Equal(new byte[] { 0x1D, 0x28, 0x57, 22, 0, 0x31, 1, 192, 168, 77, 30, 255, 255, 255, 0 }, fixedIp.Take(15));
        Assert.Equal(new byte[] { 8, 8, 8, 8 }, fixedIp.Skip(fixedIp.Length - 4));

        Assert.Equal(new byte[] { 0x1D, 0x28, 0x57, 2, 0, 0x32, 2 }, PrinterCommands.BuildDhcpOnce(false, true));
    }

    [Fact]
    public void ConnectionsFileRemembersModesAndForgetsRemovedPrinters()
    {
        var path = (string)Member("MetadataPath").GetValue(null)!;
        File.Delete(path);
        try
        {
            Call("SaveConnectionMetadata", "PSF-307", SetupMode.Lan);
            Call("SaveConnectionMetadata", "PSF-307 - KOT", SetupMode.UsbWifi);
            Call("SaveConnectionMetadata", "PSF-307", SetupMode.Usb);
            Call("RemoveConnectionMetadata", "PSF-307 - KOT");
            File.AppendAllLines(path, ["no separator", "|no name", "KP-307 Bar|Bluetooth|x"]);
            var saved = (Dictionary<string, string>)Call("LoadConnectionMetadata")!;
            Assert.Equal(new Dictionary<string, string> { ["PSF-307"] = "Usb", ["KP-307 Bar"] = "Bluetooth|x" }, saved);

            Call("SaveConnectionMetadata", "psf-307 - kot", SetupMode.UsbWifi);
            Assert.Equal("Wifi", ((Dictionary<string, string>)Call("LoadConnectionMetadata")!)["PSF-307 - KOT"]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    static PropertyInfo Member(string name) => typeof(MainForm).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    static object? Call(string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
}
