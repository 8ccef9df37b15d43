using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Text.RegularExpressions;

namespace ValmeBex;

internal static class NetworkHelper
{
    // Name parts of the Wi-Fi networks the printers open while they wait to be set up.
    private static readonly string[] PrinterSetupSsidMarks = { "KP307", "KPC307", "PSF-307", "POS80" };

    internal static NetworkSnapshot? GetActiveNetwork()
    {
        if (GetPrimaryAdapter() is not { } primary) return null;
        // A cabled PC has no SSID; the Wi-Fi name box then stays empty for the user to fill in.
        return new NetworkSnapshot(GetCurrentSsid() ?? "", primary.Address.Address, primary.Address.IPv4Mask, primary.Gateway);
    }

    internal static async Task<IPAddress?> FindAvailableIpAsync(NetworkSnapshot network)
    {
        var mask = ToUInt(network.Subnet);
        var subnet = ToUInt(network.LocalIp) & mask;
        var broadcast = subnet | ~mask;
        var tried = 0;
        // Addresses are tried from the bottom of the subnet; only the first 32 are pinged so a
        // large subnet cannot keep the setup page busy.
        for (var candidate = subnet + 1; candidate < broadcast && tried < 32; candidate++)
        {
            var address = FromUInt(candidate);
            if (address.Equals(network.LocalIp) || address.Equals(network.Gateway)) continue;
            tried++;
            if (!await AnswersPingAsync(address.ToString(), 500)) return address;
        }
        return null;
    }

    internal static string GetPrimaryGateway() => GetPrimaryAdapter()?.Gateway.ToString() ?? "";

