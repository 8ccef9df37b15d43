/*
 * Manages installed PSF-307/KP307 Windows printer queues from the main form: sending raw darkness
 * commands and test receipts, setting the default printer, listing and cancelling jobs,
 * uninstalling, repairing and naming a freshly installed queue, plus the two setup pages that
 * choose a printer's purpose and connection type. Windows queue changes are made by building a
 * PowerShell script and running it in a hidden powershell.exe process, either through
 * RunPowerShellEncodedAsync, through RunPowerShellAsync or inline. In each of these a non-zero
 * exit code becomes an InvalidOperationException. Form fields carry setup state between steps:
 * ShowPrinterPurposeChoice sets pendingPrinterPurpose and ShowConnectionChoice sets selectedMode.
 * RenameNewPrinterAsync reads both to pick and apply the final queue name, then records it in
 * activePrinterName.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace ValmeBex;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Sends one raw density job to the named queue so the printer keeps the chosen darkness. With
    /// showMessage false, both the success box and the error box are suppressed and the outcome
    /// appears only in the log. Callers never get an exception back either way.
    /// </summary>
    private void ApplyPrinterDarkness(InstalledPrinter printer, string preset, bool showMessage)
    {
        try
        {
            // Checked first so a missing queue fails with a readable message before any bytes are
            // built or sent.
            if (!IsLivePrinterQueue(printer.Name))
                throw new InvalidOperationException($"Windows printer '{printer.Name}' is not available.");

            // The preset name maps to a numeric level that messages and the log report out of 15;
            // the test message below describes Light as 0/15 and Extra Dark as 15/15.
            int level = PrinterCommands.DarknessLevel(preset);
            byte[] density = PrinterCommands.BuildPersistentPrintConcentration(level);
            // The job title shows in the Windows print queue, which lets a density job be told
            // apart from a darkness test receipt.
            RawPrinterHelper.Send(printer.Name, density, "DALDEVEX Density - " + preset);
            Log($"Print darkness '{preset}' sent to '{printer.Name}' using KP307 P5 density level {level}/15.");

            if (showMessage)
            {
                MessageBox.Show($"{preset} darkness (level {level}/15) sent to {printer.Name}.\n\nUse Apply + Test to print a comparison sample.", "Print Darkness", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception x)
        {
            Log("Darkness setting failed: " + x.Message);
            if (showMessage) MessageBox.Show(x.Message, "Darkness setting failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Performs the same density step as ApplyPrinterDarkness, then sends a printed sample to the
    /// same queue. It always reports the result to the user in a message box, whether it succeeds
    /// or fails.
    /// </summary>
    private void ApplyAndTestPrinterDarkness(InstalledPrinter printer, string preset)
    {
        try
        {
            if (!IsLivePrinterQueue(printer.Name))
                throw new InvalidOperationException($"Windows printer '{printer.Name}' is not available.");

            int level = PrinterCommands.DarknessLevel(preset);
            byte[] density = PrinterCommands.BuildPersistentPrintConcentration(level);
            RawPrinterHelper.Send(printer.Name, density, "DALDEVEX Density - " + preset);
            // Blocks the calling thread for 700 ms between the two jobs, so the density job is
            // submitted well ahead of the sample receipt that is meant to print at the new level.
            System.Threading.Thread.Sleep(700);
            // The sample carries both the preset and the level, so printed comparisons can be
            // matched to the settings that produced them.
            byte[] sample = PrinterCommands.BuildDarknessTestReceipt(preset, level);
            RawPrinterHelper.Send(printer.Name, sample, "DALDEVEX Darkness Test - " + preset);
            Log($"Darkness test '{preset}' sent to '{printer.Name}' using KP307 P5 density level {level}/15.");
            MessageBox.Show($"{preset} density level {level}/15 applied and test receipt sent to {printer.Name}.\n\nCompare Light (0/15) with Extra Dark (15/15).", "Print Darkness Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception x)
        {
            Log("Darkness test failed: " + x.Message);
            MessageBox.Show(x.Message, "Darkness test failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Exceptions are not caught here. If no queue matches, the script throws, PowerShell exits
    /// non-zero and RunPowerShellAsync raises InvalidOperationException to the caller.
    /// </summary>
    private async Task SetDefaultPrinterAsync(string printerName)
    {
        // Doubling single quotes is how a literal quote is written inside a PowerShell
        // single-quoted string, so a name such as Bar's Printer becomes Bar''s Printer.
        string escaped = printerName.Replace("'", "''");
        // Matches the queue by exact Name through CIM and calls its SetDefaultPrinter method. The
        // doubled braces are C# interpolation escapes that produce literal PowerShell braces.
        await RunPowerShellAsync($"$p=Get-CimInstance Win32_Printer -ErrorAction Stop | Where-Object {{ $_.Name -eq '{escaped}' }} | Select-Object -First 1; if(-not $p){{throw 'Printer not found'}}; Invoke-CimMethod -InputObject $p -MethodName SetDefaultPrinter | Out-Null");
    }

    /// <summary>
    /// Creates or rewrites a desktop shortcut that points at the running executable. Any failure,
    /// including PowerShell not starting, is swallowed, so this never interrupts the caller.
    /// </summary>
    private async Task EnsureDesktopShortcutAsync()
    {
        try
        {
            // The path is escaped because it is embedded in several single-quoted PowerShell
            // strings below.
            string exe = Application.ExecutablePath.Replace("'", "''");
            // The ',0' suffix selects the first icon resource in the executable, and the working
            // directory is derived from the same path.
            await RunPowerShellAsync($"$desktop=[Environment]::GetFolderPath('Desktop'); $ws=New-Object -ComObject WScript.Shell; $s=$ws.CreateShortcut((Join-Path $desktop 'PSF-307 Printer Manager.lnk')); $s.TargetPath='{exe}'; $s.WorkingDirectory=[IO.Path]::GetDirectoryName('{exe}'); $s.IconLocation='{exe},0'; $s.Description='Manage DALDEVEX PSF-307 printers'; $s.Save()");
        }
        catch { }
    }

    /// <summary>
    /// Shows a modal job viewer for one printer. Jobs are loaded once before the dialog appears and
    /// again after every refresh or cancel. The using declaration disposes the form when ShowDialog
    /// returns.
    /// </summary>
    private async Task ShowPrintQueueAsync(InstalledPrinter printer)
    {
        using var f = new Form { Text = printer.Name + " - Print Queue", Width = 760, Height = 460, StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10), Icon = Icon };
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        list.Columns.Add("Job ID", 75); list.Columns.Add("Document", 300); list.Columns.Add("Status", 150); list.Columns.Add("Pages", 80);
        var buttonsHost = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10), FlowDirection = FlowDirection.LeftToRight };
        var refresh = LightButton("Refresh", 105); var cancelOne = LightButton("Cancel Selected", 145); var cancelAll = LightButton("Cancel All", 110); var close = OrangeButton("Close", 100);
        buttonsHost.Controls.AddRange(new Control[] { refresh, cancelOne, cancelAll, close }); f.Controls.Add(list); f.Controls.Add(buttonsHost);
        // Load clears the list, asks PowerShell for one tab-separated line per job (Id,
        // DocumentName, JobStatus, TotalPages) and adds a row for each non-empty line. Missing
        // trailing fields fall back to empty text, or to 'Queued' for the status column. Example:
        // "12\tInvoice\tPrinting\t1" gives the row 12 | Invoice | Printing | 1. The encoded runner
        // is used because the output is needed and the script contains double quotes and
        // backticks.
        async Task Load() { list.Items.Clear(); string script = $"Get-PrintJob -PrinterName '{printer.Name.Replace("'", "''")}' -ErrorAction SilentlyContinue | ForEach-Object {{ \"$($_.Id)`t$($_.DocumentName)`t$($_.JobStatus)`t$($_.TotalPages)\" }}"; string output=await RunPowerShellEncodedAsync(script); foreach(var line in output.Replace("\r","").Split('\n')){ var p=line.Split('\t'); if(p.Length>=1 && p[0].Length>0){ var item=new ListViewItem(p.ElementAtOrDefault(0)??""); item.SubItems.Add(p.ElementAtOrDefault(1)??""); item.SubItems.Add(p.ElementAtOrDefault(2)??"Queued"); item.SubItems.Add(p.ElementAtOrDefault(3)??""); list.Items.Add(item);} } }
        refresh.Click += async (_,_)=>await Load();
        // Only the first selected row is cancelled. A row whose ID text is not an integer is
        // ignored, which also keeps the -ID argument numeric. Errors appear as warnings, and the
        // list reloads either way.
        cancelOne.Click += async (_,_)=>{ if(list.SelectedItems.Count==0)return; string id=list.SelectedItems[0].Text; if(!int.TryParse(id,out int jobId))return; try{ await RunPowerShellAsync($"Remove-PrintJob -PrinterName '{printer.Name.Replace("'", "''")}' -ID {jobId}"); }catch(Exception ex){ MessageBox.Show(ex.Message,"Cancel print jobs",MessageBoxButtons.OK,MessageBoxIcon.Warning); } await Load(); };
        // After confirmation, every job on this queue is piped to Remove-PrintJob. The list
        // reloads even when removal fails.
        cancelAll.Click += async (_,_)=>{ if(MessageBox.Show("Cancel all print jobs on "+printer.Name+"?","Cancel print jobs",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){ try{ await RunPowerShellAsync($"Get-PrintJob -PrinterName '{printer.Name.Replace("'", "''")}' -ErrorAction SilentlyContinue | Remove-PrintJob"); }catch(Exception ex){ MessageBox.Show(ex.Message,"Cancel print jobs",MessageBoxButtons.OK,MessageBoxIcon.Warning); } await Load(); } };
        close.Click += (_,_)=>f.Close();
        await Load(); f.ShowDialog(this);
    }

    /// <summary>
    /// First page of adding another printer. Each choice stores a purpose in pendingPrinterPurpose
    /// and then opens ShowConnectionChoice; RenameNewPrinterAsync later turns that purpose into the
    /// queue name, so KOT becomes PSF-307 - KOT.
    /// </summary>
    private void ShowPrinterPurposeChoice()
    {
        var page=Page(); page.Controls.Add(Title("Add another KP307 printer",26)); page.Controls.Add(Sub("Choose how this printer will be used. Your existing printer will not be changed."));
        // KOT is drawn as the orange button, but all three behave the same. Each lambda captures
        // its own foreach variable, so the clicked button's name is the one stored.
        var choices=new FlowLayoutPanel{Width=720,Height=62,FlowDirection=FlowDirection.LeftToRight,WrapContents=false}; string[] names={"Billing","KOT","Bar"}; foreach(string name in names){var b=name=="KOT"?OrangeButton(name,150):LightButton(name,150); b.Margin=new Padding(0,0,12,0); b.Click+=(_,_)=>{pendingPrinterPurpose=name;ShowConnectionChoice();}; choices.Controls.Add(b);} page.Controls.Add(choices);
        var custom=new Label{Text="Or enter a custom name",AutoSize=true,ForeColor=Muted,Margin=new Padding(0,12,0,5)}; page.Controls.Add(custom); var box=new TextBox{Width=330,Height=34,PlaceholderText="Example: Kitchen 2"}; page.Controls.Add(box);
        // Whitespace-only text is ignored and the entered name is trimmed, so "  Kitchen 2 " is
        // stored as "Kitchen 2".
        var continueButton=LightButton("Continue",150); continueButton.Margin=new Padding(0,10,0,0); continueButton.Click+=(_,_)=>{if(string.IsNullOrWhiteSpace(box.Text))return;pendingPrinterPurpose=box.Text.Trim();ShowConnectionChoice();}; page.Controls.Add(continueButton);
        // Back queries the installed printers again rather than reusing an earlier list.
        var back=LightButton("← Back",140); back.Margin=new Padding(0,18,0,0); back.Click+=async (_,_)=>ShowInstalledPrinters(await GetInstalledPrintersAsync()); page.Controls.Add(back); content.Controls.Add(page);
    }

    /// <summary>
    /// Removes one queue, plus its port when nothing else uses it, then resets setup state. It
    /// returns to the printer list, or to the welcome page when no printers remain. Success and
    /// failure both end by reloading the list.
    /// </summary>
    private async Task UninstallPrinterAsync(InstalledPrinter printer)
    {
        // Any answer other than Yes returns before anything is changed.
        if (MessageBox.Show("This will remove only " + printer.Name + " and its unused printer port. Other PSF-307 and Windows printers will not be changed.\n\nContinue?", "Uninstall printer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        ShowProgress("Removing " + printer.Name + "...", "Removing Windows printer queue and clearing pending jobs…");
        try
        {
            string escaped=printer.Name.Replace("'", "''");
            // An already missing queue is treated as success with a note. Otherwise the script
            // clears jobs, tries Remove-Printer, falls back to deleting the CIM instance, waits
            // 300 ms, and throws if the queue still exists. The port is removed only when no
            // remaining printer uses it, and a failed port removal is reported as a message rather
            // than thrown. Each step adds a line to $messages, which becomes the script's output.
            string script = "\n$ErrorActionPreference = 'Stop'\n$name = '" + escaped + "'\n$messages = New-Object System.Collections.Generic.List[string]\n$q = Get-Printer -Name $name -ErrorAction SilentlyContinue\nif (-not $q) {\n    $messages.Add('Printer queue was already removed.')\n} else {\n    $port = $q.PortName\n    try { Get-PrintJob -PrinterName $name -ErrorAction SilentlyContinue | Remove-PrintJob -Confirm:$false -ErrorAction SilentlyContinue } catch {}\n    $messages.Add('Pending jobs cleared.')\n\n    # Remove only this queue. Do not restart the spooler first: restarting it can stall\n    # while Windows/Control Panel still has a printer handle open.\n    $removed = $false\n    try { Remove-Printer -Name $name -Confirm:$false -ErrorAction Stop; $removed = $true } catch {}\n    if (-not $removed) {\n        try {\n            $wmi = Get-CimInstance Win32_Printer -ErrorAction SilentlyContinue | Where-Object { $_.Name -eq $name } | Select-Object -First 1\n            if ($wmi) { Remove-CimInstance -InputObject $wmi -ErrorAction Stop }\n        } catch {}\n    }\n    Start-Sleep -Milliseconds 300\n    if (Get-Printer -Name $name -ErrorAction SilentlyContinue) {\n        throw 'Windows is still using this printer queue. Close Printer Properties / print queue windows and try again.'\n    }\n    $messages.Add('Printer queue removed.')\n\n    # Remove the old port only when no remaining printer uses it. Keep the shared POS80\n    # driver installed so another KP-307 can continue working and future setup is faster.\n    if ($port) {\n        $used = @(Get-Printer -ErrorAction SilentlyContinue | Where-Object { $_.PortName -eq $port }).Count -gt 0\n        if (-not $used) {\n            try { Remove-PrinterPort -Name $port -ErrorAction Stop; $messages.Add('Unused printer port removed: ' + $port) }\n            catch { $messages.Add('Windows-managed port left safely in place: ' + $port) }\n        }\n    }\n}\n$messages -join [Environment]::NewLine\n";
            string result=await RunPowerShellEncodedAsync(script);
            // Clears setup state for whichever printer was active, not only the one removed. It
            // also clears the last USB install record and the stored connection details for this
            // name.
            activePrinterName=null; activeBluetoothComPort=null; pendingPrinterPurpose=null;
            DriverInstaller.ClearLastInstalledUsbPrinter();
            RemoveConnectionMetadata(printer.Name);
            string msg=printer.Name + " has been removed.";
            // Appends the script's step messages so the user sees which parts were actually done.
            if(!string.IsNullOrWhiteSpace(result))msg += "\n\n"+result.Trim();
            MessageBox.Show(msg,"Uninstall complete",MessageBoxButtons.OK,MessageBoxIcon.Information);
            var printers=await GetInstalledPrintersAsync(); if(printers.Count>0)ShowInstalledPrinters(printers); else ShowWelcome();
        }
        catch(Exception x)
        {
            MessageBox.Show("Uninstall could not be completed.\n\n" + CleanPowerShellError(x.Message) + "\n\nClose this printer's Properties / print queue window and try again. Other printers were not changed.","Uninstall printer",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            var printers=await GetInstalledPrintersAsync(); if(printers.Count>0)ShowInstalledPrinters(printers); else ShowWelcome();
        }
    }

    /// <summary>
    /// Clears this printer's jobs, restarts the spooler and restores the queue's port if it
    /// changed. It then checks that the port still exists and shows the same success page used
    /// after setup. activePrinterName is set first and stays set even if the repair fails.
    /// </summary>
    private async Task RepairPrinterAsync(InstalledPrinter printer)
    {
        activePrinterName=printer.Name;
        ShowProgress("Repairing "+printer.Name+"...","Detecting printer and installing driver…");
        try
        {
            string escaped=printer.Name.Replace("'","''");
            // The expected port comes from the listed printer, so a queue whose port changed is
            // pointed back to it. It is also used to check that IP_ and COM ports still exist;
            // other port names are not checked.
            string port=printer.Port.Replace("'","''");
            // Repair must not loop forever on stuck Windows print jobs. Clear only this
            // printer's pending jobs, then reset the spooler and restore the queue/port.
            await RunPowerShellEncodedAsync($@"
$ErrorActionPreference='Stop'
$name='{escaped}'; $expectedPort='{port}'
$q=Get-Printer -Name $name -ErrorAction Stop
# Clear only this printer's stuck jobs, then reset the Windows print service.
Get-PrintJob -PrinterName $name -ErrorAction SilentlyContinue | Remove-PrintJob -ErrorAction SilentlyContinue
Restart-Service Spooler -Force -ErrorAction Stop
Start-Sleep -Milliseconds 1200
$q=Get-Printer -Name $name -ErrorAction Stop
if ($q.PortName -ne $expectedPort) {{ Set-Printer -Name $name -PortName $expectedPort -ErrorAction Stop; Start-Sleep -Milliseconds 500 }}
# Verify the queue and its port still exist after spooler recovery.
$q=Get-Printer -Name $name -ErrorAction Stop
if (-not $q) {{ throw 'Printer queue is missing after spooler repair.' }}
if ($expectedPort -match '^IP_') {{ if (-not (Get-PrinterPort -Name $expectedPort -ErrorAction SilentlyContinue)) {{ throw 'TCP/IP printer port is missing.' }} }}
elseif ($expectedPort -match '^COM[0-9]+:?$') {{ if (-not (Get-PrinterPort -Name $expectedPort -ErrorAction SilentlyContinue) -and -not (Get-PrinterPort -Name ($expectedPort.TrimEnd(':') + ':') -ErrorAction SilentlyContinue)) {{ throw 'Bluetooth COM printer port is missing.' }} }}
[Console]::Out.Write('Windows print spooler and PSF-307 queue repaired successfully.')
");
            // Small UI pause so the user sees the repair operation has moved beyond
            // "preparing" before returning to the list.
            await Task.Delay(700);
            // The mode is inferred from the port name. USB001 gives Usb, COM5 gives Bluetooth, and
            // anything else, including IP_ ports, gives Lan. Wifi is never chosen here.
            selectedMode=printer.Port.StartsWith("USB",StringComparison.OrdinalIgnoreCase)?SetupMode.Usb:printer.Port.StartsWith("COM",StringComparison.OrdinalIgnoreCase)?SetupMode.Bluetooth:SetupMode.Lan;
            // For an IP_ port the address is passed on; every other port passes null.
            ShowSuccess(ExtractIpFromPort(printer.Port),printer.Name);
        }
        catch(Exception x)
        {
            // CleanPowerShellError reduces raw PowerShell error output to one short sentence
            // before it is displayed.
            MessageBox.Show("Repair could not be completed automatically.\n\n"+CleanPowerShellError(x.Message),"Repair Printer",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            ShowInstalledPrinters(await GetInstalledPrintersAsync());
        }
    }

    /// <summary>
    /// With stderr redirected, PowerShell errors can arrive as serialized CLIXML markup. Such text
    /// is replaced by a fixed sentence, using the 'still using' wording when the markup contains
    /// that phrase, as the uninstall script's error does. Plain text is returned trimmed, and null
    /// or blank input gives a generic message.
    /// </summary>
    private static string CleanPowerShellError(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Windows printer operation failed.";
        if(text.Contains("#< CLIXML",StringComparison.OrdinalIgnoreCase)||text.Contains("<Objs Version=",StringComparison.OrdinalIgnoreCase))
        {
            if(text.Contains("Windows still",StringComparison.OrdinalIgnoreCase)||text.Contains("still using",StringComparison.OrdinalIgnoreCase))
                return "Windows is still using this printer queue. Close Printer Properties / the print queue window and try again.";
            return "Windows could not complete the printer operation. Close Printer Properties / print queue windows and try again.";
        }
        return text.Trim();
    }

    private static string? ExtractIpFromPort(string port)
    {
        string text=port.StartsWith("IP_",StringComparison.OrdinalIgnoreCase)?port[3..]:port;
        return IPAddress.TryParse(text,out _)?text:null;
    }

    /// <summary>
    /// Runs a script whose output matters and returns its trimmed stdout. Encoding.Unicode is
    /// UTF-16LE, the text encoding that -EncodedCommand expects under the Base64. On a non-zero
    /// exit it throws with stderr, or with stdout when stderr is blank, or with a generic message
    /// when both are blank.
    /// </summary>
    private static async Task<string> RunPowerShellEncodedAsync(string script)
    {
        // -EncodedCommand avoids fragile quoting. PnPUtil, CIM operations and similar
        // tools write progress/warnings to stderr even on success, so never treat stderr
        // text as failure by itself; rely on exit code.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // Redirecting the streams requires UseShellExecute false, and CreateNoWindow keeps a
        // console window from appearing over the form.
        var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+encoded){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
        // Process.Start can return null; that case becomes the same exception type callers already
        // catch.
        var proc=Process.Start(psi)??throw new InvalidOperationException("Unable to start Windows printer operation.");
        try
        {
            string stdout=await proc.StandardOutput.ReadToEndAsync();
            string stderr=await proc.StandardError.ReadToEndAsync();
            // The exit code is read only after the process has fully ended.
            await proc.WaitForExitAsync();
            if(proc.ExitCode!=0)
            {
                string detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail) ? "Windows printer operation failed." : detail.Trim());
            }
            return stdout.Trim();
        }
        finally { proc?.Dispose(); }
    }

    /// <summary>
    /// Output is discarded; a non-zero exit throws with the trimmed stderr text, which may be
    /// empty.
    /// </summary>
    private static async Task RunPowerShellAsync(string script)
    {
        // The script is passed inline after -Command inside double quotes, so embedded double
        // quotes are backslash-escaped for the command line. Values inside the scripts are written
        // as single-quoted PowerShell strings.
        var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \""+script.Replace("\"","\\\"")+"\""){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
        var proc=Process.Start(psi)??throw new InvalidOperationException("Unable to start Windows printer operation.");
        try{await proc.WaitForExitAsync(); if(proc.ExitCode!=0)throw new InvalidOperationException((await proc.StandardError.ReadToEndAsync()).Trim());}finally{proc?.Dispose();}
    }

    /// <summary>
    /// Finds the queue just created by a driver install, gives it a unique PSF-307 name and returns
    /// that name. It depends on selectedMode and pendingPrinterPurpose, and for USB on the names
    /// DriverInstaller recorded during installation.
    /// </summary>
    private async Task<string> RenameNewPrinterAsync(string? networkIp=null,string? networkSourceQueue=null)
    {
        // Several drivers install the queue on a different port mapping, so the new
        // queue is found by its port OR by the temporary source name recorded at install time.
        string desired=string.IsNullOrWhiteSpace(pendingPrinterPurpose)?"PSF-307":"PSF-307 - "+pendingPrinterPurpose.Trim();
        // USB uses the queue name recorded by DriverInstaller. Network modes use the passed source
        // queue, or KP307 WiFi when none is passed. An empty name skips the name lookup in the
        // script.
        string sourceName=selectedMode==SetupMode.Usb?DriverInstaller.LastInstalledUsbPrinterName??"":networkSourceQueue??"KP307 WiFi";
        // Network port names are built as IP_ plus the address, for example IP_192.168.1.20. An
        // empty value skips both the port lookup and the add-printer fallback.
        string targetPort=selectedMode==SetupMode.Usb?DriverInstaller.LastInstalledUsbPort??"":(string.IsNullOrWhiteSpace(networkIp)?"":"IP_"+networkIp);
        // Looks first for a queue on the target port whose name matches the vendor or product
        // pattern, then for the recorded source name. The while loop appends 2, 3 and so on until
        // the name is free or already belongs to the source, so a taken "PSF-307 - Bar" becomes
        // "PSF-307 - Bar 2". Only for IP_ ports is a missing source replaced by a new queue using
        // the first matching POS80 driver. The final name is written to stdout.
        string script=$@"$src = $null;
if ('{targetPort.Replace("'", "''")}') {{ $src = Get-Printer -ErrorAction SilentlyContinue | Where-Object {{ $_.PortName -eq '{targetPort.Replace("'", "''")}' -and ($_.Name -match 'POS.?80|KP307|PSF-307') }} | Select-Object -First 1 }}
if (-not $src -and '{sourceName.Replace("'", "''")}') {{ $src = Get-Printer -Name '{sourceName.Replace("'", "''")}' -ErrorAction SilentlyContinue }}
$name = '{desired.Replace("'", "''")}'; $n=2;
while ((Get-Printer -Name $name -ErrorAction SilentlyContinue) -and ((-not $src) -or $src.Name -ne $name)) {{ $name = '{desired.Replace("'", "''")} ' + $n; $n++ }}
# Network setup fallback: do not depend on the temporary/vendor queue surviving.
# If it is missing, create the branded PSF-307 queue directly on the verified TCP/IP port.
if (-not $src -and '{targetPort.Replace("'", "''")}' -like 'IP_*') {{
    $driver = Get-PrinterDriver -ErrorAction SilentlyContinue | Where-Object {{ $_.Name -match 'POS80ENG|POS.?80' }} | Select-Object -First 1
    if (-not $driver) {{ throw 'Compatible KP307 printer driver was not found.' }}
    Add-Printer -Name $name -DriverName $driver.Name -PortName '{targetPort.Replace("'", "''")}' -ErrorAction Stop
    $src = Get-Printer -Name $name -ErrorAction SilentlyContinue
}}
if (-not $src) {{ throw 'Newly installed printer queue was not found.' }}
if ($src.Name -ne $name) {{ Rename-Printer -Name $src.Name -NewName $name -ErrorAction Stop }}
$verify = Get-Printer -Name $name -ErrorAction SilentlyContinue
if (-not $verify) {{ throw 'PSF-307 printer queue could not be created.' }}
# Remove the temporary vendor POS80 queue for THIS physical printer only.
# Vendor installers can create a different TCP/IP port name for the same IP, so comparing
# only PortName can leave a duplicate POS80 Printer(x) behind. Resolve both ports to their
# PrinterHostAddress and remove POS80 only when it points to the same device.
$target = Get-Printer -Name $name -ErrorAction SilentlyContinue
if ($target) {{
    $targetPort = Get-PrinterPort -Name $target.PortName -ErrorAction SilentlyContinue
    $targetHost = if ($targetPort -and $targetPort.PrinterHostAddress) {{ [string]$targetPort.PrinterHostAddress }} else {{ '' }}
    Get-Printer -ErrorAction SilentlyContinue | Where-Object {{ $_.Name -ne $name -and $_.Name -match '^POS.?80 Printer' }} | ForEach-Object {{
        $vendor = $_
        $samePhysicalPrinter = ($vendor.PortName -eq $target.PortName)
        if (-not $samePhysicalPrinter -and $targetHost) {{
            $vendorPort = Get-PrinterPort -Name $vendor.PortName -ErrorAction SilentlyContinue
            if ($vendorPort -and $vendorPort.PrinterHostAddress) {{
                $samePhysicalPrinter = ([string]$vendorPort.PrinterHostAddress -eq $targetHost)
            }}
        }}
        if ($samePhysicalPrinter) {{
            Remove-Printer -Name $vendor.Name -ErrorAction SilentlyContinue
        }}
    }}
}}
[Console]::Out.Write($name)";
        // Runs inline rather than through the shared helpers because the name must come back from
        // stdout and a failure needs its own message.
        var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \""+script.Replace("\"","\\\"")+"\""){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
        var proc=Process.Start(psi)??throw new InvalidOperationException("Unable to name the new printer.");
        try
        {
            string output=(await proc.StandardOutput.ReadToEndAsync()).Trim(); string err=await proc.StandardError.ReadToEndAsync(); await proc.WaitForExitAsync();
            // Empty output counts as failure even when the exit code is 0, because the caller
            // needs a name.
            if(proc.ExitCode!=0||string.IsNullOrWhiteSpace(output))throw new InvalidOperationException(string.IsNullOrWhiteSpace(err)?"Unable to name the new printer.":err.Trim());
            activePrinterName=output;
            // Keeps DriverInstaller's record in step with the rename, so later USB steps look up
            // the new name.
            if(selectedMode==SetupMode.Usb)DriverInstaller.OverrideLastInstalledUsbPrinterName(output);
            Log("Windows printer name set to " + output + " without changing existing printers.");
            return output;
        }
        finally { proc?.Dispose(); }
    }

    /// <summary>
    /// Builds the connection-type page. The local ConnectionCard function appends each card to
    /// allCards in creation order, so index 1 is the Wi-Fi card, which is preselected with
    /// selectedMode set to Wifi. selectedCard and routeInfo are locals captured by every card's
    /// Select handler, which moves the highlight and updates selectedMode.
    /// </summary>
    private void ShowConnectionChoice()
    {
        Panel page = Page();
        page.Padding=new Padding(62,26,62,18);
        page.Controls.Add(Title("How do you want to use your printer?",23));
        page.Controls.Add(Sub("Choose one connection type. Wi-Fi setup automatically detects whether this PC is using Wi-Fi or LAN/Ethernet."));
        var cards=new FlowLayoutPanel{Width=760,Height=285,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Margin=new Padding(0,4,0,8),AutoScroll=false};
        Button? selectedCard=null;
        Label? routeInfo=null;
        var allCards=new List<Button>();
        cards.Controls.Add(ConnectionCard("USB","Connect printer with USB cable","🔌",SetupMode.Usb,false));
        cards.Controls.Add(ConnectionCard("Wi-Fi","Connect printer wirelessly","📶",SetupMode.Wifi,true));
        cards.Controls.Add(ConnectionCard("LAN / Ethernet","Printer connected by LAN cable","🌐",SetupMode.Lan,false));
        cards.Controls.Add(ConnectionCard("Bluetooth","Connect printer wirelessly","◈",SetupMode.Bluetooth,false));
        page.Controls.Add(cards);
        // Must come after the four ConnectionCard calls, because allCards stays empty until they
        // run.
        selectedMode=SetupMode.Wifi;
        selectedCard=allCards[1];
        allCards[1].FlatAppearance.BorderColor=Accent;
        allCards[1].FlatAppearance.BorderSize=2;
        allCards[1].BackColor=Color.FromArgb(255,249,244);
        // routeInfo is still null while the cards are created, which is why Select checks it. It
        // is assigned here, before any card can be clicked.
        routeInfo=new Label{AutoSize=false,Width=716,Height=54,Text="Wi-Fi setup automatically detects whether this PC is connected by Wi-Fi or LAN/Ethernet.",ForeColor=Muted,Font=new Font("Segoe UI",10.2f),Margin=new Padding(0,0,0,10)};
        page.Controls.Add(routeInfo);
        var actions=new FlowLayoutPanel{Width=760,Height=58,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Margin=new Padding(0,6,0,0)};
        var back=LightButton("← Back",140); back.Click+=async(_,_)=>await ShowInstalledPrintersAtStartupAsync();
        // The large left margin pushes Next to the right end of the row.
        var next=OrangeButton("Next  →",180); next.Margin=new Padding(390,0,0,0); next.Click+=(_,_)=>ShowNextForConnection();
        actions.Controls.Add(back); actions.Controls.Add(next); page.Controls.Add(actions); content.Controls.Add(page);
        // Builds one clickable card. The title, caption and icon are child controls that would
        // otherwise swallow clicks, so each one gets the same Select handler as the card itself.
        Button ConnectionCard(string title,string caption,string icon,SetupMode mode,bool recommended)
        {
            var card=new Button
            {
                Width=350,Height=110,Text="",Tag=mode,Cursor=Cursors.Hand,
                BackColor=Color.White,FlatStyle=FlatStyle.Flat,
                Margin=new Padding(0,0,12,13)
            };
            card.FlatAppearance.BorderColor=Color.FromArgb(226,231,238);
            card.FlatAppearance.MouseOverBackColor=Color.FromArgb(255,249,244);
            // The Wi-Fi card shows Recommended, Bluetooth shows Special, and the other cards hide
            // the badge.
            string badgeText=recommended?"Recommended":mode==SetupMode.Bluetooth?"Special":"";
            var badge=new Label{Text=badgeText,Visible=!string.IsNullOrWhiteSpace(badgeText),AutoSize=false,Width=126,Height=24,Left=28,Top=10,BackColor=Color.FromArgb(255,237,224),ForeColor=Color.FromArgb(210,82,12),TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",8.8f,FontStyle.Bold)};
            // Use a single emoji label and centre it. System.Drawing can skip composite
            // emoji such as the phone + wireless waves, making cards look empty.
            string assetName=mode switch { SetupMode.Usb=>"usb", SetupMode.Wifi=>"wifi", SetupMode.Lan=>"lan", SetupMode.Bluetooth=>"bluetooth", _=>"" };
            // A bundled image is preferred, and the emoji label is used only when LoadCardIcon
            // returns null. A hidden placeholder label is still created so iconLabel is assigned
            // on both paths.
            var asset=LoadCardIcon(assetName);
            PictureBox? iconBox=null; Label iconLabel;
            if(asset!=null)
            {
                iconBox=new PictureBox{Image=asset,SizeMode=PictureBoxSizeMode.Zoom,Left=34,Top=36,Width=56,Height=56,BackColor=Color.Transparent,Cursor=Cursors.Hand};
                iconLabel=new Label{Text="",Visible=false};
            }
            else
            {
                // Fallback must be a single Unicode code point. Do not use text labels
                // as icons; DrawString can skip missing emoji and leave an empty card.
                string fallbackIcon=icon switch {
                    "🔌"=>"\uD83D\uDD0C",      // USB
                    "📶"=>"\uD83D\uDCF6",      // Wi-Fi
                    "🌐"=>"\uD83C\uDF10",      // LAN/Ethernet
                    "◈"=>"\uD83E\uDD1D",       // Bluetooth
                    _=>"•"
                };
                // The icon colour follows the badge: accent for the recommended card, blue for
                // Bluetooth, grey otherwise.
                iconLabel=new Label{Text=fallbackIcon,AutoSize=false,Width=70,Height=66,Left=18,Top=36,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI Emoji",30,FontStyle.Bold),ForeColor=recommended?Accent:mode==SetupMode.Bluetooth?Color.FromArgb(70,102,220):Color.FromArgb(62,68,78),Cursor=Cursors.Hand};
            }
            var t=new Label{Text=title,Left=98,Top=38,Width=240,Height=28,Font=new Font("Segoe UI",14.2f,FontStyle.Bold),ForeColor=Color.FromArgb(34,34,34),Cursor=Cursors.Hand};
            var c=new Label{Text=caption,Left=99,Top=68,Width=224,Height=38,Font=new Font("Segoe UI",9.2f),ForeColor=Muted,Cursor=Cursors.Hand};
            card.Controls.Add(badge); if(iconBox!=null)card.Controls.Add(iconBox); else card.Controls.Add(iconLabel); card.Controls.Add(t); card.Controls.Add(c);
            // Resets the previously selected card to the default border and background, then
            // highlights this card and records its mode. The routeInfo text is set for Bluetooth
            // and Wi-Fi and cleared for USB and LAN.
            void Select(object? s,EventArgs e)
            {
                if(selectedCard!=null) { selectedCard.FlatAppearance.BorderColor=Color.FromArgb(226,231,238); selectedCard.FlatAppearance.BorderSize=1; selectedCard.BackColor=Color.White; }
                selectedCard=card; selectedMode=mode;
                card.FlatAppearance.BorderColor=Accent; card.FlatAppearance.BorderSize=2; card.BackColor=Color.FromArgb(255,249,244);
                if(routeInfo!=null) routeInfo.Text=mode==SetupMode.Bluetooth ? "Bluetooth pairs this PC with the printer first, then installs the DALDEVEX Bluetooth printer connection." : mode==SetupMode.Wifi ? "Wi-Fi setup automatically detects whether this PC is connected by Wi-Fi or LAN/Ethernet." : "";
            }
            // The handler is attached to whichever icon control exists, matching the one added to
            // the card above.
            card.Click+=Select; t.Click+=Select; c.Click+=Select; if(iconBox!=null) iconBox.Click+=Select; else iconLabel.Click+=Select; allCards.Add(card); return card;
        }
    }
}
