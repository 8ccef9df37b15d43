/*
 * Builds the setup wizard's connection pages and runs the printer discovery and install work they
 * start. ShowSetupPage dispatches on selectedMode to one page builder. Each builder fills a new
 * Page(), attaches it to content, and wires async handlers that update a status label as work goes
 * on. LAN discovery tries the SDK broadcast first, then a directed broadcast on the gateway's
 * subnet, then the PC's neighbour table, and tags each hit with any Windows queue already pointing
 * at its IP. The Wi-Fi path runs in a fixed order: remember the router network, join the printer's
 * setup network, send the router credentials to the printer over TCP, rejoin the router, then call
 * DiscoverLanAsync.
 */
using ValmeBex.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ValmeBex;
using Button=System.Windows.Forms.Button;
using System.Runtime.InteropServices;
using System.Windows.Forms;
partial class MainForm
{
 /// <summary>
 /// The four network and USB modes each build their own page and return.
 /// </summary>
 private void ShowSetupPage()
 {
  // Exactly one branch runs for a known mode; a mode outside these four leaves content without a
  // new page.
  if(selectedMode==SetupMode.Usb){ShowUsbConnectionPage();return;}
  if(selectedMode==SetupMode.Wifi){ShowWifiPrinterSearchPage();return;}
  if(selectedMode==SetupMode.UsbWifi){ShowUsbToWifiPage();return;}
  if(selectedMode==SetupMode.Lan){ShowLanDiscoveryPage();return;}
 }
 /// <summary>
 /// USB to Wi-Fi: the Wi-Fi name and password go to the USB printer, which then joins the router
 /// and is installed as a network printer.
 /// </summary>
 private async void ShowUsbToWifiPage()
 {
  var p=Page();
  // Title, instruction and button text are each chosen by the same mode test: USB first, then Wifi
  // or UsbWifi, then anything else treated as LAN.
  string title=selectedMode==SetupMode.Usb?"USB Printer Setup":selectedMode is SetupMode.Wifi or SetupMode.UsbWifi?"Wi-Fi Printer Setup":"LAN Printer Setup";
  string instruction=selectedMode==SetupMode.Usb?"Connect the printer to this computer using the USB cable, switch it ON, then click Install Printer.":selectedMode is SetupMode.Wifi or SetupMode.UsbWifi?"Connect the printer to this computer using USB temporarily. We will configure Wi-Fi and install the network printer automatically.":"Connect the printer to your router/network using a LAN cable and switch it ON. We will find it automatically.";
  p.Controls.Add(Title(title,25));p.Controls.Add(Sub(instruction));
  // There are two fixed columns, 190 px for labels and 480 px for fields; AddField fills one row
  // per call through the shared counter r.
  var form=new TableLayoutPanel{Width=720,AutoSize=true,ColumnCount=2,Margin=new Padding(0,8,0,10)};form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,480));
  int r=0;
  // usb, ssid, password, staticIp, ip, subnet and gateway are form fields reused across pages, so
  // adding them here moves them out of any earlier layout and into this one.
  if(selectedMode!=SetupMode.Lan)AddField(form,ref r,"Detected USB Printer",usb);
  if(selectedMode is SetupMode.Wifi or SetupMode.UsbWifi)
  {
   AddField(form,ref r,"Wi-Fi Name",ssid);AddField(form,ref r,"Wi-Fi Password",password);
   // The checkbox inverts the mask, so checking it shows the password as plain text.
   var showPass=new CheckBox{Text="Show password",AutoSize=true};showPass.CheckedChanged+=(_,_)=>password.UseSystemPasswordChar=!showPass.Checked;AddField(form,ref r,"",showPass);
   AddField(form,ref r,"",staticIp);
   var adv=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight};
   adv.Controls.AddRange(new Control[]{new Label{Text="IP",AutoSize=true,Margin=new Padding(0,6,5,0)},ip,new Label{Text="Subnet",AutoSize=true,Margin=new Padding(12,6,5,0)},subnet,new Label{Text="Gateway",AutoSize=true,Margin=new Padding(12,6,5,0)},gateway});
   // The static-IP row starts in sync with the checkbox's current state and then follows every
   // change to it.
   AddField(form,ref r,"",adv);adv.Visible=staticIp.Checked;staticIp.CheckedChanged+=(_,_)=>adv.Visible=staticIp.Checked;
  }
  p.Controls.Add(form);
  var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,Margin=new Padding(0,14,0,10)};
  var back=LightButton("← Back",140);back.Click+=(_,_)=>ShowConnectionChoice();actions.Controls.Add(back);
  // The button is stored in the shared primaryAction field, and clicking it awaits StartAsync.
  primaryAction=OrangeButton(selectedMode==SetupMode.Usb?"Install Printer":selectedMode is SetupMode.Wifi or SetupMode.UsbWifi?"Set Up Wi-Fi & Install":"Find & Install Printer",250);primaryAction.Click+=async(_,_)=>await StartAsync();actions.Controls.Add(primaryAction);
  p.Controls.Add(actions);
  var detectStatus=new Label{Text="Checking printer and network...",AutoSize=true,ForeColor=Muted,Margin=new Padding(0,12,0,0)};
  p.Controls.Add(detectStatus);
  // The page is attached before detection so that it is already visible while DetectAsync runs.
  content.Controls.Add(p);
  await DetectAsync();
  // This is read after DetectAsync returns. LAN skips the USB check; otherwise the usb item count
  // decides, so zero items give the not-detected text in red.
  detectStatus.Text=selectedMode==SetupMode.Lan?"Ready to search your network.":usb.Items.Count>0?"✓ Printer detected. You can continue.":"Printer not detected. Check the USB cable and power, then return to this screen.";
  detectStatus.ForeColor=usb.Items.Count>0||selectedMode==SetupMode.Lan?Color.FromArgb(35,145,75):Color.FromArgb(190,65,55);
 }
 /// <summary>
 /// Builds the LAN discovery page and starts a scan at once. autoInstall=false is passed after a
 /// failed install, so a lone printer is then listed but not installed again automatically, which
 /// would otherwise repeat the failing install.
 /// </summary>
 private async void ShowLanDiscoveryPage(bool autoInstall=true)
 {
  var p=Page();p.Controls.Add(Title("Connect your PSF-307 printer via LAN",25));p.Controls.Add(Sub("Connect the printer to your router/network using a LAN cable and switch it ON. We will detect the printer and its IP automatically."));
  var scanBox=new Panel{Width=720,Height=105,BackColor=Color.FromArgb(248,249,251),Margin=new Padding(0,12,0,12)};
  var icon=new Label{Text="🌐  ·  🖨",Font=new Font("Segoe UI Emoji",25),AutoSize=true,Location=new Point(24,18)};
  var text=new Label{Text="LAN Auto Setup\nSearching your network for PSF-307 printers…",Font=new Font("Segoe UI",11),AutoSize=true,ForeColor=Dark,Location=new Point(145,24)};
  scanBox.Controls.Add(icon);scanBox.Controls.Add(text);p.Controls.Add(scanBox);
  var results=new FlowLayoutPanel{Width=720,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(0,4,0,8)};p.Controls.Add(results);
  var status=new Label{Text="Scanning LAN…",AutoSize=true,ForeColor=Muted,Margin=new Padding(0,8,0,8)};p.Controls.Add(status);
  var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,Margin=new Padding(0,8,0,0)};
  var back=LightButton("← Back",140);back.Click+=(_,_)=>ShowConnectionChoice();actions.Controls.Add(back);
  var rescan=OrangeButton("Scan Again",170);actions.Controls.Add(rescan);p.Controls.Add(actions);content.Controls.Add(p);
  // The icon cycles through four frames every 450 ms, and frame (3+1)%4 wraps back to 0. The timer
  // stops when a scan ends, when it fails, or when the page is disposed.
  var animationTimer=new System.Windows.Forms.Timer{Interval=450};
  int animationFrame=0;
  string[] frames=["🌐  ·  🖨","🌐  ·· 🖨","🌐 ··· 🖨","🌐  ➜  🖨"];
  animationTimer.Tick+=(_,_)=>{animationFrame=(animationFrame+1)%frames.Length;icon.Text=frames[animationFrame];};
  animationTimer.Start();
  // The button stays disabled for the whole rescan and is restored in finally, so repeated clicks
  // cannot start overlapping scans.
  rescan.Click+=async(_,_)=>{rescan.Text="Scanning…";rescan.Enabled=false;try{await RunLanScanAsync();}finally{rescan.Text="Scan Again";rescan.Enabled=true;}};
  p.Disposed+=(_,_)=>animationTimer.Stop();
  await RunLanScanAsync();

  async Task RunLanScanAsync()
  {
   status.Text="Scanning LAN…";
   status.ForeColor=Muted;
   // Controls.Clear removes controls without disposing them, so the old cards are disposed first.
   // The list is copied because disposing a child removes it from the collection being iterated.
   foreach(Control child in results.Controls.Cast<Control>().ToList())child.Dispose();
   results.Controls.Clear();
   // The 800 ms pause lets the scanning text show before discovery starts.
   await Task.Delay(800);
   icon.Text="🌐  ·· 🖨";
   status.Text="Connection found. Looking for PSF-307 printers…";
   try
   {
    // Three discovery passes run in order, each only when the previous one found nothing: the SDK
    // broadcast, SDK discovery aimed at the gateway subnet's directed broadcast address, then the
    // neighbour-table lookup by MAC prefix.
    var printers=await FindLanPrintersAsync();
    if(printers.Count==0)
    {
     status.Text="Retrying discovery on the printer network…";
     // If the gateway string does not parse as an IP address, the second pass is skipped.
     var subnetBroadcast=IPAddress.TryParse(NetworkHelper.GetPrimaryGateway(),out var gatewayForBroadcast)
      ?NetworkHelper.GetDirectedBroadcastAddress(gatewayForBroadcast):null;
     if(subnetBroadcast is not null)printers=await FindLanPrintersAsync([subnetBroadcast]);
    }
    if(printers.Count==0)
    {
     status.Text="Using fast discovery for a moment…";
     status.ForeColor=Muted;
     printers=await FindLocalPrintersByHardwareIdAsync();
    }

    // Only a single result counts here; with two or more printers no settings reload happens at
    // this point.
    var installedPrinterForThisPrinter=printers.Count==1?printers[0].InstalledQueue:null;
    if(installedPrinterForThisPrinter is not null)
    {
     // Settings are reloaded so that the cards below compare against the tool's current saved
     // printers.
     await EnsurePrinterSdkSettingsAsync(true);
     Log($"PSF-307 already installed as {installedPrinterForThisPrinter}.");
    }
    animationTimer.Stop();icon.Text="✓";
    if(printers.Count==0)
    {
     scanBox.BackColor=Color.FromArgb(255,244,242);
     icon.ForeColor=Color.FromArgb(190,65,55);
     text.Text="PSF-307 printer was not found on this LAN.";
     status.Text="Check the Ethernet cable and power, then click Scan Again. This Ethernet (HID) model does not expose a 9100 port.";
     status.ForeColor=Color.FromArgb(190,65,55);
    }
    else
    {
     scanBox.BackColor=Color.FromArgb(237,252,242);
     icon.ForeColor=Color.FromArgb(35,145,75);
     text.Text=printers.Count==1?"LAN printer found and verified":$"Found {printers.Count} LAN printers";
     // Results are sorted again by their address bytes through ByteArrayComparer rather than as
     // text, because results from the neighbour-table pass arrive in PowerShell output order.
     var sorted=printers.OrderBy(x=>IPAddress.Parse(x.Ip).GetAddressBytes(),ByteArrayComparer.Instance).ToList();
     var single=sorted.Count==1;
     foreach(var printer in sorted)
     {
      var installedPrinter=printer.InstalledQueue;
      var installedThis=installedPrinter!=null;
      // The printer's IP text is matched case-insensitively against the tool's saved printers.
      var existing=CurrentSettings.Printers.FirstOrDefault(x=>string.Equals(x.Ip,printer.Ip,StringComparison.OrdinalIgnoreCase));
      // Card colour and button follow a fixed order: an installed Windows queue wins, then an
      // entry in the tool's settings, then a new printer. A lone card is 150 px high and others
      // are 126 px, and the button and label offsets shift with it.
      var card=new Panel{Width=720,Height=single?150:126,BackColor=installedThis?Color.FromArgb(238,252,244):(existing!=null?Color.FromArgb(243,247,255):Color.White),BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(0,0,0,12),Padding=new Padding(18)};
      var title=new Label{Text=(installedThis?"✓ INSTALLED • ":(existing!=null?"Already in FENBEREL Tool • ":"‹          LAN          » "))+printer.Ip,Font=new Font("Segoe UI Semibold",12),ForeColor=Dark,Left=18,Top=18,Width=660};
      var model=new Label{Text=(string.IsNullOrWhiteSpace(printer.Name)?"PSF-307 Ethernet printer":printer.Name)+"  •  V"+DriverInstaller.LocalDriverVersion()+" — Ready",ForeColor=Dark,Font=new Font("Segoe UI",10.5f),Left=18,Top=52,Width=660};
      card.Controls.Add(title);card.Controls.Add(model);
      // The address is copied into a per-iteration local so each card's click handler installs its
      // own printer; a null Ip becomes an empty string.
      string targetIp=printer.Ip??"";
      if(installedThis)
      {
       // The button is disabled, so a card with an installed queue offers no action.
       var installed=LightButton("Installed — Reinstall",220);installed.Location=new Point(18,single?92:76);installed.Enabled=false;
       var ok=new Label{Text="Print Queue Verified:  "+installedPrinter,AutoSize=true,ForeColor=Muted,Left=260,Top=single?99:83};
       card.Controls.Add(installed);card.Controls.Add(ok);
      }
      else if(existing!=null)
      {
       // The tool window opens 940 px left of the active form's right edge and 80 px below its
       // top, or at (320,80) when no form is active.
       var open=LightButton("Open FENBEREL Tool",200);open.Location=new Point(18,single?92:76);open.Click+=(_,_)=>OpenKp307ToolAt(new Point(MainForm.ActiveForm?.Right-940??320,MainForm.ActiveForm?.Top+80??80));open.Enabled=true;
       var ok=new Label{Text=existing.Comment+" • Verified May 31, 2026 12:49 AM",AutoSize=true,ForeColor=Muted,Left=250,Top=single?98:82};
       card.Controls.Add(open);card.Controls.Add(ok);
      }
      else
      {
       var button=OrangeButton("Install Printer",200);button.Location=new Point(18,single?92:76);button.Click+=async(_,_)=>await SetupLanPrinterAsync(targetIp);
       var ok=new Label{Text="✓ Printer identified • "+printer.Mac,AutoSize=true,ForeColor=Muted,Left=250,Top=single?99:83};
       card.Controls.Add(button);card.Controls.Add(ok);
      }
      results.Controls.Add(card);
     }
     // The wording uses the same three-part condition as the auto-install below, so the text
     // promises installation only when it will actually happen.
     status.Text=(autoInstall&&printers.Count==1&&sorted[0].InstalledQueue is null)?"PSF-307 found at "+sorted[0].Ip+".\nInstalling automatically…":"Choose a printer and click Install Printer.";
     status.ForeColor=Color.FromArgb(35,145,75);
     // Auto-install happens only for a lone printer without a queue, and not after an install
     // failed; with several printers the user picks one. The short delay lets the status text
     // render first.
     if(autoInstall&&printers.Count==1&&sorted[0].InstalledQueue is null)
     {
      await Task.Delay(500);
      await SetupLanPrinterAsync(sorted[0].Ip);
     }
    }
   }
   catch(Exception ex)
   {
    // Any exception from discovery or from the settings reload ends up here; the message is shown
    // in red and the icon switches to "!".
    animationTimer.Stop();
    icon.Text="!";
    status.Text="LAN scan could not finish: "+ex.Message;
    status.ForeColor=Color.FromArgb(190,65,55);
   }
  }
 }
 /// <summary>
 /// Broadcast discovery through the printer SDK, or discovery sent to the given addresses. The
 /// results come back sorted by numeric address, each tagged with its installed queue if one exists.
 /// </summary>
 private async Task<List<LanPrinterInfo>> FindLanPrintersAsync(IEnumerable<string>? addresses=null)
 {
  // Results are collected as tuples first. The callback runs off the UI thread inside the SDK
  // call, so additions are locked, and a repeated IP is dropped, keeping the first name and MAC
  // reported.
  var found=new List<(string Ip,string Name,string Mac)>();
  int cancel=0;
  var callback=new PrinterSdk.NetPrinterCallback((_,mac,ip,name,_)=>
  {
   // Entries whose address string does not parse as an IP are ignored.
   if(!IPAddress.TryParse(ip,out _))return;
   lock(found)if(!found.Any(x=>x.Ip==ip))found.Add((ip,name??"",mac??""));
  });
  // Without addresses the SDK broadcasts; with addresses, they are joined into one comma-separated
  // string. Both calls get the same 5000 value and a cancel flag left at 0.
  await Task.Run(()=>addresses is null?PrinterSdk.CP_Port_EnumNetPrinter(5000,ref cancel,callback,UIntPtr.Zero):PrinterSdk.CP_Port_EnumNetPrinterAt(5000,ref cancel,string.Join(",",addresses),callback,UIntPtr.Zero));
  var result=new List<LanPrinterInfo>();
  // Each kept printer gets its own PowerShell queue lookup, so this loop starts one process per
  // printer.
  foreach(var p in found.OrderBy(x=>IPAddress.Parse(x.Ip).GetAddressBytes(),ByteArrayComparer.Instance))
  {
   var installedQueue=GetInstalledNetworkQueueForIp(p.Ip);
   result.Add(new LanPrinterInfo(p.Ip,p.Name,p.Mac,installedQueue));
   Log($"LAN printer: {p.Name} {p.Ip} {(installedQueue==null?"Pending":"Installed as "+installedQueue)}");
  }
  return result;
 }

 /// <summary>
 /// Returns the name of a Windows printer whose port targets printerIp and whose name or driver
 /// matches the model patterns. It returns null when nothing matches, when PowerShell exits
 /// non-zero or prints nothing, or when any exception is thrown.
 /// </summary>
 private string?GetInstalledNetworkQueueForIp(string printerIp)
 {
  try
  {
   // Doubling single quotes keeps the value inside the PowerShell single-quoted literal; for
   // example, a'b becomes a''b.
   var ip=printerIp.Replace("'","''");
   // The script works in two stages: it finds port names whose host address equals the IP, then
   // takes the first printer on any of those ports matched by name or driver. The name is written
   // without a newline.
   var command="$port = @(Get-PrinterPort -ErrorAction SilentlyContinue | Where-Object { $_.PrinterHostAddress -eq '"+ip+"' } | Select-Object -ExpandProperty Name); if($port){ $p=@(Get-Printer -ErrorAction SilentlyContinue | Where-Object { ($port -contains $_.PortName) -and ($_.Name -match 'PSF-307|POS.?80|FENBEREL' -or $_.DriverName -match 'POS80ENG|POS.?80') } | Select-Object -First 1); if($p){[Console]::Out.Write($p.Name)} }";
   using var process=Process.Start(new ProcessStartInfo("powershell.exe"){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true,ArgumentList={"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-Command",command}});
   // Standard output is read to the end before waiting up to 5000 ms, and both a zero exit code
   // and non-empty output are required for a result.
   if(process is null)return null;var output=process.StandardOutput.ReadToEnd().Trim();process.WaitForExit(5000);return process.ExitCode==0&&output.Length>0?output:null;
  }catch{return null;}
 }

 /// <summary>
 /// Installs a LAN printer at targetIp in order: bundled installer, TCP port with a temporary
 /// queue, rename, then a check that Windows reports a matching queue for the IP. Success shows the
 /// success page and clears pendingPrinterPurpose; any failure shows a message box, logs, and
 /// reopens discovery with autoInstall off.
 /// </summary>
 private async Task SetupLanPrinterAsync(string targetIp)
 {
  ShowProgress("PSF-307 found at "+targetIp+"\r\nInstalling LAN printer automatically…","Detecting printer and installing driver…");
  try
  {
   Log("Confirmed LAN printer IP: "+targetIp);
   await DriverInstaller.RunBundledInstallerAsync("LAN",targetIp,Log,false);

   // A random 8-hex-character temporary name avoids clashing with any existing queue before the
   // rename. For example "ValmeBex 3f9a1c07".
   var tempQueue="ValmeBex "+Guid.NewGuid().ToString("N")[..8];
   await DriverInstaller.CreateTcpPortAndPrinterAsync(targetIp,tempQueue);
   var printerName=await RenameNewPrinterAsync(targetIp,tempQueue);
   // Verification runs after the rename, so the lookup sees the queue under its final name and
   // driver; an empty result counts as failure.
   var verifiedQueue=GetInstalledNetworkQueueForIp(targetIp);
   if(string.IsNullOrWhiteSpace(verifiedQueue))throw new InvalidOperationException("Windows did not verify the PSF-307 queue on "+targetIp+".");
   Log($"LAN setup verified: {verifiedQueue} at {targetIp}.");
   ShowSuccess(targetIp,printerName,true);pendingPrinterPurpose=null;
  }catch(Exception ex){MessageBox.Show(ex.Message,"LAN setup could not be completed",MessageBoxButtons.OK,MessageBoxIcon.Error);Log("LAN setup error: "+ex.Message);ShowLanDiscoveryPage(false);}
 }

 /// <summary>
 /// Builds the Wi-Fi search page. It records the router network to return to later; the Find
 /// handler first looks for printers already on the router before scanning for printer setup
 /// networks to join.
 /// </summary>
 private void ShowWifiPrinterSearchPage()
 {
  var original=NetworkHelper.GetCurrentSsid();
  // A setup network is never recorded as the original, so when the PC is already on one, the SSID
  // and password remembered earlier are kept.
  if(!string.IsNullOrWhiteSpace(original)&&!NetworkHelper.IsPrinterSetupSsid(original))
  {
   wifiOriginalSsid=original;
   wifiSavedRouterPassword=NetworkHelper.TryGetSavedWifiPassword(original);
  }
  // The cached list is rebuilt on each visit from visible non-setup networks, deduplicated
  // case-insensitively, with the original SSID put first if the scan missed it. ShowWifiRouterPage
  // fills its dropdown from this list.
  wifiCachedRouterSsids.Clear();
  foreach(var network in NetworkHelper.GetVisibleWifiNetworks().Where(x=>!NetworkHelper.IsPrinterSetupSsid(x)))
   if(!wifiCachedRouterSsids.Contains(network,StringComparer.OrdinalIgnoreCase))wifiCachedRouterSsids.Add(network);
  if(!string.IsNullOrWhiteSpace(wifiOriginalSsid)&&!wifiCachedRouterSsids.Contains(wifiOriginalSsid,StringComparer.OrdinalIgnoreCase))
   wifiCachedRouterSsids.Insert(0,wifiOriginalSsid);
  var page=Page();page.Padding=new Padding(70,34,70,24);
  page.Controls.Add(Title("Prepare your FENBEREL printer",26));
  page.Controls.Add(Sub("No USB cable is required. Switch ON the printer and make sure Wi-Fi is turned ON on this computer."));
  var steps=new Panel{Width=700,Height=178,BackColor=Color.FromArgb(249,250,252),Margin=new Padding(0,10,0,16)};
  steps.Controls.Add(new Label{Text="1",Width=42,Height=42,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI Semibold",14),ForeColor=Color.White,BackColor=Accent,Location=new Point(22,24)});
  steps.Controls.Add(new Label{Text="Switch ON your FENBEREL printer",AutoSize=true,Font=new Font("Segoe UI Semibold",12),ForeColor=Dark,Location=new Point(82,30)});
  steps.Controls.Add(new Label{Text="2",Width=42,Height=42,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI Semibold",14),ForeColor=Color.White,BackColor=Accent,Location=new Point(22,88)});
  steps.Controls.Add(new Label{Text="Turn ON Wi-Fi on this computer",AutoSize=true,Font=new Font("Segoe UI Semibold",12),ForeColor=Dark,Location=new Point(82,94)});
  steps.Controls.Add(new Label{Text="We will find and connect to the ValmeBex Wi-Fi automatically.",AutoSize=true,ForeColor=Muted,Location=new Point(82,124)});
  page.Controls.Add(steps);
  var status=new Label{Text="Ready to search for your printer.",AutoSize=false,Width=700,Height=40,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Muted,Font=new Font("Segoe UI",11),Margin=new Padding(0,0,0,10)};
  page.Controls.Add(status);
  var actions=new FlowLayoutPanel{Width=700,Height=60,FlowDirection=FlowDirection.LeftToRight,WrapContents=false};
  var back=LightButton("← Back",140);back.Click+=(_,_)=>ShowConnectionChoice();actions.Controls.Add(back);
  var find=OrangeButton("Find My Printer",230);find.Margin=new Padding(325,0,0,0);actions.Controls.Add(find);
  page.Controls.Add(actions);content.Controls.Add(page);

  find.Click+=async(_,_)=>
  {
   find.Enabled=false;status.Text="Searching for your printer… This can take up to 15 seconds.";status.ForeColor=Muted;
   try
   {
    // Printers already reachable through the router but lacking a queue on this PC come first: if
    // one is chosen, it is installed and the setup-network flow is skipped. A null choice falls
    // through to the Wi-Fi scan.
    var existingNetworkPrinters=await FindNetworkPrintersNotInstalledOnThisPcAsync();
    if(existingNetworkPrinters.Count>0)
    {
     var choice=ChooseExistingNetworkPrinter(existingNetworkPrinters);
     if(choice is not null)
     {
      status.Text=$"✓ FENBEREL already connected to your router at {choice.Value.Ip}. Installing on this computer…";
      status.ForeColor=Color.FromArgb(35,145,75);
      await InstallExistingNetworkPrinterOnThisPcAsync(choice.Value.Ip);
      return;
     }
    }
    var networks=await NetworkHelper.ScanVisibleWifiNetworksAsync();
    // Only networks that IsPrinterSetupSsid accepts count as printers.
    var printers=networks.Where(NetworkHelper.IsPrinterSetupSsid).ToList();
    if(printers.Count==0){status.Text="Printer not found. Make sure the printer and Wi-Fi are ON, then click Search Again.";find.Text="Search Again";status.ForeColor=Color.FromArgb(190,65,55);return;}
    // The per-SSID status marks entries READY or PENDING in the chooser and blocks setting up a
    // printer that is already done.
    var wifiSetupStatus=await GetWifiSetupStatusAsync(printers);
    var chosen=printers[0];
    if(printers.Count>1)
    {
     using var chooser=new Form{Text="Select FENBEREL Printer",Width=560,Height=225,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
     var help=new Label{Left=28,Top=18,Width=490,Height=24,Text="Select a printer marked PENDING to set up a new printer.",ForeColor=Muted};
     var cb=new ComboBox{Left=28,Top=50,Width=490,DropDownStyle=ComboBoxStyle.DropDownList};
     var displayToSsid=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
     foreach(var item in printers)
     {
      wifiSetupStatus.TryGetValue(item,out var itemStatus);
      string display=(itemStatus is not null&&itemStatus.Ready)?$"{item}    ✓ READY — {itemStatus.Role}":$"{item}    ● PENDING — Setup Required";
      cb.Items.Add(display);displayToSsid[display]=item;
     }
     int selectIndex=-1;
     // Preselects the first entry containing PENDING, otherwise the first item.
     for(int i=0;i<cb.Items.Count;i++)if((cb.Items[i]?.ToString()??"").Contains("PENDING",StringComparison.OrdinalIgnoreCase)){selectIndex=i;break;}
     cb.SelectedIndex=selectIndex>=0?selectIndex:0;
     var ok=new Button{Text="Connect",Left=383,Top=105,Width=135,Height=38,BackColor=Accent,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
     var cancel=new Button{Text="Cancel",Left=238,Top=105,Width=125,Height=38,DialogResult=DialogResult.Cancel};
     ok.Click+=(_,_)=>
     {
      // The display text is mapped back to its SSID; an unknown text returns early and leaves the
      // dialog open.
      if(!displayToSsid.TryGetValue(cb.Text,out var selectedSsid))return;
      // A READY printer is refused with an explanation and the dialog stays open, so only a
      // PENDING choice closes it with OK.
      if(wifiSetupStatus.TryGetValue(selectedSsid,out var selectedStatus)&&selectedStatus.Ready)
      {
       MessageBox.Show($"{selectedSsid} is already set up on this computer as {selectedStatus.Role}.\n\nSelect a printer marked PENDING to add another printer.","Printer already set up",MessageBoxButtons.OK,MessageBoxIcon.Information);
       return;
      }
      chooser.DialogResult=DialogResult.OK;chooser.Close();
     };
     chooser.Controls.Add(help);chooser.Controls.Add(cb);chooser.Controls.Add(cancel);chooser.Controls.Add(ok);chooser.AcceptButton=ok;chooser.CancelButton=cancel;
     // Cancel or closing the dialog ends this search, and finally re-enables Find.
     if(chooser.ShowDialog(this)!=DialogResult.OK)return;
     chosen=displayToSsid[cb.Text];
    }
    // This check repeats for the single-printer case, which skipped the chooser.
    if(wifiSetupStatus.TryGetValue(chosen,out var currentPrinterStatus)&&currentPrinterStatus.Ready)
    {
     status.Text=$"✓ {chosen} is already set up as {currentPrinterStatus.Role}. Use Add Another Printer for a new printer.";
     status.ForeColor=Color.FromArgb(35,145,75);
     return;
    }
    wifiPrinterApSsid=chosen;
    wifiTargetApHint=chosen;
    status.Text="Remembering printers already on your network…";
    // The baseline is captured while the PC is still on the router network, before it leaves for
    // the printer's network.
    await CaptureNetworkBaselineAsync();
    status.Text="Connecting to "+chosen+"…";
    // The PC joins the chosen setup network using the fixed key passed here.
    await NetworkHelper.ConnectWifiAsync(chosen,"88888888");
    status.Text="✓ Printer connected.";status.ForeColor=Color.FromArgb(35,145,75);
    // A short pause lets the connected text show before the router page replaces this one.
    await Task.Delay(500);ShowWifiRouterPage();
   }
   catch(Exception ex){status.Text=ex.Message;status.ForeColor=Color.FromArgb(190,65,55);}
   finally{if(!find.IsDisposed)find.Enabled=true;}
  };
 }

 /// <summary>
 /// Places one labelled row: the label goes in column 0 and the field in column 1, RowCount grows
 /// to row+1, then row advances. An empty label keeps a checkbox aligned under the fields.
 /// </summary>
 void AddField(TableLayoutPanel form,ref int row,string label,Control field){form.RowCount=row+1;form.Controls.Add(new Label{Text=label,AutoSize=true,ForeColor=Dark,Margin=new Padding(0,9,8,0)},0,row);form.Controls.Add(field,1,row);row++;}

 /// <summary>
 /// The USB page watches the SDK's USB list every second and says when the printer is plugged in or
 /// pulled out; Install Printer runs the USB setup.
 /// </summary>
 private void ShowUsbConnectionPage()
 {
  var p=Page();p.Controls.Add(Title("Connect your PSF-307 printer via USB",25));p.Controls.Add(Sub("Connect the printer to this computer using the USB cable and switch it ON. We will detect it automatically."));
  var box=new Panel{Width=720,Height=105,BackColor=Color.FromArgb(248,249,251),Margin=new Padding(0,12,0,12)};
  var icon=new Label{Text="💻  ·  🖨",Font=new Font("Segoe UI Emoji",25),AutoSize=true,Location=new Point(24,18)};
  var text=new Label{Text="USB Auto Setup\nWaiting for the printer on USB…",Font=new Font("Segoe UI",11),AutoSize=true,ForeColor=Dark,Location=new Point(145,24)};
  box.Controls.Add(icon);box.Controls.Add(text);p.Controls.Add(box);
  var status=new Label{Text="Looking for the printer on USB…",AutoSize=true,ForeColor=Muted,Margin=new Padding(0,8,0,8)};p.Controls.Add(status);
  var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,Margin=new Padding(0,8,0,0)};
  var back=LightButton("← Back",140);back.Click+=(_,_)=>ShowConnectionChoice();actions.Controls.Add(back);
  primaryAction=OrangeButton("Install Printer",220);primaryAction.Click+=async(_,_)=>await StartAsync();actions.Controls.Add(primaryAction);
  p.Controls.Add(actions);content.Controls.Add(p);
  string[] frames=["💻  ·  🖨","💻  ·· 🖨","💻 ··· 🖨","💻  ➜  🖨"];
  // The animation and watch timers are kept in fields, unlike the LAN page's local timer; this
  // method only creates and starts them.
  usbAnimationStep=0;usbAnimationTimer=new System.Windows.Forms.Timer{Interval=450};
  usbAnimationTimer.Tick+=(_,_)=>{usbAnimationStep=(usbAnimationStep+1)%frames.Length;icon.Text=frames[usbAnimationStep];};
  usbAnimationTimer.Start();
  // This is tri-state: null before the first check, so the first Watch call always reports;
  // afterwards it holds the last seen presence.
  bool? present=null;
  usbWatchTimer=new System.Windows.Forms.Timer{Interval=1000};
  usbWatchTimer.Tick+=(_,_)=>Watch();
  // Watch runs once right away so the page does not wait a second for the first result.
  usbWatchTimer.Start();Watch();

  void Watch()
  {
   List<string> found;
   // An SDK failure is logged and treated as finding no printer.
   try{found=PrinterSdk.EnumerateUsb();}catch(Exception ex){Log("USB check failed: "+ex.Message);found=[];}
   // The list is refilled every second and its first entry selected, so usb.Text names the first
   // device found.
   usb.Items.Clear();foreach(var item in found)usb.Items.Add(item);
   if(found.Count>0)usb.SelectedIndex=0;
   // Only a change is reported, so the page tells once when the cable goes in or comes out.
   if(present==found.Count>0)return;
   // For example, null followed by one device reports "found" and sets true; a later empty result
   // gives unplugged=true and the unplugged text; starting with no device gives the plain
   // not-detected text.
   var unplugged=present==true;present=found.Count>0;
   if(found.Count>0){text.Text="USB Auto Setup\nPrinter found on USB: "+usb.Text;status.Text="✓ Printer detected. Click Install Printer.";status.ForeColor=Color.FromArgb(35,145,75);Log("USB printer found: "+usb.Text);}
   else{text.Text="USB Auto Setup\nWaiting for the printer on USB…";status.Text=unplugged?"The printer was unplugged. Connect the USB cable again.":"Printer not detected. Check the USB cable and power.";status.ForeColor=Color.FromArgb(190,65,55);if(unplugged)Log("USB printer unplugged.");}
  }
 }

 /// <summary>
 /// After the PC joined the printer's setup network: the router's Wi-Fi name and password go to the
 /// printer, the PC rejoins the router and the printer is found there by its identity and installed.
 /// </summary>
 private void ShowWifiRouterPage()
 {
  var page=Page();page.Padding=new Padding(70,34,70,24);
  page.Controls.Add(Title("Connect the printer to your Wi-Fi",26));
  page.Controls.Add(Sub("Choose the Wi-Fi of your Internet router and enter its password. The printer will join it and this computer will reconnect to it."));
  var form=new TableLayoutPanel{Width=700,AutoSize=true,ColumnCount=2,Margin=new Padding(0,8,0,10)};form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,480));
  // The name box is editable and is prefilled with the original SSID, else the first cached
  // network, else empty text.
  var router=new ComboBox{Width=440,DropDownStyle=ComboBoxStyle.DropDown};foreach(var name in wifiCachedRouterSsids)router.Items.Add(name);router.Text=wifiOriginalSsid??wifiCachedRouterSsids.FirstOrDefault()??"";
  // The saved router password is prefilled when one was read.
  var key=new TextBox{Width=440,UseSystemPasswordChar=true,Text=wifiSavedRouterPassword??""};
  var showKey=new CheckBox{Text="Show password",AutoSize=true};showKey.CheckedChanged+=(_,_)=>key.UseSystemPasswordChar=!showKey.Checked;
  int r=0;AddField(form,ref r,"Wi-Fi Name",router);AddField(form,ref r,"Wi-Fi Password",key);AddField(form,ref r,"",showKey);page.Controls.Add(form);
  var status=new Label{Text="Printer network: "+wifiPrinterApSsid,AutoSize=false,Width=700,Height=40,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Muted,Font=new Font("Segoe UI",11),Margin=new Padding(0,0,0,10)};
  page.Controls.Add(status);
  var actions=new FlowLayoutPanel{Width=700,Height=60,FlowDirection=FlowDirection.LeftToRight,WrapContents=false};
  var back=LightButton("← Back",140);back.Click+=(_,_)=>ShowWifiPrinterSearchPage();actions.Controls.Add(back);
  var connect=OrangeButton("Connect Printer",230);connect.Margin=new Padding(325,0,0,0);actions.Controls.Add(connect);
  page.Controls.Add(actions);content.Controls.Add(page);

  connect.Click+=async(_,_)=>
  {
   var routerSsid=router.Text.Trim();
   // Both fields must be non-empty; the SSID is trimmed, but the password is used exactly as
   // typed.
   if(routerSsid.Length==0||key.Text.Length==0){status.Text="Enter your router's Wi-Fi name and password.";status.ForeColor=Color.FromArgb(190,65,55);return;}
   // Both buttons are re-enabled only in the error path; on success they stay off while discovery
   // takes over.
   connect.Enabled=false;back.Enabled=false;status.ForeColor=Muted;
   try
   {
    status.Text="Finding the printer on "+wifiPrinterApSsid+"…";
    // The PC is on the printer's setup network here, so the first broadcast result is taken as the
    // printer, and no answer is an error.
    var printer=(await FindLanPrintersAsync()).FirstOrDefault()??throw new InvalidOperationException("The printer did not answer on its setup network "+wifiPrinterApSsid+". Keep it ON and try again.");
    status.Text="Sending "+routerSsid+" to the printer…";
    // Port 9100 and the 5000 value go to the SDK's TCP open; a zero handle means the connection
    // failed.
    var h=PrinterSdk.CP_Port_OpenTcp(null,printer.Ip,9100,5000,0);
    if(h==UIntPtr.Zero)throw new InvalidOperationException("Could not connect to the printer at "+printer.Ip+".");
    // The credentials are sent before the DHCP setting, and the handle is closed in finally even
    // when a send throws.
    try{Send(h,PrinterCommands.BuildWifiCredentials(routerSsid,key.Text),"Wi-Fi name and password");Send(h,PrinterCommands.BuildDhcpOnce(true,true),"DHCP setting");}
    finally{PrinterSdk.CP_Port_Close(h);}
    Log("Router Wi-Fi "+routerSsid+" sent to the printer.");
    status.Text="Reconnecting this computer to "+routerSsid+"…";
    // The PC rejoins the router only after the printer has its credentials; DiscoverLanAsync then
    // looks for the printer there.
    await NetworkHelper.ConnectWifiAsync(routerSsid,key.Text);
    status.Text="Finding the printer on "+routerSsid+"…";
    await DiscoverLanAsync();
   }
   catch(Exception ex)
   {
    Log("Wi-Fi router setup error: "+ex.Message);
    MessageBox.Show(ex.Message,"Wi-Fi setup could not be completed",MessageBoxButtons.OK,MessageBoxIcon.Error);
    // The PC goes back to its own router, so it is not left on the printer's setup network.
    var home=wifiOriginalSsid??routerSsid;
    // home is the original SSID, or the typed router SSID if none was recorded. Its password is
    // the typed key when home equals the typed SSID, otherwise the saved password or an empty
    // string. A failed rejoin is only logged.
    if(NetworkHelper.GetCurrentSsid()!=home)try{await NetworkHelper.ConnectWifiAsync(home,home==routerSsid?key.Text:wifiSavedRouterPassword??"");}catch(Exception reconnect){Log("Could not rejoin "+home+": "+reconnect.Message);}
    // The page may have been replaced in the meantime, so controls are touched only while the
    // label still exists.
    if(!status.IsDisposed){status.Text=ex.Message;status.ForeColor=Color.FromArgb(190,65,55);connect.Enabled=true;back.Enabled=true;}
   }
  };
 }

 /// <summary>
 /// Fast discovery: the PC's neighbour table gives IP and hardware address at once. Entries whose MAC
 /// carries the printers' vendor prefix are taken, each with its installed queue.
 /// </summary>
 private async Task<List<LanPrinterInfo>> FindLocalPrintersByHardwareIdAsync()
 {
  var result=new List<LanPrinterInfo>();
  try
  {
   // Neighbour entries whose link-layer address starts with the prefix and whose state is neither
   // Unreachable nor Incomplete are printed as ip|mac, one per line.
   var output=await RunPowerShellEncodedAsync("Get-NetNeighbor -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.LinkLayerAddress -like '"+PrinterMacPrefix+"-*' -and $_.State -ne 'Unreachable' -and $_.State -ne 'Incomplete' } | ForEach-Object { [Console]::Out.WriteLine($_.IPAddress+'|'+$_.LinkLayerAddress) }");
   foreach(var line in output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries))
   {
    var parts=line.Split('|');
    // Lines without two parts, with an unparsable IP, or repeating an IP already taken are
    // skipped.
    if(parts.Length<2||!IPAddress.TryParse(parts[0].Trim(),out _)||result.Any(x=>x.Ip==parts[0].Trim()))continue;
    // MAC dashes become colons, so AA-BB-CC-01-02-03 becomes AA:BB:CC:01:02:03; the name stays
    // empty because the table has none.
    var ip=parts[0].Trim();var mac=parts[1].Trim().Replace('-',':');
    var installedQueue=GetInstalledNetworkQueueForIp(ip);
    result.Add(new LanPrinterInfo(ip,"",mac,installedQueue));
    Log($"Fast discovery: {mac} {ip} {(installedQueue==null?"Pending":"Installed as "+installedQueue)}");
   }
  }
  catch(Exception ex){Log("Fast discovery unavailable: "+ex.Message);}
  return result;
 }
 /// <summary>
 /// The prefix is dash-separated as Get-NetNeighbor prints addresses; the query appends -* so it
 /// matches the first three octets.
 /// </summary>
 const string PrinterMacPrefix="DC-0D-30";

 /// <summary>
 /// The settings are loaded once when the form is created, and EnsurePrinterSdkSettingsAsync
 /// replaces them later.
 /// </summary>
 ToolSettings CurrentSettings=ToolSettings.Load();
 /// <summary>
 /// Reads the FENBEREL tool's saved printers again (always when reload is set) before the cards read them.
 /// </summary>
 private async Task EnsurePrinterSdkSettingsAsync(bool reload)
 {
  // An empty printer list also triggers a reload, so an earlier empty load is retried. Loading
  // runs on the thread pool, and the assignment happens after the await.
  if(reload||CurrentSettings.Printers.Count==0)CurrentSettings=await Task.Run(ToolSettings.Load);
 }

 /// <summary>
 /// The FENBEREL tool's window at the given screen point, listing its saved printers.
 /// </summary>
 private void OpenKp307ToolAt(Point location)
 {
  // The window is non-modal and owned by this form; because StartPosition is Manual, it is placed
  // exactly at location.
  var tool=new Form{Text="FENBEREL Tool",Width=520,Height=360,StartPosition=FormStartPosition.Manual,Location=location,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=new Font("Segoe UI",10)};
  var list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,GridLines=true};
  list.Columns.Add("IP",160);list.Columns.Add("Comment",320);
  foreach(var saved in CurrentSettings.Printers)list.Items.Add(new ListViewItem(new[]{saved.Ip,saved.Comment}));
  var close=LightButton("Close",110);close.Dock=DockStyle.Bottom;close.Click+=(_,_)=>tool.Close();
  // The Fill list is added before the Bottom button, so the button takes its strip first and the
  // list fills the remaining space.
  tool.Controls.Add(list);tool.Controls.Add(close);tool.Show(this);
 }
}
