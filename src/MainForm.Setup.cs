/*
 * Runs the printer setup flow behind the main form. It detects the network and USB devices, sends
 * Wi-Fi or fixed-IP settings to the printer over USB, installs drivers and Windows queues, prints
 * a test receipt and reports which discovered network printers are already installed. Windows
 * queues are looked up by running short PowerShell Get-Printer scripts and reading one name from
 * standard output, where null means not found. Network discovery uses the SDK enumeration call
 * with a callback that collects distinct IPs under a lock. Shared form state (selectedMode, the
 * input controls, network, pendingPrinterPurpose) decides which path StartAsync takes, and a
 * successful install clears the pending purpose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValmeBex;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns true once the job is handed to Windows and false on any failure, which is logged and
    /// shown in a message box only when showMessage is set. The queue is chosen in this order:
    /// exactPrinterName if given; in USB mode, the last installed USB queue if it is still on its
    /// port; otherwise a fresh lookup. If the USB verification returns null, the general lookup is
    /// not tried and the method fails.
    /// </summary>
    private bool PrintTestReceipt(string target, bool showMessage, string? exactPrinterName = null)
    {
        try
        {
            var printerName = !string.IsNullOrWhiteSpace(exactPrinterName)
                ? exactPrinterName
                : selectedMode == SetupMode.Usb && !string.IsNullOrWhiteSpace(DriverInstaller.LastInstalledUsbPrinterName)
                    ? GetVerifiedUsbPrinterName(DriverInstaller.LastInstalledUsbPrinterName, DriverInstaller.LastInstalledUsbPort)
                    : GetCurrentInstalledPrinterName();
            if (printerName is null)
                throw new InvalidOperationException("Installed KP307/POS80 printer was not found in Windows. Please wait a few seconds and try Test Print again.");
            Log($"Test print: using current Windows printer queue '{printerName}'.");

            using var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            // IsValid rejects a name Windows does not know before Print is called, so the caller
            // gets a clear message rather than a spooler error.
            if (!doc.PrinterSettings.IsValid)
                throw new InvalidOperationException($"Windows printer '{printerName}' is not available.");

            doc.DocumentName = "DALDEVEX Test Receipt";
            doc.PrintPage += (_, e) =>
            {
                using var headline = new Font("Arial", 13, FontStyle.Bold);
                using var bold = new Font("Arial", 10, FontStyle.Bold);
                using var small = new Font("Arial", 8);
                var g = e.Graphics ?? throw new InvalidOperationException("Printer graphics context is unavailable.");
                // PageBounds of 0 falls back to 300. At 300 the width is min(250, max(180, 270)) =
                // 250 and x = max(8, 25) = 25. At 200 the width is max(180, 170) = 180 and x =
                // max(8, 10) = 10.
                float paperWidth = e.PageBounds.Width > 0 ? e.PageBounds.Width : 300f;
                float width = Math.Min(250f, Math.Max(180f, paperWidth - 30f));
                float x = Math.Max(8f, (paperWidth - width) / 2f);
                float y = 12f;
                using var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
                // Measuring against the fixed width wraps long text, and the block is centred
                // inside it. The drawing rectangle is 3 units taller than the measured text. y
                // then moves down by the measured height plus gap, so the order of calls is the
                // order on paper.
                void Line(string text, Font f, float gap = 0)
                {
                    var measured = g.MeasureString(text, f, (int)width, centered);
                    g.DrawString(text, f, Brushes.Black, new RectangleF(x, y, width, measured.Height + 3), centered);
                    y += measured.Height + gap;
                }
                Line("DALDEVEX", headline, 7);
                Line("WELCOME TO DALDEVEX", bold, 7);
                Line("Your printer is ready to use.", small, 2);
                Line("Fast & easy receipt printing", small, 8);
                Line("Setup: SUCCESS", bold, 4);
                Line($"Connection: {selectedMode}", small, 2);
                // The IP line is printed only for a non-blank target; USB setup passes none.
                if (!string.IsNullOrWhiteSpace(target)) Line("IP: " + target, small, 8);
                Line("Thank you for choosing", bold, 2);
                Line("DALDEVEX", bold, 5);
                Line("www.posvendor.example", small, 3);
                Line(DateTime.Now.ToString("dd MMM yyyy  hh:mm tt"), small);
                // The whole receipt fits on one page, so no further PrintPage events are
                // requested.
                e.HasMorePages = false;
            };
            doc.Print();
            if (showMessage) MessageBox.Show("Test receipt sent to the printer successfully.", "DALDEVEX Test Print", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        catch (Exception exception)
        {
            Log("Test print failed: " + exception.Message);
            if (showMessage) MessageBox.Show(exception.Message, "Test print failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Returns the expected USB queue only if Windows still has it on the expected USB port.
    /// </summary>
    private string? GetVerifiedUsbPrinterName(string expectedName, string? expectedPort)
    {
        try
        {
            // Single quotes are doubled because the values sit inside PowerShell single-quoted
            // strings. The name is written only when the queue exists, its port equals the
            // expected one, and that port is "USB" plus digits. A null expected port becomes empty
            // and can never pass the USB pattern.
            var escapedName = expectedName.Replace("'", "''");
            var escapedPort = (expectedPort ?? "").Replace("'", "''");
            var script =
                $"$p=Get-Printer -Name '{escapedName}' -ErrorAction SilentlyContinue; if ($p -and $p.PortName -eq '{escapedPort}' -and $p.PortName -match '^USB[0-9]+$') {{ [Console]::Out.Write($p.Name) }}";
            // Double quotes are backslash-escaped so the script survives as one -Command argument.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var process = Process.Start(psi);
            if (process is null) return null;
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child.
            var name = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(5000);
            // If the process has not exited after 5 seconds, reading ExitCode throws, and the
            // catch turns that into null, as it does for a nonzero exit or empty output.
            return process.ExitCode == 0 && !string.IsNullOrWhiteSpace(name) ? name : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Returns the installed Windows queue without reusing a cached name.
    /// </summary>
    private string? GetCurrentInstalledPrinterName()
    {
        // Always queries Windows afresh. Names must match the model pattern. In USB mode the port
        // must not start with IP_. Other modes accept an IP_ port or a queue named exactly 'KP307
        // WiFi'. Several matches are sorted by name in descending order and the first is taken;
        // for example, "PSF-307" comes before "POS80".
        try
        {
            // Select only a printer that matches the current connection type.
            var modeFilter = selectedMode == SetupMode.Usb
                ? "$_.PortName -notmatch '^IP_'"
                : "$_.PortName -match '^IP_' -or $_.Name -eq 'KP307 WiFi'";
            var script =
                "$p = @(Get-Printer -ErrorAction SilentlyContinue | Where-Object { ($_.Name -match 'PSF-307|POS.?80|KP307') -and (" + modeFilter + ") } | Sort-Object Name -Descending | Select-Object -First 1); if ($p) { [Console]::Out.Write($p.Name) }";
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var process = Process.Start(psi);
            if (process is null) return null;
            var name = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(5000);
            return process.ExitCode == 0 && !string.IsNullOrWhiteSpace(name) ? name : null;
        }
        catch (Exception exception)
        {
            Log("Fresh printer lookup warning: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Fills SSID, subnet and gateway from the active network and proposes a free IP, then lists
    /// USB printers and selects the first one. The network field is set even when no network is
    /// found. An exception is logged only, and fields already filled stay as they are.
    /// </summary>
    private async Task DetectAsync()
    {
        try
        {
            network = NetworkHelper.GetActiveNetwork();
            if (network is { } n) {
                ssid.Text = n.Ssid;
                subnet.Text = n.Subnet.ToString();
                gateway.Text = n.Gateway.ToString();
                var candidate = await NetworkHelper.FindAvailableIpAsync(n);
                if (candidate is not null) ip.Text = candidate.ToString();
                Log($"Network: {n.Ssid}, PC IP: {n.LocalIp}, Gateway: {n.Gateway}");
            }
            usb.Items.Clear();
            foreach (var item in PrinterSdk.EnumerateUsb()) usb.Items.Add(item);
            if (usb.Items.Count > 0) { usb.SelectedIndex = 0; Log("USB printer found: " + usb.Text); }
        }
        catch (Exception ex) { Log("Detection error: " + ex.Message); }
    }

    private async Task StartAsync()
    {
        // The primary button stays disabled until the finally block, which blocks a second start
        // while one runs.
        if (primaryAction is not null) primaryAction.Enabled = false;
        ShowProgress("Setting up your KP307 printer...", "Detecting printer and installing driver…");
        try
        {
            // USB mode installs the driver, renames the new queue and finishes here. Wi-Fi and
            // USB+Wi-Fi modes configure the printer and then discover it. Any other mode only runs
            // LAN discovery.
            if (selectedMode == SetupMode.Usb)
            {
                Log("Installing USB printer driver...");
                await DriverInstaller.RunBundledInstallerAsync("USB", null, Log);
                Log("USB driver installation finished.");
                var usbPrinterName = await RenameNewPrinterAsync(null);
                ShowSuccess(null, usbPrinterName, true);
                pendingPrinterPurpose = null;
                return;
            }
            if (selectedMode is SetupMode.Wifi or SetupMode.UsbWifi) await ConfigureWifiAsync();
            else { await DiscoverLanAsync(); return; }
        }
        catch (Exception ex)
        {
            // Every setup failure ends up here as a message box and a log line, and the form
            // returns to the setup page.
            MessageBox.Show(ex.Message, "Setup could not be completed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Log("ERROR: " + ex.Message);
            ShowSetupPage();
        }
        finally { if (primaryAction is not null) primaryAction.Enabled = true; }
    }

    private async Task ConfigureWifiAsync()
    {
        // These checks throw messages meant for the user, which StartAsync shows as they are. The
        // SSID is trimmed and the password is sent unchanged.
        if (usb.SelectedItem is null) throw new InvalidOperationException("Connect the printer by USB and try again.");
        if (string.IsNullOrWhiteSpace(ssid.Text)) throw new InvalidOperationException("Wi-Fi name could not be detected. Please enter it.");
        if (string.IsNullOrWhiteSpace(password.Text)) throw new InvalidOperationException("Please enter your Wi-Fi password.");
        Log("Connecting to printer by USB...");
        var h = PrinterSdk.CP_Port_OpenUsb(usb.Text, 0);
        if (h == UIntPtr.Zero) throw new InvalidOperationException("Could not open the USB printer.");
        // The finally block closes the USB handle even when a send throws.
        try
        {
            Send(h, PrinterCommands.BuildWifiCredentials(ssid.Text.Trim(), password.Text), "Wi-Fi name and password");
            Log("Wi-Fi details sent to printer.");
            if (staticIp.Checked)
            {
                // IPAddress.Parse throws a FormatException on malformed field text, which aborts
                // setup. The gateway is passed for two of the address parameters.
                Send(h, PrinterCommands.BuildNetworkInfo(true, true, IPAddress.Parse(ip.Text), IPAddress.Parse(subnet.Text), IPAddress.Parse(gateway.Text), IPAddress.Parse(gateway.Text), IPAddress.Parse("8.8.8.8")), "fixed IP settings");
            }
            else Send(h, PrinterCommands.BuildDhcpOnce(true, true), "DHCP setting");
        }
        finally { PrinterSdk.CP_Port_Close(h); }
        Log("Waiting for printer to join Wi-Fi...");
        // The printer gets 3 seconds after the handle closes. Discovery then looks for the typed
        // static IP, or for any IP under DHCP.
        await Task.Delay(3000);
        var expected = staticIp.Checked ? ip.Text.Trim() : null;
        await DiscoverLanAsync(expected);
    }

    private static void Send(nuint h, byte[] data, string name)
    {
        // A short write, or a negative return from the SDK, fails the check. The message gives
        // both counts, for example "Sent 12/40 bytes".
        int sent = PrinterSdk.CP_Port_Write(h, data, (uint)data.Length, 5000);
        if (sent != data.Length) throw new InvalidOperationException($"Failed to send {name}. Sent {sent}/{data.Length} bytes.");
    }

    /// <summary>
    /// Case-insensitive substring test against the model names the printer may report during
    /// discovery.
    /// </summary>
    private static bool IsCompatibleNetworkPrinter((string Ip, string Name, string Mac) x) =>
        x.Name.Contains("KP307", StringComparison.OrdinalIgnoreCase)
        || x.Name.Contains("KPC307", StringComparison.OrdinalIgnoreCase)
        || x.Name.Contains("POS80", StringComparison.OrdinalIgnoreCase)
        || x.Name.Contains("PSF-307", StringComparison.OrdinalIgnoreCase);

    private async Task<List<(string Ip, string Name, string Mac)>> FindNetworkPrintersNotInstalledOnThisPcAsync()
    {
        var found = new List<(string Ip, string Name, string Mac)>();
        try
        {
            int cancel = 0;
            // The callback may run on an SDK thread, so the list is locked. Entries are unique by
            // IP, and the first report for an IP wins. A missing name becomes "KP307", which
            // passes the compatibility filter.
            PrinterSdk.NetPrinterCallback cb = (_, mac, foundIp, name, _) =>
            {
                if (!IPAddress.TryParse(foundIp, out _)) return;
                var item = (foundIp, name ?? "KP307", mac ?? "");
                lock (found)
                    if (!found.Any(x => x.Ip.Equals(foundIp, StringComparison.OrdinalIgnoreCase))) found.Add(item);
            };
            await Task.Run(() => PrinterSdk.CP_Port_EnumNetPrinter(3000, ref cancel, cb, UIntPtr.Zero));
            // Keeps compatible printers that have no installed Windows queue for their IP. A
            // failure returns an empty list, so setup goes on as if none were found.
            return found
                .Where(IsCompatibleNetworkPrinter)
                .Where(x => string.IsNullOrWhiteSpace(GetInstalledNetworkQueueForIp(x.Ip)))
                .ToList();
        }
        catch (Exception ex)
        {
            // It is not a hard setup blocker.
            Log("Existing router printer check unavailable: " + ex.Message);
            return new();
        }
    }

    private (string Ip, string Name, string Mac)? ChooseExistingNetworkPrinter(List<(string Ip, string Name, string Mac)> printers)
    {
        // No printers means no prompt. One printer gets a yes/no prompt. Several printers get a
        // modal dialog with a drop-down list.
        if (printers.Count == 0) return null;

        if (printers.Count == 1)
        {
            var only = printers[0];
            var result = MessageBox.Show(
                $"A KP307 is already connected to your router.\n\nPrinter: {only.Name}\nIP: {only.Ip}\n\nInstall this printer on this computer?\n\nWi-Fi settings will NOT be changed.",
                "KP307 already on network", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            return result == DialogResult.Yes ? only : null;
        }

        using var form = new Form
        {
            Text = "Install Existing KP307",
            Width = 560,
            Height = 235,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        form.Controls.Add(new Label
        {
            Left = 28,
            Top = 18,
            Width = 500,
            Height = 42,
            Text = "These KP307 printers are already connected to your router but are not installed on this PC. Select one to install.",
            ForeColor = Muted
        });
        var combo = new ComboBox { Left = 28, Top = 68, Width = 490, DropDownStyle = ComboBoxStyle.DropDownList };
        // The display labels double as dictionary keys. Discovery entries have distinct IPs, so
        // the labels are distinct too.
        var printerMap = new Dictionary<string, (string Ip, string Name, string Mac)>();
        foreach (var printer in printers)
        {
            var label = $"{printer.Name}    ✓ ON NETWORK — PENDING ON THIS PC    ({printer.Ip})";
            combo.Items.Add(label);
            printerMap[label] = printer;
        }
        combo.SelectedIndex = 0;
        form.Controls.Add(combo);
        var cancel = new Button { Text = "Cancel", Left = 238, Top = 118, Width = 125, Height = 38, DialogResult = DialogResult.Cancel };
        var install = new Button { Text = "Install on This PC", Left = 373, Top = 118, Width = 145, Height = 38, DialogResult = DialogResult.OK, BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        form.Controls.Add(cancel); form.Controls.Add(install);
        form.AcceptButton = install; form.CancelButton = cancel;
        // A printer is returned only when OK is pressed and the selected label maps back to one; a
        // DropDownList's Text is its selected item.
        return form.ShowDialog(this) == DialogResult.OK && printerMap.TryGetValue(combo.Text, out var selected)
            ? selected
            : null;
    }

    /// <summary>Joins this PC to a printer that is already networked.
    /// </summary>
    private async Task InstallExistingNetworkPrinterOnThisPcAsync(string targetIp)
    {
        // Installs the driver in Wi-Fi mode and creates a TCP port and queue with a temporary
        // name, for example "ValmeBex 3f2a9c1d" from the first 8 hex digits of a GUID. It then
        // renames the queue and requires Windows to show a queue bound to targetIp. If that check
        // fails it throws, so metadata and success are never recorded for an unverified install.
        ShowProgress("Installing your existing KP307 on this computer…", "Detecting printer and installing driver…");
        Log("KP307 is already configured on the router at " + targetIp + ". Skipping printer Wi-Fi configuration.");

        Log("Installing network printer driver on this PC...");
        await DriverInstaller.RunBundledInstallerAsync("WiFi", targetIp, Log);
        var tempQueue = "ValmeBex " + Guid.NewGuid().ToString("N")[..8];
        await DriverInstaller.CreateTcpPortAndPrinterAsync(targetIp, tempQueue);
        var printerName = await RenameNewPrinterAsync(targetIp, tempQueue);
        var verifiedQueue = GetInstalledNetworkQueueForIp(targetIp);
        if (string.IsNullOrWhiteSpace(verifiedQueue))
            throw new InvalidOperationException("Windows did not verify the PSF-307 queue on " + targetIp + ".");
        SaveConnectionMetadata(printerName, SetupMode.Wifi);
        Log($"Existing network printer installed on this PC: {verifiedQueue} at {targetIp}.");
        ShowSuccess(targetIp, printerName, true);
        pendingPrinterPurpose = null;
    }

    private async Task<Dictionary<string, WifiSetupState>> GetWifiSetupStatusAsync(List<string> printerSsids)
    {
        // Each requested SSID starts as not ready with "Setup Required". Keys ignore case, so two
        // SSIDs differing only in case make ToDictionary throw, before the try block.
        var result = printerSsids.ToDictionary(x => x, _ => new WifiSetupState(false, "Setup Required"), StringComparer.OrdinalIgnoreCase);
        try
        {
            var installed = await GetInstalledPrintersAsync();
            var installedNetwork = installed
                .Where(x => x.ConnectionType.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase)
                         || x.ConnectionType.Equals("LAN", StringComparison.OrdinalIgnoreCase)
                         || x.ConnectionType.Equals("Network", StringComparison.OrdinalIgnoreCase))
                .Where(x => IPAddress.TryParse(x.Detail, out _)) // Installed TCP ports, not UDP discovery.
                .ToList();
            // Without an installed network queue no printer can be ready, so discovery is skipped.
            if (installedNetwork.Count == 0) return result;

            // Discover the printer's actual LAN IP. The printer's reported AP
            // name is only a hint.
            var discovered = new List<(string Ip, string Name, string Mac)>();
            int cancel = 0;
            PrinterSdk.NetPrinterCallback callback = (_, mac, foundIp, name, _) =>
            {
                if (!IPAddress.TryParse(foundIp, out _)) return;
                lock (discovered)
                    if (!discovered.Any(x => x.Ip.Equals(foundIp, StringComparison.OrdinalIgnoreCase)))
                        discovered.Add((foundIp, name ?? "", mac ?? ""));
            };
            await Task.Run(() => PrinterSdk.CP_Port_EnumNetPrinter(2500, ref cancel, callback, UIntPtr.Zero));

            foreach (var requested in printerSsids)
            {
                var match = MatchPrinterByApHint(discovered, requested);
                if (match is null) continue;

                // Mark it ready only if the discovered IP is also saved as an
                // installed Windows network printer port.
                var installedPrinter = installedNetwork.FirstOrDefault(x => x.Detail.Equals(match.Value.Ip, StringComparison.OrdinalIgnoreCase));
                if (installedPrinter is null) continue;
                // Picks a label from the queue name, checking KOT, Bar and Billing in that order.
                // For example, "Kitchen KOT Bar" gets "KOT". An exact "PSF-307" keeps that label;
                // any other name is shown as it is.
                var label = installedPrinter.Name.Contains("KOT", StringComparison.OrdinalIgnoreCase) ? "KOT"
                    : installedPrinter.Name.Contains("Bar", StringComparison.OrdinalIgnoreCase) ? "Bar"
                    : installedPrinter.Name.Contains("Billing", StringComparison.OrdinalIgnoreCase) ? "Billing"
                    : installedPrinter.Name.Equals("PSF-307", StringComparison.OrdinalIgnoreCase) ? "PSF-307"
                    : installedPrinter.Name;
                result[requested] = new WifiSetupState(true, label, match.Value.Ip);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only, and entries marked ready before the failure stay in the
            // result.
            Log("Wi-Fi READY/PENDING status check unavailable: " + ex.Message);
        }
        return result;
    }

    /// <summary>Matches a discovered printer whose MAC ends with the last hex digits
    /// found in the access point name; returns a printer only if exactly one matches.
    /// </summary>
    private static (string Ip, string Name, string Mac)? MatchPrinterByApHint(List<(string Ip, string Name, string Mac)> printers, string apName)
    {
        if (string.IsNullOrWhiteSpace(apName)) return null;
        // Every hex character in the name counts, including letters inside words. "Net-4F9C" gives
        // "E4F9C", which is under 6 characters, so the suffix is all of it. A MAC ending in 4F9C
        // but not E4F9C still matches through the 4-character fallback. Hints shorter than 4
        // characters are refused.
        var hint = new string(apName.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        if (hint.Length < 4) return null;
        var suffix = hint[^Math.Min(6, hint.Length)..];
        var matches = printers.Where(x =>
        {
            var mac = new string((x.Mac ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (mac.Length < 4) return false;
            return mac.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                || (suffix.Length >= 4 && mac.EndsWith(suffix[^4..], StringComparison.OrdinalIgnoreCase));
        }).ToList();
        // No match or more than one match gives null, so an ambiguous hint never picks a printer.
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>Captures other printers already on the LAN before this setup starts.
    /// </summary>
    private async Task CaptureNetworkBaselineAsync()
    {
        // Clearing first means a failed scan leaves the baseline empty rather than stale.
        networkIpsBeforeCurrentSetup.Clear();
        try
        {
            var found = new List<string>();
            int cancel = 0;
            // Only distinct, parseable IPs are kept. They are copied into the shared set after the
            // scan, so the set is not changed from the callback thread.
            PrinterSdk.NetPrinterCallback callback = (_, _, foundIp, _, _) =>
            {
                if (!IPAddress.TryParse(foundIp, out _)) return;
                lock (found)
                    if (!found.Contains(foundIp, StringComparer.OrdinalIgnoreCase)) found.Add(foundIp);
            };
            await Task.Run(() => PrinterSdk.CP_Port_EnumNetPrinter(2500, ref cancel, callback, UIntPtr.Zero));
            foreach (var ip in found) networkIpsBeforeCurrentSetup.Add(ip);
            Log("Network baseline before setup: " + (networkIpsBeforeCurrentSetup.Count == 0 ? "none" : string.Join(", ", networkIpsBeforeCurrentSetup)));
        }
        catch (Exception ex)
        {
            Log("Network baseline check unavailable: " + ex.Message);
        }
    }
}
