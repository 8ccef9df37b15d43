/*
 * Runs Bluetooth setup for the PSF-307 receipt printer inside the main form. A page explains the
 * steps, and its button starts an async flow. The flow checks the radio, finds candidate devices
 * by name, and skips any whose COM port already backs an installed queue. It then pairs the
 * printer, asks Windows for a serial port, runs the driver installer and re-points and renames the
 * resulting queue through a PowerShell script. The steps share form fields (pendingPrinterPurpose,
 * selectedMode, activePrinterName, setupProgressStatus). Any exception in the flow shows a warning
 * and rebuilds the Bluetooth page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValmeBex;

internal sealed partial class MainForm : Form
{
    private void ShowBluetooth()
    {
        // The status label built below is handed to StartBluetoothSetupAsync, so every progress or
        // error message from the search and pairing steps appears on this page.
        var p = Page(); p.Controls.Add(Title("Prepare your PSF-307 printer", 25)); p.Controls.Add(Sub("No USB cable is required. Switch ON the printer and make sure Bluetooth is turned ON on this computer."));
        var panel = new Panel { Width = 720, Height = 155, BackColor = Color.FromArgb(249,250,252), Margin = new(0,4,0,14) };
        panel.Controls.Add(new Label { Text = "1", AutoSize = false, Width=38, Height=38, TextAlign=ContentAlignment.MiddleCenter, BackColor=Accent, ForeColor=Color.White, Font=new("Segoe UI Semibold",12), Location=new(16,18) });
        panel.Controls.Add(new Label { Text = "Switch ON your PSF-307 printer", AutoSize=true, Font=new("Segoe UI Semibold",11), ForeColor=Dark, Location=new(72,26) });
        panel.Controls.Add(new Label { Text = "2", AutoSize = false, Width=38, Height=38, TextAlign=ContentAlignment.MiddleCenter, BackColor=Accent, ForeColor=Color.White, Font=new("Segoe UI Semibold",12), Location=new(16,76) });
        panel.Controls.Add(new Label { Text = "Turn ON Bluetooth on this computer", AutoSize=true, Font=new("Segoe UI Semibold",11), ForeColor=Dark, Location=new(72,82) });
        panel.Controls.Add(new Label { Text = "We will find, pair and install the printer automatically.", AutoSize=true, ForeColor=Muted, Location=new(72,108) });
        p.Controls.Add(panel);

        // Radio availability is read once when the page is built: green ready text if a radio is
        // present, red guidance otherwise; it is not refreshed until setup runs or the page is
        // rebuilt.
        var status = new Label
        {
            Text = BluetoothHelper.IsBluetoothRadioAvailable()
                ? "Ready to search for your printer."
                : "Bluetooth is OFF or unavailable. Turn Bluetooth ON, then click Find My Printer.",
            AutoSize = true,
            ForeColor = BluetoothHelper.IsBluetoothRadioAvailable() ? Color.FromArgb(35,145,75) : Color.FromArgb(190,75,55),
            Margin = new(0,4,0,14)
        };
        p.Controls.Add(status);

        var actions = new FlowLayoutPanel { Width = 720, Height = 60, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        var btnBack = LightButton("← Back", 140); btnBack.Click += (_,_) => ShowConnectionChoice();
        // The 330-pixel left margin pushes Find My Printer to the right of the Back button within
        // the 720-wide row.
        var find = OrangeButton("Find My Printer", 220); find.Margin = new Padding(330,0,0,0);
        // Disabling the button while awaiting keeps a second click from starting an overlapping
        // setup; the setup flow can replace this page, so the button may already be disposed when
        // the await returns.
        find.Click += async (_,_) => { find.Enabled = false; await StartBluetoothSetupAsync(status); if (!find.IsDisposed) find.Enabled=true; };
        actions.Controls.Add(btnBack); actions.Controls.Add(find); p.Controls.Add(actions); content.Controls.Add(p);
    }

    /// <summary>
    /// Shows a modal list of every candidate and returns the chosen device, or null on cancel or
    /// when nothing usable is selected.
    /// </summary>
    private BluetoothHelper.Device? ChooseBluetoothPrinter(List<(BluetoothHelper.Device Device, string ComPort, bool AlreadyUsed)> choices)
    {
        using var dialog = new Form
        {
            Text = "Select Bluetooth Printer",
            Width = 560,
            Height = 360,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var title = new Label
        {
            Text = "Select the NEW KP307 printer",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14),
            Location = new Point(20, 18)
        };
        var subtitle = new Label
        {
            Text = "Printers already configured on this PC cannot be selected again.",
            AutoSize = true,
            ForeColor = Muted,
            Location = new Point(22, 52)
        };
        var list = new ListBox { Location = new Point(22, 82), Width = 500, Height = 170, Font = new Font("Segoe UI", 10.5f) };
        // map runs parallel to the list items and holds null for already-configured devices, so
        // those rows stay visible but can never be returned.
        var map = new List<BluetoothHelper.Device?>();
        foreach (var choice in choices)
        {
            // Example: a used device on COM4 shows "   ✓ Already configured (COM4)", a free one
            // with no port yet shows "   Available".
            var marker = choice.AlreadyUsed
                ? "   ✓ Already configured (" + choice.ComPort + ")"
                : string.IsNullOrWhiteSpace(choice.ComPort) ? "   Available" : "   Available (" + choice.ComPort + ")";
            list.Items.Add(choice.Device.Name + marker);
            map.Add(choice.AlreadyUsed ? null : choice.Device);
        }
        var cancel = new Button { Text = "Cancel", Width = 110, Height = 36, Location = new Point(292, 270), DialogResult = DialogResult.Cancel };
        var select = new Button { Text = "Use This Printer", Width = 120, Height = 36, Location = new Point(410, 270), DialogResult = DialogResult.OK };

        // Use This Printer is enabled only while the selected row maps to a non-null device, which
        // keeps configured printers unselectable.
        list.SelectedIndexChanged += (_, _) => select.Enabled = list.SelectedIndex >= 0 && map[list.SelectedIndex] is not null;
        select.Enabled = false;
        dialog.Controls.AddRange(new Control[] { title, subtitle, list, cancel, select });
        dialog.AcceptButton = select;
        dialog.CancelButton = cancel;

        // Only an OK result with a selection yields a device; the map lookup again turns
        // configured rows into null.
        return dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0 ? map[list.SelectedIndex] : null;
    }

    private async Task StartBluetoothSetupAsync(Label status)
    {
        try
        {
            if (!BluetoothHelper.IsBluetoothRadioAvailable())
            {
                status.Text = "Bluetooth is OFF. Please turn Bluetooth ON and click Find My Printer again.";
                status.ForeColor = Color.FromArgb(190, 75, 55);
                return;
            }
            status.Text = "Searching for PSF-307 Bluetooth printer…";
            status.ForeColor = Dark;
            // COM ports are captured before any pairing and later passed to
            // WaitForBluetoothComPortAsync together with the printer's name and address.
            var beforePorts = BluetoothHelper.GetComPorts();
            var seenDuringSetup = new List<BluetoothHelper.Device>();
            BluetoothHelper.Device? printer = null;
            // Up to three discovery rounds run, and the loop ends early as soon as a printer has
            // been chosen.
            for (var attempt = 1; attempt <= 3 && printer is null; attempt++)
            {
                seenDuringSetup = await Task.Run(() => BluetoothHelper.Discover(Log));
                // Candidates are devices whose names contain any of four model strings,
                // case-insensitively.
                var candidates = seenDuringSetup.Where(x => x.Name.Contains("KP307", StringComparison.OrdinalIgnoreCase) || x.Name.Contains("KPC307", StringComparison.OrdinalIgnoreCase) || x.Name.Contains("PSF-307", StringComparison.OrdinalIgnoreCase) || x.Name.Contains("POS80", StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count > 0)
                {
                    var installedQueues = await GetInstalledPrintersAsync();
                    // Builds the set of COM ports used by installed queues with the colon dropped,
                    // e.g. "COM3:" becomes "COM3", so it matches the port returned per device.
                    var usedBtPorts = installedQueues
                        .Where(x => x.Port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Port.TrimEnd(':'))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var choices = new List<(BluetoothHelper.Device Device, string ComPort, bool AlreadyUsed)>();
                    foreach (var device in candidates)
                    {
                        var existingPort = await Task.Run(() => BluetoothHelper.GetExistingBluetoothComPort(device, Log));
                        // A device counts as used only when it already has a COM port and some
                        // installed queue sits on that same port; a device without a port is
                        // always available.
                        var alreadyUsed = !string.IsNullOrWhiteSpace(existingPort) && usedBtPorts.Contains(existingPort.TrimEnd(':'));
                        choices.Add((device, existingPort, alreadyUsed));
                    }

                    var availableChoices = choices.Where(x => !x.AlreadyUsed).ToList();
                    // Exactly one free device is taken without asking; several open the chooser,
                    // and a cancel there leaves printer null, so the next round rediscovers and
                    // may ask again.
                    if (availableChoices.Count == 1)
                    {
                        printer = availableChoices[0].Device;
                    }
                    else if (availableChoices.Count > 1)
                    {
                        printer = ChooseBluetoothPrinter(choices);
                    }
                    else if (choices.Count == 1 && string.IsNullOrWhiteSpace(pendingPrinterPurpose))
                    {
                        // Repair entry points do not ask the customer for a purpose.
                        // If the paired printer is already configured, repair that queue.
                        printer = choices[0].Device;
                    }
                    else
                    {
                        status.Text = "The Bluetooth printer found is already configured. Switch ON the second KP307 printer, then click Find My Printer again.";
                        status.ForeColor = Color.FromArgb(190, 110, 35);
                        return;
                    }
                }
                if (printer is null)
                {
                    // Shows the round number and waits 1.2 s before rediscovering, e.g. "Searching
                    // for another printer… 2/3".
                    status.Text = $"Searching for another printer… {attempt}/3";
                    await Task.Delay(1200);
                }
            }
            if (printer is null)
            {
                status.Text = "Printer not found. Keep the printer ON and click Find My Printer again.";
                status.ForeColor = Color.FromArgb(190, 75, 55);
                return;
            }
            status.Text = "Found " + printer.Name + ". Pairing automatically with PIN 0000…";
            // A device already authenticated skips pairing entirely; otherwise the pair request
            // runs in the background and is polled rather than awaited.
            var paired = printer.Authenticated;
            Task<bool>? pairRequest = paired ? null : Task.Run(() => BluetoothHelper.Pair(printer, "0000", IntPtr.Zero, Log));
            // Up to eight 2-second polls (about 16 s plus verification time); the label shows
            // attempt×2, e.g. "6s" on the third poll.
            for (var attempt = 1; attempt <= 8 && !paired; attempt++)
            {
                status.Text = $"Pairing your printer automatically… {attempt * 2}s";
                await Task.Delay(2000);
                // The background pair call counts only if it finished without fault and returned
                // true; a pending or failed call falls through to the direct authentication check.
                if (pairRequest is not null && pairRequest.IsCompletedSuccessfully && pairRequest.Result)
                    paired = true;
                if (!paired)
                {
                    // Bound each system query. A stalled authentication query must not
                    // freeze setup while the next attempt would otherwise have worked.
                    var verifyTask = Task.Run(() => BluetoothHelper.IsDeviceAuthenticated(printer.Address, Log));
                    if (await Task.WhenAny(verifyTask, Task.Delay(1200)) == verifyTask)
                        paired = verifyTask.Result;
                }
            }
            if (!paired)
            {
                // Opening the Windows Bluetooth settings is best effort; a failure is swallowed so
                // the manual-pairing guidance still appears.
                try { Process.Start(new ProcessStartInfo { FileName = "ms-settings:bluetooth", UseShellExecute = true }); }
                catch { }
                status.Text = $"Automatic pairing needs Windows confirmation. Select {printer.Name} in the Bluetooth window, click Connect, then return here and click Find My Printer.";
                status.ForeColor = Color.FromArgb(190, 110, 35);
                return;
            }

            status.Text = "Paired successfully. Enabling Bluetooth printer port automatically…";
            status.ForeColor = Dark;
            // Asks for the serial port service, waits 1.2 s, and checks again after another 1.8 s
            // only if the request was made and the service is still not visible. The result only
            // chooses which failure message to show.
            var sppEnableRequested = await Task.Run(() => BluetoothHelper.EnableSerialPortService(printer, Log));
            await Task.Delay(1200);
            var sppVisible = await Task.Run(() => BluetoothHelper.HasSerialPortService(printer, Log));
            if (!sppVisible && sppEnableRequested)
            {
                await Task.Delay(1800);
                sppVisible = await Task.Run(() => BluetoothHelper.HasSerialPortService(printer, Log));
            }

            status.Text = "Bluetooth paired. Fetching Bluetooth COM port…";
            var comPort = await BluetoothHelper.WaitForBluetoothComPortAsync(beforePorts, printer.Name, printer.Address, Log);
            if (string.IsNullOrWhiteSpace(comPort))
            {
                status.Text = sppVisible
                    ? "Bluetooth Serial Port (SPP) is available, but Windows did not create its COM port. Keep the printer ON and click Find My Printer to retry."
                    : "Bluetooth pairing succeeded, but Windows did not expose the printer's Serial Port (SPP/RFCOMM) service. The driver was not installed.";
                status.ForeColor = Color.FromArgb(190, 110, 35);
                return;
            }

            // selectedMode must be Bluetooth before ShowSuccess runs, because that mode makes
            // ShowSuccess skip its own default-printer step.
            selectedMode = SetupMode.Bluetooth;
            // ShowProgress creates the label that SetSetupProgress writes to, so it has to run
            // before the installer starts reporting progress.
            ShowProgress("Setting up your PSF-307 Bluetooth printer...", "Bluetooth port found: " + comPort + ". Preparing driver installation…");
            await Task.Delay(500);
            var sourceQueue = await DriverInstaller.RunBluetoothInstallerAsync(comPort, Log, SetSetupProgress);
            // The installer's queue name is passed on so the script can find, re-port and rename
            // that queue; the name returned may carry a numeric suffix.
            var newName = await RenameBluetoothPrinterAsync(sourceQueue, comPort);
            activeBluetoothComPort = comPort;

            // The printer must exist as a Windows queue on the exact COM port
            // that Windows associated with the selected Bluetooth printer.
            Log("Bluetooth setup completed on " + comPort + ". Verifying the Windows POS80 queue and exact COM mapping...");
            var installedAfterBluetooth = await GetInstalledPrintersAsync();
            // Adds a colon only for the log line below; the port comparison itself ignores
            // trailing colons.
            var expectedSpoolerPort = comPort.EndsWith(":", StringComparison.Ordinal) ? comPort : comPort + ":";
            var installedQueue = installedAfterBluetooth.FirstOrDefault(x => x.Name.Equals(newName, StringComparison.OrdinalIgnoreCase));
            if (installedQueue is null)
                throw new InvalidOperationException($"Windows does not show the newly created {newName} printer queue with the POS80 driver. Setup was not marked as installed.");
            // Example: a queue on "COM3:" matches comPort "COM3", but a queue left on "COM1:"
            // stops setup before success is shown.
            if (!installedQueue.Port.TrimEnd(':').Equals(comPort.TrimEnd(':'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Bluetooth printer was mapped to {installedQueue.Port}, but {comPort} belongs to the selected printer. Setup stopped to avoid sending jobs to the wrong printer.");

            Log($"Bluetooth queue '{newName}' verified on {expectedSpoolerPort}.");
            ShowSuccess(null, newName, autoPrint: true);
            // The purpose is cleared only after success, so a failed attempt retried from the
            // rebuilt page keeps the same purpose.
            pendingPrinterPurpose = null;
        }
        catch (Exception ex)
        {
            // Covers installer, script and verification failures alike; the exception text is
            // shown and the Bluetooth page is rebuilt for another try.
            MessageBox.Show("We couldn't finish Bluetooth setup.\n\n" + ex.Message, "Bluetooth setup needs another try", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ShowBluetooth();
        }
    }

    /// <summary>
    /// Builds the wanted queue name from the pending purpose and runs a PowerShell script that
    /// moves the queue to the printer's COM port and renames it. Returns the name the script
    /// reports.
    /// </summary>
    private async Task<string> RenameBluetoothPrinterAsync(string sourceQueue, string comPort)
    {
        var purpose = (pendingPrinterPurpose ?? "").Trim();
        // Example: purpose " Kitchen/Bar " becomes "KitchenBar" and the wanted name "KP-307
        // KitchenBar"; an empty purpose gives plain "KP-307". Longer purposes are cut to 60
        // characters.
        foreach (var invalid in Path.GetInvalidFileNameChars()) purpose = purpose.Replace(invalid.ToString(), "");
        // Curly single quotes become straight apostrophes so the quote doubling below escapes them
        // as well.
        foreach (var quote in "\u2018\u2019\u201A\u201B") purpose = purpose.Replace(quote.ToString(), "'");
        purpose = purpose.Replace("\r", " ").Replace("\n", " ").Trim();
        if (purpose.Length > 60) purpose = purpose[..60].Trim();
        var wanted = string.IsNullOrWhiteSpace(purpose) ? "KP-307" : "KP-307 " + purpose;
        // Doubling single quotes lets these values sit inside single-quoted PowerShell literals,
        // e.g. O'Hara becomes O''Hara.
        var sourceSafe = sourceQueue.Replace("'", "''");
        // A COM port without a colon gets one ("COM3" to "COM3:"); other port names pass through
        // unchanged.
        var spoolerPort = comPort.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && !comPort.EndsWith(":", StringComparison.Ordinal)
            ? comPort + ":" : comPort;
        var portSafe = spoolerPort.Replace("'", "''");
        var wantedSafe = wanted.Replace("'", "''");
        // The script finds the source queue by name, falling back to the last POS80 queue by
        // descending name, and requires a POS80 driver. It creates the port if needed, moves the
        // queue, and adds " (2)", " (3)" and so on until the name is free. After renaming it
        // rechecks port and driver and prints the final name. Doubled braces are C# escapes for
        // literal braces.
        var cmd = $@"$src=Get-Printer -Name '{sourceSafe}' -ErrorAction SilentlyContinue;
if(-not $src){{$src=Get-Printer -ErrorAction SilentlyContinue | Where-Object {{$_.DriverName -match 'POS80ENG|POS.?80' -and $_.Name -match '^POS.?80 Printer'}} | Sort-Object Name -Descending | Select-Object -First 1}}
if(-not $src){{throw 'POS80 Bluetooth printer queue was not found.'}}
if($src.DriverName -notmatch 'POS80ENG|POS.?80'){{throw 'Bluetooth queue does not have the required POS80 printer driver.'}}
# IMPORTANT: vendor POS80Setup can create COM1 even when COM3 was selected. Force the
# Windows queue onto the exact COM detected for the selected physical Bluetooth printer.
if(-not (Get-PrinterPort -Name '{portSafe}' -ErrorAction SilentlyContinue)){{Add-PrinterPort -Name '{portSafe}' -ErrorAction SilentlyContinue}}
Set-Printer -Name $src.Name -PortName '{portSafe}' -ErrorAction Stop;
$existing=@(Get-Printer -ErrorAction SilentlyContinue | Where-Object {{$_.Name -eq 'KP-307' -or $_.Name -like 'KP-307 *'}});
$name='{wantedSafe}'; $base=$name; $n=2; while((Get-Printer -Name $name -ErrorAction SilentlyContinue) -and $src.Name -ne $name){{$name=$base + ' (' + $n + ')'; $n++}}
if($src.Name -ne $name){{Rename-Printer -Name $src.Name -NewName $name -ErrorAction Stop}}
$verify=Get-Printer -Name $name -ErrorAction SilentlyContinue;
if(-not $verify){{throw 'KP-307 printer queue was not created in Windows.'}}
if($verify.PortName.TrimEnd(':') -ne '{portSafe}'.TrimEnd(':')){{throw ('KP-307 is still mapped to ' + $verify.PortName + ' instead of {portSafe}.')}}
if($verify.DriverName -notmatch 'POS80ENG|POS.?80'){{throw 'KP-307 does not have the required POS80 printer driver.'}}
# Only the first KP-307 installed by this setup becomes Windows default.
if($existing.Count -eq 0){{try {{(Get-CimInstance Win32_Printer | Where-Object {{$_.Name -eq $name}} | Select-Object -First 1) | Invoke-CimMethod -MethodName SetDefaultPrinter | Out-Null}} catch {{}}}}
[Console]::Out.Write($name)";
        // ArgumentList passes the whole script as one argument, so no manual command-line quoting
        // is needed.
        var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true };
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-Command");
        psi.ArgumentList.Add(cmd);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Unable to finalize the Bluetooth printer.");
        var output = (await proc.StandardOutput.ReadToEndAsync()).Trim();
        var err = await proc.StandardError.ReadToEndAsync(); await proc.WaitForExitAsync();
        // A non-zero exit or empty output counts as failure; stderr text, when present, becomes
        // the exception message seen by the setup flow.
        if (proc.ExitCode != 0 || string.IsNullOrWhiteSpace(output)) throw new InvalidOperationException(string.IsNullOrWhiteSpace(err)?"Unable to finalize the Bluetooth printer.":err.Trim());
        // The printed name can differ from the wanted one by a suffix, so activePrinterName takes
        // the script's output, not the wanted name.
        activePrinterName=output; Log($"Bluetooth Windows queue finalized as '{output}' on {spoolerPort}."); return output;
    }

    /// <summary>
    /// Builds the progress page and stores its status label in setupProgressStatus, where
    /// SetSetupProgress writes installer messages.
    /// </summary>
    private void ShowProgress(string title, string initialStatus = "Detecting printer and installing driver…")
    {
        var p = Page();
        p.Controls.Add(Title(title, 25));
        p.Controls.Add(Sub("Please keep the printer switched ON. We’ll take care of the rest automatically."));
        p.Controls.Add(progress);
        var statusLabel = new Label { Text = initialStatus, AutoSize=false, Width=720, Height=48, TextAlign=ContentAlignment.MiddleLeft, Font=new("Segoe UI Semibold",13), ForeColor=Dark, Margin=new(0,18,0,4) };
        setupProgressStatus = statusLabel;
        p.Controls.Add(statusLabel);
        p.Controls.Add(new Label { Text="This may take a few moments. Please do not disconnect the printer.", AutoSize=true, ForeColor=Muted, Font=new("Segoe UI",10.5f), Margin=new(0,0,0,8) });
        content.Controls.Add(p);
    }

    /// <summary>
    /// Progress may arrive from background threads, so the call is re-posted to the UI thread.
    /// After disposal of the form or label, messages are dropped.
    /// </summary>
    private void SetSetupProgress(string message)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(()=>SetSetupProgress(message))); return; }
        if (setupProgressStatus is not null && !setupProgressStatus.IsDisposed) setupProgressStatus.Text = message;
    }

    /// <summary>
    /// Saves connection metadata and sets the default printer for non-Bluetooth modes, since the
    /// script handles that for Bluetooth. It then shows the finished page and runs or reports the
    /// test receipt.
    /// </summary>
    private async void ShowSuccess(string? target=null,string? printerName=null,bool autoPrint=true,bool? preprinted=null)
    {
        // Name falls back from the argument to activePrinterName and then to "PSF-307".
        var finalName = printerName ?? activePrinterName ?? "PSF-307";
        SaveConnectionMetadata(finalName,selectedMode);
        if (selectedMode != SetupMode.Bluetooth)
        {
            try { await SetDefaultPrinterAsync(finalName); } catch { }
        }
        await EnsureDesktopShortcutAsync();
        var p=Page(); p.Controls.Add(new Label{Text="✓",AutoSize=true,Font=new("Segoe UI",54,FontStyle.Bold),ForeColor=Color.FromArgb(35,160,82),Margin=new(0,20,0,0)});

        p.Controls.Add(Title(finalName + " is ready!",28)); p.Controls.Add(Sub(target==null ? finalName + " has been installed successfully." : finalName + " has been installed successfully on your network.\nPrinter IP: "+target));
        var testStatus=new Label{Text="Printing a test receipt automatically…",AutoSize=true,ForeColor=Muted,Font=new("Segoe UI Semibold",10.5f),Margin=new(0,8,0,10)};
        p.Controls.Add(testStatus);
        var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Margin=new(0,6,0,0)};
        // Print Again stays disabled until the automatic test result is known.
        var test=LightButton("Print Again",190); test.Enabled=false; test.Click+=(_,_)=>PrintTestReceipt(target,true,finalName);
        var b=OrangeButton("Finish",170); b.Margin=new(12,0,0,0); b.Click+=(_,_)=>Close();
        actions.Controls.Add(test); actions.Controls.Add(b); p.Controls.Add(actions);
        var another=LightButton("Add Another Printer",220); another.Margin=new(0,12,0,0); another.Click+=(_,_)=>
        {
            // Clearing the purpose before the purpose choice starts the next printer without the
            // previous purpose.
            pendingPrinterPurpose=null; ShowPrinterPurposeChoice();
        };
        p.Controls.Add(another);
        content.Controls.Add(p);

        // The short delay lets the success page appear before the test print runs.
        await Task.Delay(100);
        // A preprinted result wins; otherwise autoPrint false counts as success without printing,
        // and autoPrint true uses PrintTestReceipt's result.
        var success=preprinted ?? (!autoPrint || PrintTestReceipt(target,false,finalName));
        if(!testStatus.IsDisposed)
        {
            // Printed or auto modes report the print outcome; with autoPrint false and no
            // preprinted value, the repair-completed text is shown.
            testStatus.Text=(preprinted!=null||autoPrint)
                ? success?"✓ Test receipt printed successfully":"Printer is installed, but Bluetooth test printing did not connect. Click Print Again to retry."
                : "✓ Printer repair completed. Click Print Again to verify printing.";
            testStatus.ForeColor=success?Color.FromArgb(35,145,75):Color.FromArgb(190,110,35);
            test.Enabled=true;
        }
    }
}
