/*
 * Runs a Windows Forms setup wizard for a receipt printer. Each screen is built by calling Page(),
 * which stops the USB timers and empties the shared content panel, then adding controls to the
 * returned panel and putting that panel into content. After the window is shown, it asks
 * PowerShell which matching printer queues exist and, if any do, switches from the welcome screen
 * to a manager screen with one card per printer. A small text file of printer-name to setup-mode
 * pairs lets plain network queues be shown as LAN or Wi-Fi.
 */
using System.Diagnostics; using System.Drawing; using System.Drawing.Text; using System.Drawing.Printing; using System.Net.Sockets; using System.Net.NetworkInformation; using System.Runtime.InteropServices; using System.Reflection; using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Windows.Forms; using Microsoft.Win32;
namespace ValmeBex{internal sealed partial class MainForm:Form{readonly Color Accent=Color.FromArgb(244,119,35),Dark=Color.FromArgb(32,37,45),Muted=Color.FromArgb(105,113,125);readonly Panel content=new(){Dock=DockStyle.Fill,BackColor=Color.White};Label? setupProgressStatus;readonly Label footer=new(){Dock=DockStyle.Bottom,Height=34,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Color.FromArgb(135,140,150),Text="KP307 Easy Printer Setup  •  Windows 10 / 11"};readonly TextBox log=new(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Font=new Font("Consolas",9F),BackColor=Color.White};readonly ComboBox usb=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=440,Height=34};readonly TextBox ssid=new(){Width=440,Height=34},password=new(){Width=440,Height=34,UseSystemPasswordChar=true};readonly CheckBox staticIp=new(){Text="Use fixed IP (Advanced)",AutoSize=true};readonly TextBox ip=new(){Width=180},subnet=new(){Width=180},gateway=new(){Width=180};readonly ProgressBar progress=new(){Width=520,Height=14,Style=ProgressBarStyle.Marquee,MarqueeAnimationSpeed=25};NetworkSnapshot? network;SetupMode selectedMode=SetupMode.Wifi;Button? primaryAction;System.Windows.Forms.Timer? usbWatchTimer;
/// <summary>
/// Second timer, torn down together with usbWatchTimer in StopUsbWatch so that no tick keeps
/// running once a page is replaced.
/// </summary>
System.Windows.Forms.Timer? usbAnimationTimer;int usbAnimationStep;
/// <summary>
/// State for the setup flow in progress. The IP set compares names case-insensitively, so addresses
/// or names differing only in case count once.
/// </summary>
string? pendingPrinterPurpose;string? activePrinterName;string? wifiOriginalSsid;private readonly List<string> wifiCachedRouterSsids=new();string? wifiPrinterApSsid;string? wifiSavedRouterPassword;string? activeBluetoothComPort;private readonly HashSet<string> networkIpsBeforeCurrentSetup=new(StringComparer.OrdinalIgnoreCase);private string? wifiTargetApHint;
/// <summary>
/// DIGCF_PRESENT limits the SetupDi enumeration to devices that are attached now, and
/// DIGCF_ALLCLASSES lifts the filter to a single device class. The constructor builds a fixed-size
/// window, with the icon taken from the executable when that works and the default icon kept on any
/// failure.
/// </summary>
[DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid,string? Enumerator,IntPtr hwndParent,uint Flags);[DllImport("setupapi.dll",SetLastError=true)]static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet,uint MemberIndex,ref SP_DEVINFO_DATA DeviceInfoData);[DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet,ref SP_DEVINFO_DATA DeviceInfoData,StringBuilder DeviceInstanceId,int DeviceInstanceIdSize,out int RequiredSize);[DllImport("setupapi.dll",SetLastError=true)]static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);const uint DIGCF_PRESENT=0x2,DIGCF_ALLCLASSES=0x4;internal MainForm(){Text="KP307 Easy Printer Setup — v2.08";Width=940;Height=760;MinimumSize=new Size(860,700);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;Font=new Font("Segoe UI",10F);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
// Content is added before the footer, so the footer docks to the bottom edge and content fills the
// rest. The printer check is hooked to Shown rather than run here, so the welcome page is on
// screen while the query runs.
Controls.Add(content);Controls.Add(footer);ShowWelcome();Shown+=async(_,_)=>await CheckExistingPrinterOnStartupAsync();}
/// <summary>
/// Image.FromStream needs its stream to stay open for the image's lifetime, so the image is copied
/// into a new Bitmap before both are disposed. A missing resource or any load failure gives null,
/// and the PictureBox then stays empty.
/// </summary>
Image? LoadLogo(){try{using var s=BundledResources.Open("logo.png");if(s is null)return null;using var img=Image.FromStream(s);return new Bitmap(img);}catch{return null;}}
/// <summary>
/// Same copy-then-dispose pattern as LoadLogo, with the resource name formed as name plus ".png".
/// </summary>
Image? LoadCardIcon(string name){try{using var s=BundledResources.Open(name+".png");if(s is null)return null;using var img=Image.FromStream(s);return new Bitmap(img);}catch{return null;}}
Label Title(string text,float size=25)=>new(){Text=text,AutoSize=true,Font=new Font("Segoe UI Semibold",size),ForeColor=Dark,Margin=new Padding(0,8,0,4)};
Label Sub(string text)=>new(){Text=text,AutoSize=true,MaximumSize=new Size(720,0),Font=new Font("Segoe UI",11F),ForeColor=Muted,Margin=new Padding(0,4,0,16)};
Button OrangeButton(string text,int width=220)=>new(){Text=text,Width=width,Height=46,BackColor=Accent,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Font=new Font("Segoe UI Semibold",11F),FlatAppearance={BorderSize=0}};
Button LightButton(string text,int width=140)=>new(){Text=text,Width=width,Height=42,BackColor=Color.White,ForeColor=Dark,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,FlatAppearance={BorderColor=Color.FromArgb(215,218,224)}};
/// <summary>
/// Safe to call when neither timer exists, and it nulls both timers so that a later page can create
/// new ones.
/// </summary>
void StopUsbWatch(){usbWatchTimer?.Stop();usbWatchTimer?.Dispose();usbWatchTimer=null;usbAnimationTimer?.Stop();usbAnimationTimer?.Dispose();usbAnimationTimer=null;}
/// <summary>
/// Every screen goes through here, so leaving any screen stops the USB watch and animation. The
/// returned panel is not attached yet, and the caller must add it to content.
/// </summary>
FlowLayoutPanel Page(){StopUsbWatch();content.Controls.Clear();return new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(62,38,62,30),BackColor=Color.White};}
/// <summary>
/// The start button leads to ShowConnectionChoice, and the closing hint label gets extra top margin
/// to sit apart from the button.
/// </summary>
void ShowWelcome(){var page=Page();page.Controls.Add(new PictureBox{Width=150,Height=150,SizeMode=PictureBoxSizeMode.Zoom,Image=LoadLogo(),Margin=new Padding(0,15,0,15)});page.Controls.Add(Title("Welcome to KP307 Easy Setup",28));page.Controls.Add(Sub("Set up your printer in a few simple steps. We will guide you through the complete installation."));var start=OrangeButton("Start Setup  →",210);start.Click+=(_,_)=>ShowConnectionChoice();page.Controls.Add(start);page.Controls.Add(new Label{Text="Keep your printer switched ON before you begin.",AutoSize=true,ForeColor=Muted,Margin=new Padding(0,22,0,0)});content.Controls.Add(page);}