    internal static string? GetDirectedBroadcastAddress(IPAddress gateway)
    {
        var target = ToUInt(gateway);
        // The mask comes from the local address that shares the gateway's subnet.
        foreach (var address in UpAdapters().SelectMany(a => a.GetIPProperties().UnicastAddresses))
        {
            if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask is null) continue;
            var mask = ToUInt(address.IPv4Mask);
            if (mask != 0 && (ToUInt(address.Address) & mask) == (target & mask))
                return FromUInt(target | ~mask).ToString();
        }
        return null;
    }

    internal static async Task<bool> HasInternetAccessAsync()
    {
        var host = Environment.GetEnvironmentVariable("KP307_INTERNET_HOST");
        return await AnswersPingAsync(string.IsNullOrWhiteSpace(host) ? "8.8.8.8" : host.Trim(), 3000);
    }

    internal static PrimaryConnectionType GetPrimaryConnectionType()
    {
        if (GetCurrentSsid() is not null) return PrimaryConnectionType.Wifi;
        var cabled = UpAdapters().Any(a => a.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
            && a.GetIPProperties().GatewayAddresses.Any(g => IsUsableIPv4(g.Address)));
        return cabled ? PrimaryConnectionType.Ethernet : PrimaryConnectionType.None;
    }

    internal static string? GetCurrentSsid()
    {
        var output = Netsh("wlan show interfaces");
        return string.Equals(Field(output, "State"), "connected", StringComparison.OrdinalIgnoreCase)
            ? Field(output, "SSID")
            : null;
    }

    internal static bool IsPrinterSetupSsid(string? ssid) =>
        ssid is not null && PrinterSetupSsidMarks.Any(mark => ssid.Contains(mark, StringComparison.OrdinalIgnoreCase));

    internal static string? TryGetSavedWifiPassword(string? ssid)
    {
        var key = Field(Netsh($"wlan show profile name=\"{ssid}\" key=clear"), "Key Content");
        return string.IsNullOrEmpty(key) ? null : key;
    }

    internal static List<string> GetVisibleWifiNetworks()
    {
        // Lines look like "SSID 1 : HomeNet-5G"; hidden networks have an empty name and are left out.
        return Regex.Matches(Netsh("wlan show networks"), @"^SSID \d+ : (.*)$", RegexOptions.Multiline)
            .Cast<Match>()
            .Select(m => m.Groups[1].Value.Trim())
            .Where(name => name.Length > 0)
            .Distinct()
            .ToList();
    }

    internal static async Task<List<string>> ScanVisibleWifiNetworksAsync()
    {
        // Windows refreshes its list of networks every few seconds, so a printer that was just
        // switched on needs a moment before it is listed.
        await Task.Delay(2000);
        return await Task.Run(GetVisibleWifiNetworks);
    }

    internal static async Task ConnectWifiAsync(string ssid, string password)
    {
        var name = SecurityElement.Escape(ssid);
        var profile = $"""
            <?xml version="1.0"?>
            <WLANProfile xmlns="http://www.microsoft.com/networking/WLAN/profile/v1">
                <name>{name}</name>
                <SSIDConfig><SSID><name>{name}</name></SSID></SSIDConfig>
                <connectionType>ESS</connectionType>
                <connectionMode>auto</connectionMode>
                <MSM>
                    <security>
                        <authEncryption>
                            <authentication>WPA2PSK</authentication>
                            <encryption>AES</encryption>
                            <useOneX>false</useOneX>
                        </authEncryption>
                        <sharedKey>
                            <keyType>passPhrase</keyType>
                            <protected>false</protected>
                            <keyMaterial>{SecurityElement.Escape(password)}</keyMaterial>
                        </sharedKey>
                    </security>
                </MSM>
            </WLANProfile>
            """;
        var file = Path.Combine(Path.GetTempPath(), "wifi-" + Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(file, profile);
        try
        {
            await Task.Run(() => Netsh($"wlan add profile filename=\"{file}\""));
            var answer = await Task.Run(() => Netsh($"wlan connect name=\"{ssid}\" ssid=\"{ssid}\""));
            // netsh refuses at once when the network is out of range; otherwise it only hands the
            // request to the Wi-Fi service, and the PC is on the network once the interface reports
            // it, which a wrong password never does.
            if (!answer.Contains("successfully"))
                throw new InvalidOperationException($"Could not connect to the Wi-Fi network \"{ssid}\".\n\n{answer.Trim()}");
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (await Task.Run(GetCurrentSsid) == ssid) return;
                await Task.Delay(500);
            }
            throw new InvalidOperationException($"Could not connect to the Wi-Fi network \"{ssid}\".\n\nCheck that the printer or router is on and the password is correct.");
        }
        finally { File.Delete(file); }
    }

    private static (UnicastIPAddressInformation Address, IPAddress Gateway)? GetPrimaryAdapter()
    {
        foreach (var adapter in UpAdapters())
        {
            var properties = adapter.GetIPProperties();
            var gateway = properties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(IsUsableIPv4);
            var address = properties.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask is not null);
            if (gateway is not null && address is not null) return (address, gateway);
        }
        return null;
    }

    private static IEnumerable<NetworkInterface> UpAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up
            && a.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    private static bool IsUsableIPv4(IPAddress? address) =>
        address is not null && address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any);

    // The blocking Send on a worker thread: Mono's SendPingAsync ignores the timeout and looks an
    // address string up in reverse DNS first.
    private static Task<bool> AnswersPingAsync(string host, int timeoutMs) => Task.Run(() =>
    {
        try
        {
            using var ping = new Ping();
            return ping.Send(host, timeoutMs).Status == IPStatus.Success;
        }
        catch (Exception ex) when (ex is PingException or SocketException)
        {
            return false;
        }
    });

    private static string Netsh(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using var process = Process.Start(psi);
            if (process is null) return "";
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10000);
            return output;
        }
        catch (Exception)
        {
            // Without netsh (no Wi-Fi service) the PC is treated as having no Wi-Fi.
            return "";
        }
    }

    // The value of the first "    Name     : value" line, as netsh prints its fields.
    private static string? Field(string output, string name)
    {
        var match = Regex.Match(output, @"^\s*" + Regex.Escape(name) + @"\s*:\s*(.*)$", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static uint ToUInt(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    private static IPAddress FromUInt(uint value) =>
        new(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
}
