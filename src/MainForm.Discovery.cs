/*
 * Finds a printer on the network by enumerating it several times through the printer SDK. It picks
 * one address using, in turn, the preferred IP, a lone result, a device-identity match, or the
 * single address that was not present before setup. It then installs the bundled driver, creates a
 * TCP port and a queue under a temporary name, and passes that name to RenameNewPrinterAsync.
 * Progress goes through Log, which marshals onto the UI thread so the SDK callback and background
 * tasks can call it. Small records and a byte-array comparer are also declared here.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValmeBex;

internal sealed partial class MainForm : Form
{
    private async Task DiscoverLanAsync(string? preferredIp = null)
    {
        string? target = null;

        // There are at most six rounds, and the loop stops as soon as target is set.
        for (int attempt = 1; attempt <= 6 && target is null; attempt++)
        {
            Log($"Finding printer on network... {attempt}/6");
            var found = new List<(string Ip, string Name, string Mac)>();
            // Passed by reference to the SDK enumeration; this method never changes it from zero.
            int cancel = 0;

            var callback = new PrinterSdk.NetPrinterCallback((_, mac, foundIp, name, _) =>
            {
                // Entries whose reported address does not parse as an IP are dropped before
                // deduplication.
                if (!IPAddress.TryParse(foundIp, out _))
                    return;

                // The callback can run off the calling thread, so the list is locked. A repeated
                // IP keeps the name and MAC from its first report.
                lock (found)
                {
                    if (!found.Any(x => x.Ip == foundIp))
                        found.Add((foundIp, name ?? "", mac ?? ""));
                }

                Log("Found: " + name + " - " + foundIp);
            });

            await Task.Run(() =>
                PrinterSdk.CP_Port_EnumNetPrinter(5000, ref cancel, callback, UIntPtr.Zero));

            if (!string.IsNullOrWhiteSpace(preferredIp))
            {
                // With no match, FirstOrDefault returns a default tuple whose Ip is null, so
                // target stays null and another round runs.
                target = found.FirstOrDefault(x => x.Ip == preferredIp).Ip;
            }
            else if (found.Count == 1)
            {
                target = found[0].Ip;
            }
            else if (found.Count > 1)
            {
                // Tie-breaking order: an AP-hint identity match, then exactly one address absent
                // before setup, then exactly one compatible printer. For example, with compatible
                // .20 and .35 and .20 already present before setup, .35 is chosen.
                var compatible = found.Where(IsCompatibleNetworkPrinter).ToList();
                var trulyNew = compatible.Where(x => !networkIpsBeforeCurrentSetup.Contains(x.Ip)).ToList();
                var byTargetMac = MatchPrinterByApHint(compatible, wifiTargetApHint);
                if (byTargetMac is not null)
                {
                    target = byTargetMac.Value.Ip;
                    Log($"Matched selected printer {wifiTargetApHint} to {target} by device identity.");
                }
                else if (trulyNew.Count == 1)
                {
                    target = trulyNew[0].Ip;
                    Log("Identified newly joined KP307 at " + target + "; existing printers were ignored.");
                }
                else if (compatible.Count == 1)
                    target = compatible[0].Ip;
                else
                    Log("Multiple KP307 printers found. Existing before setup: " + string.Join(", ", networkIpsBeforeCurrentSetup) +
                        ". Current: " + string.Join(", ", compatible.Select(x => x.Ip)) + ".");

                // An unresolved multi-printer round waits 5 s and skips the 8 s wait below. On the
                // sixth round it throws this specific error instead of the generic not-found one.
                if (target is null)
                {
                    if (attempt < 6)
                    {
                        await Task.Delay(5000);
                        continue;
                    }

                    throw new InvalidOperationException("More than one KP307 is online and setup could not uniquely identify the new printer. Keep both printers ON and click Try Again; setup will look for the printer that just joined the router.");
                }
            }

            if (target is null && attempt < 6)
            {
                Log("Printer is connecting. Waiting a few seconds...");
                await Task.Delay(8000);
            }
        }

        if (target is null)
        {
            // In UsbWifi mode, finding nothing most likely means the printer never joined the
            // router, so the message points at the Wi-Fi name and password.
            if (selectedMode == SetupMode.UsbWifi)
                throw new InvalidOperationException("The printer could not join your Internet router Wi-Fi. Please check the Wi-Fi name exactly (including CAPITAL/small letters) and the password, then try again.");

            throw new InvalidOperationException("We could not find the printer on the network. Please check the cable/Wi-Fi and try again.");
        }

        ip.Text = target;
        Log("Confirmed printer IP: " + target);

        Log("Installing printer driver...");
        // Both Wi-Fi modes map to "WiFi"; every other mode is installed as "LAN".
        string mode = selectedMode is SetupMode.Wifi or SetupMode.UsbWifi ? "WiFi" : "LAN";

        await DriverInstaller.RunBundledInstallerAsync(mode, target, Log, selectedMode == SetupMode.UsbWifi);

        Log("Creating Windows printer port...");
        // "N" formats the GUID without hyphens, so the name is "ValmeBex " followed by 8 hex
        // characters.
        string tempQueue = "ValmeBex " + Guid.NewGuid().ToString("N")[..8];
        await DriverInstaller.CreateTcpPortAndPrinterAsync(target, tempQueue);
        string finalPrinterName = await RenameNewPrinterAsync(target, tempQueue);
        Log("Setup completed successfully.");
        ShowSuccess(target, finalPrinterName, true);
        // Cleared only after success; any exception above leaves it set.
        pendingPrinterPurpose = null;
    }

    private sealed record InstalledPrinter(
        string Name,
        string Port,
        string ConnectionType,
        string Detail,
        bool IsDefault);

    private void Log(string text)
    {
        // Calls made after the log control is disposed are silently dropped.
        if (log.IsDisposed) return;
        if (log.InvokeRequired)
        {
            // BeginInvoke queues the call for the UI thread without waiting, so background callers
            // never block.
            log.BeginInvoke(new Action(() => Log(text)));
            return;
        }
        log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");
    }

    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    private async void OnRecheckPrinter(object? sender, EventArgs e)
    {
        await CheckExistingPrinterOnStartupAsync();
    }

    private sealed record LanPrinterInfo(string Ip, string Name, string Mac, string? InstalledQueue)
    {
        /// <summary>
        /// A blank or whitespace queue name counts as not installed.
        /// </summary>
        public bool IsInstalled => !string.IsNullOrWhiteSpace(InstalledQueue);
    }

    private sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new();
        /// <summary>
        /// Null sorts before any array. Bytes are compared as unsigned values, and an array that is
        /// a prefix of another sorts first, e.g. {1,2} before {1,2,0}.
        /// </summary>
        public int Compare(byte[]? x, byte[]? y)
        {
            if (x is null) return y is null ? 0 : -1;
            if (y is null) return 1;
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                int c = x[i].CompareTo(y[i]);
                if (c != 0) return c;
            }
            return x.Length.CompareTo(y.Length);
        }
    }

    private sealed record WifiSetupState(bool Ready, string Role, string Ip = "");
}
