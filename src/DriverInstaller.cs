/*
 * Drives a bundled printer-driver installer without user input, then checks through Windows that a
 * printer queue really exists. Each connection mode launches the installer and polls all top-level
 * windows, matching wizard pages by title and control text. It presses buttons with Win32 messages
 * or, failing that, with mouse clicks at fixed window offsets. Success is judged by repeated
 * PowerShell printer queries rather than by the wizard alone: USB needs the same new queue seen
 * several times in a row, Bluetooth needs a new queue on the serial port or with a matching
 * driver, and network waits for the driver to appear. The static properties hand the last verified
 * USB queue to callers, and the wizard windows are closed once a result is reached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValmeBex {
  internal static class DriverInstaller {
    /// <summary>
    /// Standard Win32 show, button, combo-box, window and IP-address-control message codes, sent
    /// through the SendMessage and PostMessage overloads below to drive the wizard's controls.
    /// </summary>
    private const int SW_HIDE=0;private const uint BM_CLICK=0x00F5;private const uint CB_GETCOUNT=0x146;private const uint CB_SETCURSEL=0x14E;private const uint CB_GETCURSEL=0x147;private const uint CB_GETLBTEXT=0x148;private const uint CB_GETLBTEXTLEN=0x149;private const uint WM_SETTEXT=0x000C;private const uint WM_CLOSE=0x0010;private const uint WM_USER=0x0400;private const uint IPM_CLEARADDRESS=0x0464;private const uint IPM_SETADDRESS=0x0465;
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc,nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool EnumChildWindows(nint hWndParent,EnumWindowsProc lpEnumFunc,nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern int GetWindowText(nint hWnd,System.Text.StringBuilder lpString,int nMaxCount);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern int GetWindowTextLength(nint hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern int GetClassName(nint hWnd,System.Text.StringBuilder lpClassName,int nMaxCount);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool SetForegroundWindow(nint hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern uint GetWindowThreadProcessId(nint hWnd,out uint lpdwProcessId);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool ShowWindow(nint hWnd,int nCmdShow);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool GetWindowRect(nint hWnd,out RECT lpRect);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool SetCursorPos(int X,int Y);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern void mouse_event(uint dwFlags,uint dx,uint dy,uint dwData,nuint dwExtraInfo);
    [System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern nint SendMessage(nint hWnd,uint Msg,nint wParam,string lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern nint SendMessage(nint hWnd,uint Msg,nint wParam,System.Text.StringBuilder lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern nint SendMessage(nint hWnd,uint Msg,nint wParam,nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool PostMessage(nint hWnd,uint Msg,nint wParam,nint lParam);
    /// <summary>
    /// Callback shape shared by EnumWindows and EnumChildWindows; returning false stops the
    /// enumeration early, as FindInstallerWindow does once it has a match.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd,nint lParam);
    /// <summary>
    /// Screen coordinates in pixels as filled by GetWindowRect; ClickRelative offsets from Left and
    /// Top, and the Edit-box sort uses Top and then Left.
    /// </summary>
    private struct RECT{public int Left,Top,Right,Bottom;}
    /// <summary>
    /// Stages of the network wizard automation, which only move forward: the cable-network choice,
    /// then the address page, then Done, which ends the loop.
    /// </summary>
    private enum InstallerStage {SelectCableNetwork,EnterIp,Done}
    /// <summary>
    /// Set only after a USB install is verified, either after the vendor's success dialog or after
    /// three matching queue polls; RunBundledInstallerAsync clears both properties before each USB
    /// run, so a failed run leaves them null.
    /// </summary>
    internal static string LastInstalledUsbPrinterName { get; private set; }
    internal static string LastInstalledUsbPort { get; private set; }
    /// <summary>
    /// Replaces only the recorded queue name and leaves the recorded port as it was.
    /// </summary>
    internal static void OverrideLastInstalledUsbPrinterName(string name) {
      LastInstalledUsbPrinterName=name;
    }
    internal static void ClearLastInstalledUsbPrinter() {
      LastInstalledUsbPrinterName=null;
      LastInstalledUsbPort=null;
    }
    /// <summary>
    /// A Windows printer queue name with its port; as a record struct it compares by value, so
    /// List.Contains on these matches only when both strings are exactly equal, case included.
    /// </summary>
    private readonly record struct UsbQueue(string Name,string Port);
    /// <summary>
    /// Cached result for LocalDriverVersion; null means not yet read, and an empty string is cached
    /// on failure, so later calls do not retry the read.
    /// </summary>
    private static string? localDriverVersion;
    /// <summary>
    /// The file version of the bundled POS80Setup.exe, read once; "" when it can't be read.
    /// </summary>
    internal static string LocalDriverVersion() {
      if(localDriverVersion is not null)return localDriverVersion;
      try{localDriverVersion=FileVersionInfo.GetVersionInfo(BundledResources.ExtractUnique("POS80Setup.exe","POS80Setup.exe")).FileVersion??"";}catch{localDriverVersion="";}
      return localDriverVersion;
    }
    /// <summary>
    /// Returns 0 on every normal path and throws when the installer cannot start or the USB
    /// automation times out. "WiFi" or "LAN" together with an address goes through the network
    /// wizard and waits for the driver; any other mode, or a network mode with no address, runs the
    /// USB automation.
    /// </summary>
    internal static async Task<int> RunBundledInstallerAsync(string connectionMode="USB",string? printerIp=null,Action<string>? log=null,bool waitForDetachedNetworkWizard=false) {
      // The comparison ignores case, so "wifi" or "Lan" also select network mode; anything else,
      // including "USB" or an unknown string, falls to the USB path.
      bool networkMode=connectionMode.Equals("WiFi",StringComparison.OrdinalIgnoreCase)||connectionMode.Equals("LAN",StringComparison.OrdinalIgnoreCase);
      // When a compatible driver is already registered, the method returns 0 without launching the
      // installer at all.
      if(networkMode&&!string.IsNullOrWhiteSpace(printerIp)&&await HasCompatibleNetworkDriverAsync()){
        log?.Invoke("Compatible POS80/KP307 Windows driver already installed. Reusing it for the network printer.");
        return 0;
      }
      string installer=BundledResources.Extract("POS80Setup.exe","POS80Setup.exe");
      // Shell execution starts the executable as its own program with its folder as the working
      // directory; none of its output is captured.
      var psi=new ProcessStartInfo(installer){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(installer)!};
      using var process=Process.Start(psi)??throw new InvalidOperationException("Unable to start driver installer.");
      // The detached flag keeps the form-filling loop polling for the wizard even after the
      // launched process has exited. WaitForNetworkDriverAsync then throws if no matching driver
      // shows up within 90 seconds.
      if(networkMode&&!string.IsNullOrWhiteSpace(printerIp)) { log?.Invoke("Driver mode: Cable Network. IP: "+printerIp); await AutoFillNetworkInstallerAsync(process,printerIp,log,true); await WaitForNetworkDriverAsync(log); TryClosePos80Windows(); return 0; }
      log?.Invoke("Driver mode: USB. Waiting for the vendor driver wizard to appear after extraction.");
      LastInstalledUsbPrinterName=null;
      LastInstalledUsbPort=null;
      // The USB automation never uses the process handle; it finds wizard windows by title among
      // all top-level windows.
      if(!await AutoUsbInstallerAsync(log))throw new InvalidOperationException("USB driver installer did not complete automatically. Please try again.");
      TryClosePos80Windows();
      return 0;
    }
    private static async Task<bool> HasCompatibleNetworkDriverAsync() {
      // Exit code 0 means at least one installed driver name matches the pattern; 'POS.?80' also
      // accepts one character between the letters and the digits, such as a space or a hyphen.
      const string script="$d = Get-PrinterDriver -ErrorAction SilentlyContinue | Where-Object { $_.Name -match 'POS80ENG|POS.?80' } | Select-Object -First 1; if ($d) { exit 0 } else { exit 1 }";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false};
      // A PowerShell process that fails to start counts as no driver, so the installer will be
      // run.
      using var check=Process.Start(psi); if(check is null)return false; await check.WaitForExitAsync(); return check.ExitCode==0;
    }
    /// <summary>
    /// Polls every 250 ms for up to four minutes and reacts to whichever wizard page is on screen.
    /// It returns true as soon as either check confirms a queue: the vendor's success dialog
    /// followed by WaitForStableUsbQueueAsync, or its own periodic queue polling once the port page
    /// has been passed.
    /// </summary>
    private static async Task<bool> AutoUsbInstallerAsync(Action<string>? log) {
      var until=DateTime.UtcNow.AddMinutes(4);
      // Snapshot of matching USB queues taken before any wizard step, so queues already present
      // can be told apart from the one the installer adds.
      var before=await GetUsbPrinterQueuesAsync();
      log?.Invoke("USB queues before install: "+string.Join(", ",before.Select(q => q.Name+"@"+q.Port)));
      // Flags that keep one-shot actions from repeating on each pass: the search button is pressed
      // once and USB is chosen once. vendorReported loosens the queue-matching rules below once
      // the success dialog has been seen.
      bool usbSearchClicked=false,usbSelected=false,portPageContinued=false,vendorReported=false;
      DateTime lastNext=DateTime.MinValue;
      string? expectedUsbPort=null;
      UsbQueue? lastInstalled=null;
      // Counts consecutive polls that saw the same name and port; three in a row, at least 900 ms
      // apart, are needed before the result is accepted.
      int stableInstallReports=0;
      DateTime lastVerification=DateTime.MinValue;

      while(DateTime.UtcNow<until){
        foreach(var h in GetAllTopLevelWindows()) {
          string title=GetText(h);
          var controls=GetDescendants(h);

          // The success dialog is recognised either by a window titled exactly OK or by any child
          // control that carries the success text.
          if(title.Equals("OK",StringComparison.OrdinalIgnoreCase)||controls.Any(c=>c.Text.Contains("Add Printer Successful",StringComparison.OrdinalIgnoreCase))){
            BringToFront(h);
            var ok=controls.FirstOrDefault(c=>c.Text.Equals("OK",StringComparison.OrdinalIgnoreCase));
            // Clicking OK is preferred; when there is no such button the dialog is asked to close,
            // so it does not block the next pass.
            if(ok.Handle!=0)SendMessage(ok.Handle,BM_CLICK,0,0);else PostMessage(h,WM_CLOSE,0,0);
            vendorReported=true; log?.Invoke("Vendor reports printer added. Waiting for Windows spooler to commit the new USB queue...");
            // This can take at least 25 seconds of polling plus a 2 second recheck; if it returns
            // null, the outer loop carries on with its own polling.
            var verified=await WaitForStableUsbQueueAsync(before,expectedUsbPort,log);
            if(verified.HasValue) {
              LastInstalledUsbPrinterName=verified.Value.Name;
              LastInstalledUsbPort=verified.Value.Port;
              log?.Invoke($"Verified USB printer: {verified.Value.Name} on {verified.Value.Port}.");
              await Task.Delay(700);
              TryClosePos80Windows();
              return true;
            }
            log?.Invoke("Vendor finished, but Windows did not expose a stable new USB printer queue yet. Continuing to wait...");
          } else if(title.Contains("POS80 Printer Driver Install",StringComparison.OrdinalIgnoreCase)) {
            // Controls are read again after the window is raised, because the page may have
            // changed since the first enumeration.
            BringToFront(h); controls=GetDescendants(h);

            // Any of these texts marks the port-selection page, which is checked before the
            // connection-type page.
            if(controls.Any(c=>c.Text.Contains("Usb Port",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("SEARCH USB",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("choose a USB port",StringComparison.OrdinalIgnoreCase))) {
              if(!usbSearchClicked){
                var search=controls.FirstOrDefault(c=>c.Text.Contains("SEARCH USB",StringComparison.OrdinalIgnoreCase));
                // The click is posted rather than sent, so this call does not block while the
                // installer searches; the 1.2 second pause gives it time to fill the port list
                // before the controls are read again.
                if(search.Handle!=0){PostMessage(search.Handle,BM_CLICK,0,0); usbSearchClicked=true; log?.Invoke("Searching the connected USB printer port..."); await Task.Delay(1200); controls=GetDescendants(h);}
              }
              string? detectedUsbPort=null;
              // The first control whose text, or whose selected item for combo boxes, looks like
              // USB followed by digits gives the port the wizard chose; that port then steers both
              // verification routines.
              foreach(var c in controls){
                string candidate=c.Text.Trim();
                if(c.ClassName.Contains("ComboBox",StringComparison.OrdinalIgnoreCase)){
                  string? selected=GetComboSelectedText(c.Handle);
                  if(!string.IsNullOrWhiteSpace(selected))candidate=selected.Trim();
                }
                if(IsUsbPortName(candidate)){detectedUsbPort=candidate;break;}
              }
              if(!string.IsNullOrWhiteSpace(detectedUsbPort)&&!string.Equals(expectedUsbPort,detectedUsbPort,StringComparison.OrdinalIgnoreCase)){
                expectedUsbPort=detectedUsbPort; log?.Invoke("USB printer port detected: "+expectedUsbPort+".");
              }
              // Next is pressed on the first visit and then at most every two seconds, so a click
              // that did not register is repeated without flooding the wizard.
              if(!portPageContinued || (DateTime.UtcNow-lastNext).TotalSeconds>=2){
                controls=GetDescendants(h);
                var proceed=FindNextButton(controls);
                // When there is no Next button, a mouse click lands 110 pixels from the right edge
                // and 55 pixels from the bottom of the wizard window.
                if(proceed.Handle!=0)SendMessage(proceed.Handle,BM_CLICK,0,0);else ClickRelativeBottomRight(h,110,55);
                await Task.Delay(250);
                portPageContinued=true;lastNext=DateTime.UtcNow; log?.Invoke("Continuing USB driver installation...");
              }
              // The page is hidden after each pass; the window handle stays valid, so later passes
              // still find it by title.
              await Task.Delay(200); ShowWindow(h,SW_HIDE);
            } else if(controls.Any(c=>c.Text.Contains("Cable network",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("use USB cable",StringComparison.OrdinalIgnoreCase))&&!usbSelected) {
              var usb=controls.FirstOrDefault(c=>c.Text.StartsWith("USB",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("use USB cable",StringComparison.OrdinalIgnoreCase));
              // Clicks the first control whose text starts with USB or mentions the USB cable;
              // otherwise it clicks at a fixed offset inside the window.
              if(usb.Handle!=0)SendMessage(usb.Handle,BM_CLICK,0,0);else{BringToFront(h);ClickRelative(h,110,197);}
              log?.Invoke("Automatically selected USB in POS80 driver installer.");
              await Task.Delay(250);
              controls=GetDescendants(h);
              var nextUsb=FindNextButton(controls);
              if(nextUsb.Handle!=0)SendMessage(nextUsb.Handle,BM_CLICK,0,0);else{BringToFront(h);ClickRelativeBottomRight(h,110,55);}
              usbSelected=true;log?.Invoke("Automatically continued to USB port detection.");
              await Task.Delay(300);
              ShowWindow(h,SW_HIDE);
            } else if(usbSelected){
              ShowWindow(h,SW_HIDE);
            }
          }
        }
        // Queue polling starts only after the port page has been continued, and it is throttled to
        // one PowerShell query per 900 ms, independent of the 250 ms window loop.
        if(portPageContinued&&(DateTime.UtcNow-lastVerification).TotalMilliseconds>=900){
          lastVerification=DateTime.UtcNow;
          var queues=await GetUsbPrinterQueuesAsync();
          UsbQueue? observed=null;
          // The first preference is the queue on the port the wizard showed; one from before the
          // install only once the vendor has reported the printer added. The last match is taken
          // because later output is treated as the newest queue.
          if(!string.IsNullOrWhiteSpace(expectedUsbPort)){
            // Before the success dialog, a queue already in the snapshot is excluded; after it,
            // the pre-existing queue on that port is accepted too.
            var match=queues.LastOrDefault(q=>q.Port.Equals(expectedUsbPort,StringComparison.OrdinalIgnoreCase)&&(vendorReported||!before.Contains(q)));
            if(!string.IsNullOrWhiteSpace(match.Name)) observed=match;
          }
          if(!observed.HasValue){
            // With no port match, it picks the last-listed queue whose name and port pair,
            // compared without regard to case, is absent from the snapshot.
            foreach(var q in queues.AsEnumerable().Reverse()){
              if(!before.Any(b=>b.Name.Equals(q.Name,StringComparison.OrdinalIgnoreCase)&&b.Port.Equals(q.Port,StringComparison.OrdinalIgnoreCase))){observed=q;break;}
            }
          }
          // As a last resort, once the vendor has reported the printer added, any matching USB queue
          // is accepted, even one that existed before the install.
          if(!observed.HasValue && vendorReported && queues.Count>0) observed=queues.Last();
          if(observed.HasValue) {
            // A different name or port resets the run to one. For example, polls that see
            // A@USB001, A@USB001, B@USB002, B@USB002, B@USB002 accept B on the fifth poll.
            if(lastInstalled.HasValue&&lastInstalled.Value.Name.Equals(observed.Value.Name,StringComparison.OrdinalIgnoreCase)&&lastInstalled.Value.Port.Equals(observed.Value.Port,StringComparison.OrdinalIgnoreCase))stableInstallReports++;else {lastInstalled=observed;stableInstallReports=1;log?.Invoke($"Windows printer detected: {observed.Value.Name} on {observed.Value.Port}. Verifying...");}
            if(stableInstallReports>=3){
              LastInstalledUsbPrinterName=observed.Value.Name;
              LastInstalledUsbPort=observed.Value.Port;
              log?.Invoke($"Printer installation verified: {observed.Value.Name} on {observed.Value.Port}.");
              TryClosePos80Windows();
              return true;
            }
          } else { lastInstalled=null; stableInstallReports=0; }
        }
        await Task.Delay(250);
      }
      // On timeout the wizard windows are left as they are; RunBundledInstallerAsync turns the
      // false result into an exception.
      log?.Invoke("USB driver installation did not finish before timeout.");
      return false;
    }
    /// <summary>
    /// Lists the queues whose name matches the vendor patterns and whose port is USB followed only
    /// by digits, in the order PowerShell prints them. A PowerShell process that fails to start
    /// yields an empty list.
    /// </summary>
    private static async Task<List<UsbQueue>> GetUsbPrinterQueuesAsync() {
      const string script="$p=@(Get-Printer -ErrorAction SilentlyContinue | Where-Object { $_.Name -match 'MELRETIX-307|POS.?80|KP307' -and $_.PortName -match '^USB[0-9]+$' }); $p | ForEach-Object { [Console]::Out.WriteLine($_.Name + '|' + $_.PortName) }";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
      using var p=Process.Start(psi); if(p is null)return new List<UsbQueue>();
      // Standard error is redirected but never read; only standard output is parsed.
      string output=await p.StandardOutput.ReadToEndAsync();await p.WaitForExitAsync();
      var queues=new List<UsbQueue>();
      foreach(var line in output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){
        // Splits at the last bar, so a bar inside the queue name stays in the name:
        // "Receipt|Desk|USB002" gives the name "Receipt|Desk" and the port "USB002". A line that
        // starts with the bar gives idx 0 and is skipped.
        int idx=line.LastIndexOf('|');
        if(idx>0)queues.Add(new UsbQueue(line[..idx].Trim(),line[(idx+1)..].Trim()));
      }
      return queues;
    }
    /// <summary>
    /// Returns the last-listed queue on exactly the expected port whose name contains one of four
    /// substrings, or null. A blank expected port returns null, but only after the query has
    /// already run.
    /// </summary>
    private static async Task<UsbQueue?> FindInstalledUsbQueueAsync(List<UsbQueue> before,string? expectedPort) {
      var current=await GetUsbPrinterQueuesAsync();
      if(string.IsNullOrWhiteSpace(expectedPort))
        return null;
      var queue=current.LastOrDefault(q =>
        q.Port.Equals(expectedPort,StringComparison.OrdinalIgnoreCase) &&
        (q.Name.Contains("MELRETIX-307",StringComparison.OrdinalIgnoreCase) ||
         q.Name.Contains("POS80",StringComparison.OrdinalIgnoreCase) ||
         q.Name.Contains("POS 80",StringComparison.OrdinalIgnoreCase) ||
         q.Name.Contains("KP307",StringComparison.OrdinalIgnoreCase)));
      // A default struct from LastOrDefault has a null name, which is how "no match" is detected
      // here.
      return string.IsNullOrWhiteSpace(queue.Name)?null:queue;
    }

    /// <summary>
    /// Needs the port found on the wizard's port page; without it, verification cannot start and
    /// null is returned at once.
    /// </summary>
    private static async Task<UsbQueue?> WaitForStableUsbQueueAsync(List<UsbQueue> before,string? expectedPort,Action<string>? log) {
      if(string.IsNullOrWhiteSpace(expectedPort)){
        log?.Invoke("Cannot verify USB installation because the vendor USB port was not detected.");
        return null;
      }
      UsbQueue? lastObserved=null;
      int stable=0;
      // Up to 50 polls with 500 ms pauses, each also spending time on a PowerShell launch, so the
      // wait lasts at least 25 seconds when nothing settles.
      for(int i=0;i<50;i++){
        var q=await FindInstalledUsbQueueAsync(before,expectedPort);
        if(q.HasValue&&!string.IsNullOrWhiteSpace(q.Value.Name)){
          if(lastObserved.HasValue&&lastObserved.Value.Name.Equals(q.Value.Name,StringComparison.OrdinalIgnoreCase)&&lastObserved.Value.Port.Equals(q.Value.Port,StringComparison.OrdinalIgnoreCase))stable++;
          else {lastObserved=q;stable=1;}
          // Eight identical consecutive results, about four seconds' worth, are needed before the
          // final recheck.
          if(stable>= 8) {
            // Verify once more after a short delay so a transient queue record does not count.
            await Task.Delay(2000);
            var repeat=await FindInstalledUsbQueueAsync(before,expectedPort);
            if(repeat.HasValue&&repeat.Value.Name.Equals(q.Value.Name,StringComparison.OrdinalIgnoreCase)&&repeat.Value.Port.Equals(q.Value.Port,StringComparison.OrdinalIgnoreCase))return repeat;
            // A recheck that disagrees restarts the count from zero instead of returning an
            // earlier queue.
            stable=0;lastObserved=null;
          }
        }else {stable=0;lastObserved=null;}
        await Task.Delay(500);
      }
      log?.Invoke("Windows did not retain a POS80/KP307 printer queue on "+expectedPort+" after vendor installation.");
      return null;
    }
    /// <summary>
    /// Exit code 0 when any queue matching the vendor name patterns sits on a port whose name does
    /// not start with IP_. Ports from CreateTcpPortAndPrinterAsync use that prefix, so they are
    /// left out.
    /// </summary>
    private static async Task<bool> IsUsbPrinterQueueInstalledAsync() {
      const string script="$p = Get-Printer -ErrorAction SilentlyContinue | Where-Object { $_.Name -match 'MELRETIX-307|POS.?80|KP307' -and $_.PortName -notmatch '^IP_' } | Select-Object -First 1; if ($p) { exit 0 } else { exit 1 }";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false};
      using var p=Process.Start(psi); if(p is null)return false;
      await p.WaitForExitAsync(); return p.ExitCode==0;
    }
    /// <summary>
    /// Posts a close request to each top-level window whose title contains the installer title or
    /// is exactly OK; posting returns at once without waiting for the window to close.
    /// </summary>
    private static void TryClosePos80Windows() {
      foreach(var h in GetAllTopLevelWindows()) {
        var title=GetText(h);
        if(title.Contains("POS80 Printer Driver Install",StringComparison.OrdinalIgnoreCase)||title.Equals("OK",StringComparison.OrdinalIgnoreCase))
          PostMessage(h,WM_CLOSE,0,0);
      }
    }
    /// <summary>
    /// Collects the handles of all top-level windows, visible or hidden, which is why hidden wizard
    /// pages are still found by title.
    /// </summary>
    private static List<nint> GetAllTopLevelWindows() {
      var result=new List<nint>();
      EnumWindows((h,_)=>{result.Add(h);return true;},0);
      return result;
    }
    /// <summary>
    /// Keeps only the top-level windows whose owning process id equals the given one.
    /// </summary>
    private static List<nint> GetProcessWindows(int processId) {
      var result=new List<nint>();
      EnumWindows((h,_)=>{GetWindowThreadProcessId(h,out uint pid);if((int)pid==processId)result.Add(h);return true;},0);
      return result;
    }
    /// <summary>
    /// Returns the name of the queue accepted within 75 seconds; otherwise it closes the wizard,
    /// kills the installer's process tree and throws. The window automation runs in a separate task
    /// that is not awaited, while this method checks the spooler once per second.
    /// </summary>
    internal static async Task<string> RunBluetoothInstallerAsync(string comPort,Action<string>? log=null,Action<string>? progress=null) {
      string installer=ExtractStableBluetoothInstaller();
      // The spooler may store a serial port with a trailing colon, so both forms are searched.
      string spoolerPort=ToWindowsSerialPortName(comPort);
      progress?.Invoke("Bluetooth port found: "+comPort+". Starting POS80 printer driver setup…");
      // Two snapshots are taken before launch, one of queues already on the port and one of queues
      // already using the vendor driver, so that only newly added queues count.
      var before=await GetPrinterNamesOnPortAsync(comPort);
      var beforeVendorQueues=await GetPos80PrinterNamesAsync();
      var psi=new ProcessStartInfo(installer){UseShellExecute=true};
      using var process=Process.Start(psi)??throw new InvalidOperationException("Unable to start POS80 printer driver installer.");
      log?.Invoke($"Running POS80 vendor installer for Bluetooth serial port {comPort} (Windows spooler port {spoolerPort}).");
      progress?.Invoke("Installing POS80 printer on "+comPort+"…");
      // This task is not awaited. It ends at its own three-minute deadline or when the success
      // dialog appears, and any exception it raises is not observed here.
      _=Task.Run(()=>AutoSerialInstallerAsync(comPort,log));
      // Each second the checks run in this order: a new queue on the port, then a new queue with
      // the vendor driver on any port, then an existing valid queue on the port.
      var until=DateTime.UtcNow.AddSeconds(75);
      while(DateTime.UtcNow<until) {
        await Task.Delay(1000);
        var created=(await GetPrinterNamesOnPortAsync(comPort)).FirstOrDefault(x=>!before.Contains(x,StringComparer.OrdinalIgnoreCase));
        // Some POS80 Bluetooth installs create a valid spooler queue but do not keep PortName=COMn.
        // Accept only if the queue exists and uses the POS80 driver.
        if(string.IsNullOrWhiteSpace(created)){
          created=(await GetPos80PrinterNamesAsync()).FirstOrDefault(x=>!beforeVendorQueues.Contains(x,StringComparer.OrdinalIgnoreCase));
          if(!string.IsNullOrWhiteSpace(created))log?.Invoke($"POS80 created queue '{created}'. Its Windows port will now be forced to {spoolerPort}.");
        }
        if(!string.IsNullOrWhiteSpace(created)) {
          progress?.Invoke("POS80 printer created on "+comPort+". Verifying Windows queue…");
          TryClosePos80Windows();
          return created;
        }
        var fallback=await GetValidPos80QueueOnPortAsync(comPort);
        // An existing queue is accepted only after the installer has exited or once 20 seconds
        // have passed, since until minus 55 seconds is the start plus 20. A check at 21 seconds
        // that finds a valid queue returns it.
        if(!string.IsNullOrWhiteSpace(fallback) && (process.HasExited||DateTime.UtcNow>until.AddSeconds(-55))) {
          progress?.Invoke("POS80 printer verified on "+comPort+". Finalizing MELRETIX-307…");
          TryClosePos80Windows(); return fallback;
        }
      }
      TryClosePos80Windows();
      // Killing the whole tree also stops any child processes of the installer; any exception from
      // the kill is ignored.
      try{if(!process.HasExited)process.Kill(entireProcessTree:true);}catch{}
      throw new InvalidOperationException("POS80Setup did not create a working Bluetooth printer queue on "+comPort+". Setup stopped instead of creating a generic Windows queue.");
    }
    /// <summary>
    /// Returns the first queue on the port, in either form, whose driver matches the vendor
    /// patterns; it returns an empty string when there is none or PowerShell fails.
    /// </summary>
    private static async Task<string> GetValidPos80QueueOnPortAsync(string comPort) {
      // Single quotes are doubled because the values go inside PowerShell single-quoted literals,
      // where doubling is the only escape.
      string port=comPort.Replace("'","''"), spoolerPort=ToWindowsSerialPortName(comPort).Replace("'","''");
      string script=$"$q=Get-Printer -ErrorAction SilentlyContinue | Where-Object {{ ($_.PortName -eq '{port}' -or $_.PortName -eq '{spoolerPort}') -and $_.DriverName -match 'POS80ENG|POS.?80' }} | Select-Object -First 1; if($q){{[Console]::Out.Write($q.Name)}}";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true};
      using var p=Process.Start(psi); if(p is null)return ""; string n=(await p.StandardOutput.ReadToEndAsync()).Trim();await p.WaitForExitAsync(); return p.ExitCode==0?n:"";
    }
    /// <summary>
    /// Falls back to an already extracted copy under the temp folder when extraction fails with an
    /// I/O or access error; if no copy exists, the original exception is rethrown.
    /// </summary>
    private static string ExtractStableBluetoothInstaller() {
      try{return BundledResources.Extract("POS80Setup.exe","POS80Setup.exe");}
      catch(IOException) {
        string stable=Path.Combine(Path.GetTempPath(),"DALDEVEX","MELRETIX307","POS80Setup.exe");
        if(File.Exists(stable))return stable;throw;
      } catch(UnauthorizedAccessException) {
        string stable=Path.Combine(Path.GetTempPath(),"DALDEVEX","MELRETIX307","POS80Setup.exe");
        if(File.Exists(stable))return stable;throw;
      }
    }
    /// <summary>
    /// Returns the first driver name matching the vendor patterns, or an empty string when there is
    /// none or PowerShell fails.
    /// </summary>
    private static async Task<string> GetCompatibleDriverNameAsync() {
      const string script="$d=Get-PrinterDriver -ErrorAction SilentlyContinue | Where-Object { $_.Name -match 'POS80ENG|POS.?80' } | Select-Object -First 1; if($d){[Console]::Out.Write($d.Name)}";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true};
      using var p=Process.Start(psi); if(p is null)return ""; string n=(await p.StandardOutput.ReadToEndAsync()).Trim(); await p.WaitForExitAsync(); return p.ExitCode==0?n:"";
    }
    /// <summary>
    /// Matches queues either by driver name or by a queue name that starts with the vendor's
    /// default printer name, and returns one trimmed name per line.
    /// </summary>
    private static async Task<List<string>> GetPos80PrinterNamesAsync() {
      const string script="Get-Printer -ErrorAction SilentlyContinue | Where-Object { $_.DriverName -match 'POS80ENG|POS.?80' -or $_.Name -match '^POS.?80 Printer' } | ForEach-Object {[Console]::Out.WriteLine($_.Name)}";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true};
      using var p=Process.Start(psi); if(p is null)return [];
      string o=await p.StandardOutput.ReadToEndAsync();await p.WaitForExitAsync();
      return o.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).ToList();
    }
    /// <summary>
    /// Returns the names of all queues on the port in its plain or colon form, for example COM5 and
    /// COM5:.
    /// </summary>
    private static async Task<List<string>> GetPrinterNamesOnPortAsync(string port) {
      string p=port.Replace("'","''"); string spoolerPort=ToWindowsSerialPortName(port).Replace("'","''");
      string script=$"Get-Printer -ErrorAction SilentlyContinue | Where-Object {{$_.PortName -eq '{p}' -or $_.PortName -eq '{spoolerPort}'}} | ForEach-Object {{[Console]::Out.WriteLine($_.Name)}}";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true};
      using var proc=Process.Start(psi); if(proc is null)return [];
      string o=await proc.StandardOutput.ReadToEndAsync(); await proc.WaitForExitAsync();
      return o.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).ToList();
    }
    /// <summary>
    /// Creates a queue on the serial port with the given driver, adding the port first if Windows
    /// lacks it, and returns the generated queue name. A nonzero exit code throws with PowerShell's
    /// error text.
    /// </summary>
    private static async Task<string> CreateBluetoothQueueAsync(string comPort,string driverName,Action<string>? log) {
      // The name is a fixed prefix plus the first eight hex digits of a new GUID, so repeated runs
      // do not collide on a name.
      string temp="KP307 Bluetooth "+Guid.NewGuid().ToString("N")[..8];
      string port=ToWindowsSerialPortName(comPort).Replace("'","''"), drv=driverName.Replace("'","''"), tempEsc=temp.Replace("'","''");
      string script=$"if(-not (Get-PrinterPort -Name '{port}' -ErrorAction SilentlyContinue)){{Add-PrinterPort -Name '{port}' -ErrorAction SilentlyContinue}}; Add-Printer -Name '{tempEsc}' -DriverName '{drv}' -PortName '{port}' -ErrorAction Stop";
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false,RedirectStandardError=true};
      using var p=Process.Start(psi)??throw new InvalidOperationException("Unable to create Bluetooth printer queue.");
      string err=await p.StandardError.ReadToEndAsync();await p.WaitForExitAsync();
      if(p.ExitCode!=0)throw new InvalidOperationException(string.IsNullOrWhiteSpace(err)?"Unable to create Bluetooth printer queue.":err.Trim());
      log?.Invoke("Bluetooth printer queue created on "+comPort+"."); return temp;
    }
    /// <summary>
    /// Appends a colon to names that start with COM and lack one: "COM5" and " com3 " become
    /// "COM5:" and "com3:", while "COM5:" and non-COM names come back trimmed but otherwise
    /// unchanged.
    /// </summary>
    private static string ToWindowsSerialPortName(string port){
      string trimmed=port.Trim();
      return trimmed.StartsWith("COM",StringComparison.OrdinalIgnoreCase)&&!trimmed.EndsWith(":",StringComparison.Ordinal)?trimmed+":":trimmed;
    }
    /// <summary>
    /// Steps the wizard through choosing Serial, Next, picking the COM port in a combo box and
    /// Finish, for up to three minutes. It returns early when the success dialog appears, and only
    /// logs on timeout.
    /// </summary>
    private static async Task AutoSerialInstallerAsync(string comPort,Action<string>? log) {
      var until=DateTime.UtcNow.AddMinutes(3);
      bool serialSelected=false,comPortSelected=false;
      DateTime lastNext=DateTime.MinValue;
      while(DateTime.UtcNow<until) {
        foreach(var h in GetAllTopLevelWindows()) {
          var title=GetText(h);
          var controls=GetDescendants(h);
          if(title.Equals("OK",StringComparison.OrdinalIgnoreCase)||controls.Any(c=>c.Text.Contains("Add Printer Successful",StringComparison.OrdinalIgnoreCase))) {
            BringToFront(h);
            var ok=controls.FirstOrDefault(c=>c.Text.Equals("OK",StringComparison.OrdinalIgnoreCase));
            if(ok.Handle!=0)SendMessage(ok.Handle,BM_CLICK,0,0);
            else PostMessage(h,WM_CLOSE,0,0);
            log?.Invoke("POS80 vendor installer reports Bluetooth printer added successfully.");
            await Task.Delay(500);
            return;
          } else if(title.Contains("POS80 Printer Driver Install",StringComparison.OrdinalIgnoreCase)) {
            BringToFront(h);
            controls=GetDescendants(h);
            // Any of these texts marks the connection-type page, which is handled once; continue
            // moves on to the next top-level window, so Next is pressed on a later pass.
            if(controls.Any(c=>c.Text.Contains("Cable network",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("use USB cable",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("Serial",StringComparison.OrdinalIgnoreCase))&&!serialSelected) {
              var serial=controls.FirstOrDefault(c=>c.Text.StartsWith("Serial",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("Serial port",StringComparison.OrdinalIgnoreCase));
              if(serial.Handle!=0)SendMessage(serial.Handle,BM_CLICK,0,0);
              else ClickRelative(h,110,229);  // MELRETIX-307 Serial row, based on the vendor UI
              serialSelected=true;
              await Task.Delay(250);
              continue;
            }
            // After Serial is chosen, Next is pressed at most every 1.5 seconds, and each pass
            // that presses it skips the combo-box step below.
            if(serialSelected&&(DateTime.UtcNow-lastNext).TotalMilliseconds>=1500) {
              controls=GetDescendants(h);
              var next=FindNextButton(controls);
              if(next.Handle!=0)SendMessage(next.Handle,BM_CLICK,0,0);
              else ClickRelativeBottomRight(h,110,55); // vendor UI Next button
              lastNext=DateTime.UtcNow;
              log?.Invoke("Selected Serial/Bluetooth in POS80 installer and clicked Next.");
              await Task.Delay(500);
              continue;
            }
            // The first combo box that has an item containing the port name gets that item
            // selected; its handle shows that the port page has been reached.
            IntPtr combo=IntPtr.Zero;
            foreach(var c in controls.Where(c=>c.ClassName.Contains("ComboBox",StringComparison.OrdinalIgnoreCase))) {
              if(SelectComboText(c.Handle,comPort)){combo=c.Handle;break;}
            }
            if(combo!=IntPtr.Zero) {
              if(!comPortSelected){
                comPortSelected=true;
                log?.Invoke($"Selected Bluetooth port {comPort} in POS80 driver installer.");
                await Task.Delay(250);
              }
              // Finish shares the 1.5 second throttle with the Next clicks above through lastNext.
              if((DateTime.UtcNow-lastNext).TotalMilliseconds>=1500) {
                controls=GetDescendants(h);
                var finish=FindNextButton(controls);
                if(finish.Handle!=0)SendMessage(finish.Handle,BM_CLICK,0,0);
                else ClickRelativeBottomRight(h,110,55); // vendor UI Finish button
                lastNext=DateTime.UtcNow;
                log?.Invoke($"Continuing POS80 installation on {comPort}…");
                await Task.Delay(600);
              }
            } else if(serialSelected) {
              // Once Serial has been selected, pages that are neither the port page nor the type
              // page are hidden.
              ShowWindow(h,SW_HIDE); // keep only the vendor COM-port/installation page behind the app
            }
          }
        }
        // A second scan that only picks the pause length: a shorter pause while a wizard or OK
        // window exists, a longer one while waiting for one to appear.
        bool vendorWizardWasSeen=false;
        foreach(var h in GetAllTopLevelWindows()) {
          string t=GetText(h);
          if(t.Equals("OK",StringComparison.OrdinalIgnoreCase)||t.Contains("POS80 Printer Driver Install",StringComparison.OrdinalIgnoreCase))vendorWizardWasSeen=true;
        }
        await Task.Delay(vendorWizardWasSeen?250:400);
      }
      log?.Invoke($"POS80 Bluetooth wizard automation timed out while waiting for installation on {comPort}.");
    }
    /// <summary>
    /// Reads the selected item's text; with no selection, a length outside 0 to 128, or any
    /// exception, it returns the control's own window text instead.
    /// </summary>
    private static string? GetComboSelectedText(nint combo) {
      try{int selected=(int)SendMessage(combo,CB_GETCURSEL,0,0);if(selected<0)return GetText(combo);int len=(int)SendMessage(combo,CB_GETLBTEXTLEN,selected,0);if(len<0||len>128)return GetText(combo);var b=new System.Text.StringBuilder(len+2);SendMessage(combo,CB_GETLBTEXT,selected,b);return b.ToString().Trim();}catch{return GetText(combo);}
    }
    /// <summary>
    /// True for USB followed only by digits after trimming: "USB001" and "usb 3" pass, while "USB"
    /// and "USB Port" fail.
    /// </summary>
    private static bool IsUsbPortName(string? value) => !string.IsNullOrWhiteSpace(value)&&value.StartsWith("USB",StringComparison.OrdinalIgnoreCase)&&value[3..].Trim() is {Length:>0} rest&&rest.All(char.IsDigit);
    /// <summary>
    /// Selects the first item, in list order, whose text contains the wanted string without regard
    /// to case; items longer than 256 characters are skipped.
    /// </summary>
    private static bool SelectComboText(IntPtr combo,string wanted) {
      int count=(int)SendMessage(combo,CB_GETCOUNT,0,0);
      for(int i=0;i<count;i++) {
        int len=(int)SendMessage(combo,CB_GETLBTEXTLEN,i,0); if(len<0||len>256)continue;
        var text=new System.Text.StringBuilder(len+2);
        SendMessage(combo,CB_GETLBTEXT,i,text);
        if(text.ToString().Contains(wanted,StringComparison.OrdinalIgnoreCase)) {
          SendMessage(combo,CB_SETCURSEL,i,0);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A forward-only stage machine: it clicks the cable-network option and Next, then sets the
    /// printer address with the first method that fits the page. It ends at Done or after three
    /// minutes.
    /// </summary>
    private static async Task AutoFillNetworkInstallerAsync(Process process,string ip,Action<string>? log,bool detachedWizard=false) {
      var until=DateTime.UtcNow.AddMinutes(3);var stage=InstallerStage.SelectCableNetwork;DateTime lastAction=DateTime.MinValue;
      DateTime stageStarted=DateTime.UtcNow;
      // Without detachedWizard, the loop also ends when the started process exits.
      while((detachedWizard||!process.HasExited)&&DateTime.UtcNow<until&&stage!=InstallerStage.Done) {
        if(!process.HasExited)process.Refresh();
        // Tries the process's main window first, then any top-level window with the installer
        // title; if neither is found, it waits 300 ms and looks again.
        IntPtr root=FindInstallerWindow(process);
        if(root==IntPtr.Zero){await Task.Delay(300);continue;}
        var controls=GetDescendants(root);

        if(stage==InstallerStage.SelectCableNetwork) {
          var cable=controls.FirstOrDefault(c=>c.Text.Contains("Cable network",StringComparison.OrdinalIgnoreCase));
          if(cable.Handle!=0) {
            SendMessage(cable.Handle,BM_CLICK,0,0);
            log?.Invoke("Automatically selected Cable Network in POS80 driver installer.");
            await Task.Delay(400);
            controls=GetDescendants(root);
            var next=FindNextButton(controls);
            if(next.Handle!=0) {
              SendMessage(next.Handle,BM_CLICK,0,0);
              log?.Invoke("Automatically clicked Next after Cable Network selection.");
              stage=InstallerStage.EnterIp;stageStarted=DateTime.UtcNow;lastAction=DateTime.UtcNow;
              await Task.Delay(700);
            }
          } else if((DateTime.UtcNow-stageStarted).TotalSeconds>2) {
            BringToFront(root);ClickRelative(root,62,78);
            await Task.Delay(300);
            ClickRelative(root,371,280);
            log?.Invoke("Selected Cable Network using POS80 custom-UI fallback and clicked Next.");
            stage=InstallerStage.EnterIp;stageStarted=DateTime.UtcNow;lastAction=DateTime.UtcNow;
            await Task.Delay(800);
          }
        } else if(stage==InstallerStage.EnterIp) {
          // At least 500 ms must pass after the stage change before any input is attempted.
          if((DateTime.UtcNow-lastAction).TotalMilliseconds<500){await Task.Delay(250);continue;}
          controls=GetDescendants(root);
          // SysIPAddress32 is the common IP address control, whose four fields can all be set with
          // one message.
          var native=controls.FirstOrDefault(c=>c.ClassName.Equals("SysIPAddress32",StringComparison.OrdinalIgnoreCase));
          if(native.Handle!=0){
            byte[] parts=ip.Split('.').Select(byte.Parse).ToArray();
            uint packed=(uint)(parts[0]<<24|parts[1]<<16|parts[2]<<8|parts[3]);
            SendMessage(native.Handle,IPM_CLEARADDRESS,0,0);
            SendMessage(native.Handle,IPM_SETADDRESS,0,(nint)packed);
            log?.Invoke("Set POS80 native IP control atomically to "+ip+".");await Task.Delay(350);
            controls=GetDescendants(root);
            var nativeNext=FindNextButton(controls);
            if(nativeNext.Handle!=0){SendMessage(nativeNext.Handle,BM_CLICK,0,0);log?.Invoke("Automatically clicked Next with confirmed printer IP "+ip+".");stage=InstallerStage.Done;await Task.Delay(350);continue;}
          }
          // Used when there is no IP control, or when its Next button was not found.
          var txt=controls.Where(c=>c.ClassName.Equals("Edit",StringComparison.OrdinalIgnoreCase)).ToList();
          // If the POS80 installer has already split the address into four
          // boxes, set those directly instead of entering the full IP into
          // octet 1 and creating values such as "192.168.10.65.168.10.65".
          string[] ipOctets=ip.Split('.');
          if(ipOctets.Length!=4||ipOctets.Any(x=>!byte.TryParse(x,out _)))
            throw new InvalidOperationException($"Invalid confirmed printer IPv4 address: {ip}");

          // Puts the Edit boxes in screen order, top to bottom and then left to right, so the
          // first four map to the four octets; boxes whose rectangle cannot be read are dropped.
          var edits=txt
            .Select(e=>new{Ctrl=e,Rect=TryGetRect(e.Handle)})
            .Where(x=>x.Rect is not null)
            .OrderBy(x=>x.Rect!.Value.Top)
            .ThenBy(x=>x.Rect!.Value.Left)
            .Select(x=>x.Ctrl)
            .ToList();

          // More than four boxes are allowed, but only the first four in visual order are used.
          if(edits.Count>=4) {
            // Use the four detected EDIT boxes in visual order.
            var ipEdits=edits.Take(4).ToArray();
            for(int i=0;i<4;i++)
              SendMessage(ipEdits[i].Handle,WM_SETTEXT,0,ipOctets[i]);

            await Task.Delay(250);

            // If the four boxes do not read back the expected address,
            // retry by typing the octets with the keyboard.
            var readback=string.Join(".",ipEdits.Select(e=>GetText(e.Handle)));
            // The readback joins the four texts with dots and compares them ordinally, so any
            // difference, even in formatting, triggers the keyboard retry.
            if(!readback.Equals(ip,StringComparison.Ordinal)) {
              log?.Invoke($"POS80 IP verification failed ({readback}); retrying with keyboard octet entry.");
              FillSegmentedIpByKeyboard(root,ip,log);
            } else {
              log?.Invoke($"Verified POS80 installer IP: {readback}");
            }

            await Task.Delay(300);
            controls=GetDescendants(root);
            var next=FindNextButton(controls);
            if(next.Handle!=0) {
              SendMessage(next.Handle,BM_CLICK,0,0);
              log?.Invoke($"Automatically clicked Next with confirmed printer IP {ip}.");
              stage=InstallerStage.Done;
            }
            await Task.Delay(350);
            continue;
          }

          // Alternate path: if the installer exposes a single IP EDIT, use it.
          if(txt.Count==1) {
            // Only a lone box that already holds an IPv4-looking text is taken as the address
            // field, and a readback mismatch throws rather than continuing.
            var only=txt[0];
            if(LooksLikeIp(only.Text)) {
              SendMessage(only.Handle,WM_SETTEXT,0,ip);
              await Task.Delay(250);
              string readback=GetText(only.Handle);
              if(!readback.Equals(ip,StringComparison.Ordinal))
                throw new InvalidOperationException($"POS80 installer IP verification failed. Expected {ip}, found {readback}.");
              log?.Invoke($"Verified POS80 installer IP: {readback}");

              controls=GetDescendants(root);
              var next=FindNextButton(controls);
              if(next.Handle!=0) {
                SendMessage(next.Handle,BM_CLICK,0,0);
                stage=InstallerStage.Done;
              }
              await Task.Delay(350);
              continue;
            }
          }

          // When none of the methods above has finished within two seconds of the stage starting,
          // it falls back to keyboard entry and a fixed-position click, and marks the stage Done
          // without checking.
          if((DateTime.UtcNow-stageStarted).TotalSeconds>2) {
            FillSegmentedIpByKeyboard(root,ip,log);
            await Task.Delay(350);
            ClickRelative(root,371,280); // POS80 MELRETIX-307 Cable Network "Add Printer" / Next button
            log?.Invoke($"Entered confirmed printer IP {ip} as 4 separate octets and clicked Next.");
            stage=InstallerStage.Done;
          }
        }

        await Task.Delay(350);
      }

      // This only logs; RunBundledInstallerAsync goes on to wait for the driver either way.
      if(stage!=InstallerStage.Done&&!process.HasExited)
        log?.Invoke("Driver automation timed out. Please complete the currently visible installer step manually.");
    }

    private static IntPtr FindInstallerWindow(Process process) {
      // Exceptions, such as reading a process that has already exited, are swallowed so the title
      // search still runs.
      try{if(!process.HasExited){process.Refresh();if(process.MainWindowHandle!=IntPtr.Zero)return process.MainWindowHandle;}}catch{}
      IntPtr found=IntPtr.Zero;
      // Returning false stops the enumeration at the first matching window in enumeration order.
      EnumWindows((h,_)=>{if(GetText(h).Contains("POS80 Printer Driver Install",StringComparison.OrdinalIgnoreCase)){found=h;return false;}return true;},0);
      return found;
    }
    /// <summary>
    /// Lists all child windows, nested ones included, with their text and class read at enumeration
    /// time.
    /// </summary>
    private static List<WinControl> GetDescendants(nint root) {
      var list=new List<WinControl>();
      EnumChildWindows(root,(h,_)=>{list.Add(new WinControl(h,GetText(h),GetClass(h)));return true;},0);
      return list;
    }
    private readonly record struct WinControl(nint Handle,string Text,string ClassName);
    private static string GetText(nint h) {
      int len=GetWindowTextLength(h);
      // The buffer holds at least 256 characters, or the reported length plus one for the
      // terminator.
      var sb=new System.Text.StringBuilder(Math.Max(256,len+1));
      GetWindowText(h,sb,sb.Capacity);
      return sb.ToString().Trim();
    }
    private static string GetClass(nint h) {
      var sb=new System.Text.StringBuilder(256);GetClassName(h,sb,sb.Capacity);return sb.ToString();
    }
    private static bool ContainsAny(string s,params string[] values)=>values.Any(v=>s.Contains(v,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Any text containing Next qualifies unless it also contains Previous; the first match in
    /// enumeration order is returned, and the default value with handle 0 means none was found.
    /// </summary>
    private static WinControl FindNextButton(List<WinControl> controls)=>controls.FirstOrDefault(c=>(c.Text.Equals("Next",StringComparison.OrdinalIgnoreCase)||c.Text.Equals("Next >",StringComparison.OrdinalIgnoreCase)||c.Text.Contains("Next",StringComparison.OrdinalIgnoreCase))&&!c.Text.Contains("Previous",StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Only IPv4 addresses pass; IPv6 text returns false.
    /// </summary>
    private static bool LooksLikeIp(string s)=>IPAddress.TryParse(s.Trim(),out var a)&&a.AddressFamily==AddressFamily.InterNetwork;
    /// <summary>
    /// Shows and raises the window, then blocks the calling thread for 100 ms so it can take focus
    /// before any input is sent.
    /// </summary>
    private static void BringToFront(nint h){ShowWindow(h,9);SetForegroundWindow(h);Thread.Sleep(100);}
    private static RECT? TryGetRect(nint h) {
      // Returns null when GetWindowRect fails.
      return GetWindowRect(h,out var r)?r:null;
    }
    /// <summary>
    /// Types the octets into a segmented address field: it clicks the first field, then for each
    /// octet selects the field's contents, types the value and tabs to the next field. The address
    /// is validated first, and an invalid one throws.
    /// </summary>
    private static void FillSegmentedIpByKeyboard(nint root,string ip,Action<string>? log) {
      string[] octets=ip.Split('.');
      if(octets.Length!=4||octets.Any(x=>!byte.TryParse(x,out _)))
        throw new InvalidOperationException($"Invalid confirmed printer IPv4 address: {ip}");

      BringToFront(root);

      // Click the first octet field. In this native control, Tab then moves to
      // the next dotted-address component. Ctrl+A replaces the selected
      // component only; it must never select the entire form.
      ClickRelative(root,112,113);
      // The pauses let the field take focus and finish each step before the next keys are sent.
      Thread.Sleep(150);

      for(int i=0;i<4;i++) {
        SendKeys.SendWait("^a");
        SendKeys.SendWait(octets[i]);
        Thread.Sleep(100);
        if(i<3) {
          SendKeys.SendWait("{TAB}");
          Thread.Sleep(100);
        }
      }

      log?.Invoke($"Entered POS80 IP octets: {octets[0]} | {octets[1]} | {octets[2]} | {octets[3]}");
    }
    /// <summary>
    /// Moves the real cursor to the offset from the window's top-left corner and issues two mouse
    /// events there; it does nothing if the rectangle cannot be read.
    /// </summary>
    private static void ClickRelative(nint h,int x,int y) {
      if(!GetWindowRect(h,out var r))return;
      SetCursorPos(r.Left+x,r.Top+y); mouse_event(0x0002,0,0,0,0); mouse_event(0x0004,0,0,0,0);
    }
    private static void ClickRelativeBottomRight(nint h,int fromRight,int fromBottom) {
      if(!GetWindowRect(h,out var r))return;
      // The click point stays at least 10 pixels inside the left and top edges. A window spanning
      // 100 to 500 across and 100 to 400 down, with offsets 110 and 55, is clicked at 390, 345.
      int x=Math.Max(r.Left+10,r.Right-fromRight), y=Math.Max(r.Top+10,r.Bottom-fromBottom);
      BringToFront(h); SetCursorPos(x,y); mouse_event(0x0002,0,0,0,0); mouse_event(0x0004,0,0,0,0);
    }
    /// <summary>
    /// Polls once a second, for up to 90 seconds, for a driver matching the vendor patterns, and
    /// throws if none appears.
    /// </summary>
    private static async Task WaitForNetworkDriverAsync(Action<string>? log) {
      var until=DateTime.UtcNow.AddSeconds(90);
      while(DateTime.UtcNow<until) {
        const string script="$d = Get-PrinterDriver -ErrorAction SilentlyContinue | Where-Object { $_.Name -match 'POS80ENG|POS.?80' } | Select-Object -First 1; if ($d) { exit 0 } else { exit 1 }";
        var psi=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -Command "+Quote(script)){CreateNoWindow=true,UseShellExecute=false};
        using var check=Process.Start(psi);
        if(check is not null) {
          await check.WaitForExitAsync();
          if(check.ExitCode==0) {log?.Invoke("POS80 network printer driver is available in Windows.");return;}
        }
        await Task.Delay(1000);
      }
      throw new InvalidOperationException("POS80 driver installation did not finish. Please keep the driver installer open and try again.");
    }
    /// <summary>
    /// Creates or reuses a TCP port named IP_ plus the address, on port 9100. It then creates the
    /// named queue with the first matching driver, or moves an existing queue of that name onto the
    /// port, and checks the result; any PowerShell failure throws with its error text.
    /// </summary>
    internal static async Task CreateTcpPortAndPrinterAsync(string ip,string printerName="KP307 WiFi") {
      string safeIp=ip.Replace("'","''");
      string safeName=printerName.Replace("'","''");
      // Setting the error preference to Stop turns cmdlet errors into terminating errors, so the
      // script exits nonzero and the caller throws. Quote later turns each line break into a
      // statement separator.
      string script=
$"$ErrorActionPreference='Stop'\n$port='IP_{safeIp}'\nif (-not (Get-PrinterPort -Name $port -ErrorAction SilentlyContinue)) {{ Add-PrinterPort -Name $port -PrinterHostAddress '{safeIp}' -PortNumber 9100 }}\n$driver = Get-PrinterDriver | Where-Object {{ $_.Name -match 'POS80ENG|POS.?80' }} | Select-Object -First 1\nif (-not $driver) {{ throw 'Driver installed, but Windows driver name could not be detected.' }}\n\n<# Create one dedicated queue for THIS physical printer only. Never move an\n existing Billing/KOT/Bar printer to the new printer's IP address. #>\n$existing = Get-Printer -Name '{safeName}' -ErrorAction SilentlyContinue\nif (-not $existing) {{\n    Add-Printer -Name '{safeName}' -DriverName $driver.Name -PortName $port\n}} else {{\n    Set-Printer -Name '{safeName}' -PortName $port\n}}\n\n$verify = Get-Printer -Name '{safeName}' -ErrorAction SilentlyContinue\nif (-not $verify) {{ throw 'Windows printer queue was not created.' }}\nif ($verify.PortName -ne $port) {{ throw ('Windows did not save the detected printer IP {safeIp}.') }}";
      var startInfo=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -Command "+Quote(script)) {CreateNoWindow=true,UseShellExecute=false,RedirectStandardError=true,RedirectStandardOutput=true};
      using var p=Process.Start(startInfo)??throw new InvalidOperationException("Could not start PowerShell.");
      string err=await p.StandardError.ReadToEndAsync();await p.WaitForExitAsync();
      if(p.ExitCode!=0)throw new InvalidOperationException(err.Trim());
    }
    /// <summary>
    /// Wraps the script as one double-quoted argument: inner double quotes get a backslash,
    /// carriage returns become spaces and line feeds become "; ", so a script of "a", a line feed
    /// and "b" is passed as "a; b" in quotes.
    /// </summary>
    private static string Quote(string text) => "\""+text.Replace("\"","\\\"").Replace("\r"," ").Replace("\n","; ")+"\"";
  }
}