// Show the printer manager right away when printers are already installed.
private async Task CheckExistingPrinterOnStartupAsync(){
 // A short pause so the startup query does not begin in the same moment the window first appears.
 await Task.Delay(100);
 // The page shown before the query, here the welcome panel, is kept so the check below can tell
 // whether the user has since moved to another screen.
 var page=content.Controls.Cast<Control>().FirstOrDefault();
 var printers=await GetInstalledPrintersFastAsync();
 // The form may have been closed, or the user moved on to another page, while the query ran;
 // with no printers found the welcome page stays.
 if(!IsDisposed&&printers.Count>0&&content.Controls.Contains(page))ShowInstalledPrinters(printers);
}
/// <summary>
/// The quicker of the two queries: it filters only with Get-Printer, reads the default printer once
/// from Win32_Printer, and gives up after three seconds. Any failure or timeout returns an empty
/// list, which the startup check treats as having no printers.
/// </summary>
async Task<List<InstalledPrinter>> GetInstalledPrintersFastAsync(){
 var installed=new List<InstalledPrinter>();
 try{
  // Keeps queues named PSF-307 or KP-307, or with their suffix forms, that use a POS80 driver and
  // have a port. Each match is written as Name|Port|Type|Detail|IsDefault. USBn ports are typed
  // USB, COMn or COMn: ports are typed Bluetooth, and any other port is Network, with Detail set
  // to the port's host address when it has one.
  var script=@"
$ErrorActionPreference='SilentlyContinue'
$defaultName = (Get-CimInstance Win32_Printer -Filter 'Default=True' | Select-Object -First 1 -ExpandProperty Name)
Get-Printer | Where-Object {
    (($_.Name -eq 'PSF-307' -or $_.Name -like 'PSF-307 - *') -or ($_.Name -eq 'KP-307' -or $_.Name -like 'KP-307 *')) -and
    $_.DriverName -match 'POS80ENG|POS.?80' -and
    -not [string]::IsNullOrWhiteSpace($_.PortName)
} | ForEach-Object {
    $type='Network'; $detail=$_.PortName
    if($_.PortName -match '^USB[0-9]+$') { $type='USB' }
    elseif($_.PortName -match '^COM[0-9]+:?$') { $type='Bluetooth' }
    else {
        $pp=Get-PrinterPort -Name $_.PortName -ErrorAction SilentlyContinue
        if($pp -and $pp.PrinterHostAddress) { $detail=[string]$pp.PrinterHostAddress }
    }
    $isDefault = ($_.Name -eq $defaultName)
    [Console]::Out.WriteLine($_.Name+'|'+$_.PortName+'|'+$type+'|'+$detail+'|'+$isDefault)
}";
  // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces, so the
  // script's quotes and newlines need no escaping.
  var enc=Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
  var psi=new ProcessStartInfo("powershell.exe",
   $"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {enc}")
  {UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
  using var proc=Process.Start(psi); if(proc==null)return installed;
  // Reading stdout starts before the wait, so a full output pipe cannot stall the script while it
  // waits for exit.
  var outTask=proc.StandardOutput.ReadToEndAsync();
  var exitTask=proc.WaitForExitAsync();
  // On timeout the whole process tree is killed and an empty list returned, and any partial output
  // is dropped.
  if(await Task.WhenAny(exitTask,Task.Delay(3_000))!=exitTask){try{proc.Kill(true);}catch{}return installed;}
  // A line such as "PSF-307|USB001|USB|USB001|True" gives five fields. Lines with fewer fields are
  // skipped, and IsDefault is true only when the last field parses as true, as PowerShell's "True"
  // does.
  foreach(var line in (await outTask).Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){
   var p=line.Split('|'); if(p.Length<5)continue;
   installed.Add(new(p[0].Trim(),p[1].Trim(),p[2].Trim(),p[3].Trim(),bool.TryParse(p[4].Trim(),out var d)&&d));
  }
 }catch{}
 // Duplicate names are merged case-insensitively, keeping the first. A Network entry whose saved
 // mode is "Lan" becomes "LAN" and one saved as "Wifi" becomes "Wi-Fi". Any other saved value, or
 // none, leaves the entry as it is.
 var meta=LoadConnectionMetadata();
 return installed.DistinctBy(x=>x.Name,StringComparer.OrdinalIgnoreCase).Select(x=>x.ConnectionType=="Network"&&meta.TryGetValue(x.Name,out var saved)&&(saved=="Lan"||saved=="Wifi")?x with{ConnectionType=saved=="Lan"?"LAN":"Wi-Fi"}:x).ToList();
}

// Remember the selected connection mode, since LAN and Wi-Fi printers both
// show up as a plain network queue. This keeps the manager readable.
static string MetadataPath=>Path.Combine(Environment.GetFolderPath(
 Environment.SpecialFolder.LocalApplicationData),"DALDEVEX","PSF307","connections.txt");
/// <summary>
/// Each line is name|mode, split at the first '|'. Lines with no '|' or one at the start are
/// ignored, and a later line for the same name replaces an earlier one. A missing or unreadable
/// file gives an empty map.
/// </summary>
static Dictionary<string,string> LoadConnectionMetadata(){var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);try{if(File.Exists(MetadataPath))foreach(var line in File.ReadAllLines(MetadataPath)){var i=line.IndexOf('|');if(i>0)d[line[..i]]=line[(i+1)..];}}catch{}return d;}
/// <summary>
/// Reads the whole map, sets one entry and writes the file back. UsbWifi is stored as Wifi, so a
/// printer set up by either Wi-Fi path is later shown as "Wi-Fi". Errors are swallowed and the
/// label simply stays "Network".
/// </summary>
static void SaveConnectionMetadata(string printerName,SetupMode mode){try{var d=LoadConnectionMetadata();d[printerName]=(mode==SetupMode.UsbWifi?SetupMode.Wifi:mode).ToString();Directory.CreateDirectory(Path.GetDirectoryName(MetadataPath)!);File.WriteAllLines(MetadataPath,d.Select(x=>$"{x.Key}|{x.Value}"));}catch{}}
/// <summary>
/// Same read-modify-write as saving, so the other printers' entries are kept when one is removed.
/// </summary>
static void RemoveConnectionMetadata(string printerName){try{var d=LoadConnectionMetadata();d.Remove(printerName);Directory.CreateDirectory(Path.GetDirectoryName(MetadataPath)!);File.WriteAllLines(MetadataPath,d.Select(x=>$"{x.Key}|{x.Value}"));}catch{}}

/// <summary>
/// A stricter query, used after changes: each Get-Printer match must also appear in Win32_Printer
/// with a POS80 driver and the same port name. Non-USB and non-COM ports must exist as printer
/// ports. The default flag comes from Win32_Printer. There is no timeout here, unlike the fast
/// variant.
/// </summary>
async Task<List<InstalledPrinter>> GetInstalledPrintersAsync(){
 var installed=new List<InstalledPrinter>();
 try{
  // Only PSF-307 / KP-307 queues with a POS80 driver and a valid port are listed.
  var script=@"
$ErrorActionPreference='SilentlyContinue'
$gp = @(Get-Printer | Where-Object {
    (($_.Name -eq 'PSF-307' -or $_.Name -like 'PSF-307 - *') -or ($_.Name -eq 'KP-307' -or $_.Name -like 'KP-307 *')) -and
    $_.DriverName -match 'POS80ENG|POS.?80'
})
$cim = @(Get-CimInstance Win32_Printer)
foreach($p in $gp) {
    $w = $cim | Where-Object { $_.Name -eq $p.Name } | Select-Object -First 1
    if(-not $w) { continue }
    if([string]::IsNullOrWhiteSpace($p.PortName)) { continue }
    if([string]::IsNullOrWhiteSpace($w.DriverName)) { continue }
    if($w.DriverName -notmatch 'POS80ENG|POS.?80') { continue }
    if($w.PortName -ne $p.PortName) { continue }

    $portOk = $false
    if($p.PortName -match '^USB[0-9]+$' -or $p.PortName -match '^COM[0-9]+:?$') {
        $portOk = $true
    } else {
        $pp = Get-PrinterPort -Name $p.PortName
        if($pp) { $portOk = $true }
    }
    if($portOk) {
        $type = 'Network'; $detail = $p.PortName
        if($p.PortName -match '^USB[0-9]+$') { $type='USB' }
        elseif($p.PortName -match '^COM[0-9]+:?$') { $type='Bluetooth' }
        else {
            $pp = Get-PrinterPort -Name $p.PortName -ErrorAction SilentlyContinue
            if($pp -and $pp.PrinterHostAddress) { $detail = [string]$pp.PrinterHostAddress }
        }
        $isDefault = [bool]$w.Default
        [Console]::Out.WriteLine($p.Name + '|' + $p.PortName + '|' + $type + '|' + $detail + '|' + $isDefault)
    }
}";
  var encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
  var psi=new ProcessStartInfo("powershell.exe",
   $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}")
  {UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
  using var proc=Process.Start(psi);
  if(proc==null)return installed;
  var output=await proc.StandardOutput.ReadToEndAsync();
  await proc.WaitForExitAsync();
  // A nonzero exit code throws away every line already read and gives an empty list.
  if(proc.ExitCode!=0)return installed;
  foreach(var line in output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){
   var p=line.Split('|'); if(p.Length<5)continue;
   var name=p[0].Trim(); var port=p[1].Trim(); var type=p[2].Trim(); var detail=p[3].Trim();
   bool isDefault=bool.TryParse(p[4].Trim(),out var d)&&d;
   installed.Add(new(name,port,type,detail,isDefault));
  }
 }catch{}
 var meta=LoadConnectionMetadata();
 // Same merge and LAN/Wi-Fi relabelling as the fast query, so both give results in the same shape.
 return installed.DistinctBy(x=>x.Name,StringComparer.OrdinalIgnoreCase)
  .Select(x=>x.ConnectionType=="Network"&&meta.TryGetValue(x.Name,out var saved)&&(saved=="Lan"||saved=="Wifi")
   ? x with{ConnectionType=saved=="Lan"?"LAN":"Wi-Fi"} : x)
  .ToList();
}

/// <summary>
/// True only when .NET accepts the name as a valid printer and it also appears in the installed
/// printer list by case-insensitive match. A blank name or any exception gives false.
/// </summary>
static bool IsLivePrinterQueue(string printerName){
 if(string.IsNullOrWhiteSpace(printerName))return false;
 try{
  using var doc=new PrintDocument();
  doc.PrinterSettings.PrinterName=printerName;
  if(!doc.PrinterSettings.IsValid)return false;
  foreach(string p in PrinterSettings.InstalledPrinters)
   if(p.Equals(printerName,StringComparison.OrdinalIgnoreCase))return true;
 }catch{}
 return false;
}

/// <summary>
/// Rebuilds the manager screen from the list given. Each card's buttons capture their own printer
/// record, so an action applies to that card's queue as it was when the list was read.
/// </summary>
void ShowInstalledPrinters(List<InstalledPrinter> printers){
 var page=Page();
 page.Controls.Add(Title("PSF-307 Printer Manager",27));
 // Pluralises the count, for example "1 printer connected" but "2 printers connected".
 page.Controls.Add(Sub($"{printers.Count} printer{(printers.Count==1?"":"s")} connected. View port/IP, print queue, repair, or uninstall each printer."));
 foreach(var printer in printers){
  var card=new Panel{Width=760,Height=245,BackColor=Color.FromArgb(249,250,252),Margin=new Padding(0,0,0,12)};
  var name=new Label{Text="✓  "+printer.Name+(printer.IsDefault?"   • Default":""),AutoSize=true,Font=new Font("Segoe UI Semibold",14F),ForeColor=Dark,Location=new Point(18,12)};
  // Show network printers with their IP and other printers with their port.
  var connectionView=(printer.ConnectionType=="Network"||printer.ConnectionType=="LAN"||printer.ConnectionType=="Wi-Fi")?
   ((printer.ConnectionType=="Network"?"LAN / Wi-Fi":printer.ConnectionType)+"  •  IP: "+printer.Detail):
   (printer.ConnectionType+"  •  Port: "+printer.Detail);
  var status=new Label{Text=$"{connectionView}  •  Ready",AutoSize=true,ForeColor=Muted,Location=new Point(22,45)};
  var test=LightButton("Print Test",105);test.Size=new Size(105,34);test.Location=new Point(18,88);
  // The test print gets the address or port text after ExtractIpFromPort has processed it, and it
  // gets the queue name.
  test.Click+=(_,_)=>PrintTestReceipt(ExtractIpFromPort(printer.Detail),true,printer.Name);
  var queue=LightButton("Print Queue",115);queue.Size=new Size(115,34);queue.Location=new Point(133,88);
  queue.Click+=async(_,_)=>await ShowPrintQueueAsync(printer);
  var repair=OrangeButton("Repair",95);repair.Size=new Size(95,34);repair.Location=new Point(258,88);
  repair.Click+=async(_,_)=>await RepairPrinterAsync(printer);
  var uninstall=LightButton("Uninstall",105);uninstall.Size=new Size(105,34);uninstall.Location=new Point(363,88);
  uninstall.Click+=async(_,_)=>await UninstallPrinterAsync(printer);
  // The Set Default button appears only on cards that are not already default. After it is used,
  // the stricter query reloads the list and the screen is rebuilt, so the "• Default" mark moves.
  if(!printer.IsDefault){
   var set=LightButton("Set Default",115);set.Size=new Size(115,34);set.Location=new Point(478,88);
   set.Click+=async(_,_)=>{await SetDefaultPrinterAsync(printer.Name);ShowInstalledPrinters(await GetInstalledPrintersAsync());};
   card.Controls.Add(set);
  }
  var darknessLabel=new Label{Text="Print Darkness",AutoSize=false,Width=125,Height=30,
   Font=new Font("Segoe UI Semibold",10F),ForeColor=Dark,Location=new Point(18,148),
   TextAlign=ContentAlignment.MiddleLeft};
  var darkness=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=150,Height=34,
   Location=new Point(150,146),Font=new Font("Segoe UI",10F)};
  // The darkness box starts at "Normal" each time the screen is built, not at the printer's
  // current setting. Both buttons fall back to "Normal" when nothing is selected.
  darkness.Items.AddRange(new object[]{"Light","Normal","Dark","Extra Dark"});
  darkness.SelectedItem="Normal";
  var apply=OrangeButton("Apply",85);apply.Size=new Size(85,34);apply.Location=new Point(315,144);
  apply.Click+=(_,_)=>ApplyPrinterDarkness(printer,darkness.SelectedItem?.ToString()??"Normal",true);
  var applyTest=LightButton("Apply + Test",120);applyTest.Size=new Size(120,34);applyTest.Location=new Point(415,144);
  applyTest.Click+=(_,_)=>ApplyAndTestPrinterDarkness(printer,darkness.SelectedItem?.ToString()??"Normal");
  var darknessHelp=new Label{Text="Printer density level 0-15  •  Apply + Test verifies the selected level",AutoSize=true,
   ForeColor=Muted,Location=new Point(150,188)};
  card.Controls.AddRange(new Control[]{name,status,test,queue,repair,uninstall,darknessLabel,darkness,apply,applyTest,darknessHelp});
  page.Controls.Add(card);
 }
 // The add button follows all the cards and leads to the printer purpose choice, the same starting
 // point as a new setup.
 var addAnother=OrangeButton("+ Add Another Printer",230);addAnother.Margin=new Padding(0,8,0,0);
 addAnother.Click+=(_,_)=>ShowPrinterPurposeChoice();
 page.Controls.Add(addAnother);
 content.Controls.Add(page);
}
}}
