using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace ValmeBex.Tests;

/// <summary>
/// Jobs 11 (USB setup through the vendor's wizard), 12 (LAN setup, also on a PC without the driver),
/// 14 (USB to Wi-Fi), 16 (the success page's test receipt) and 17 (the FENBEREL tool), each from the program's start in the world.
/// </summary>
[Collection(UiCollection.Name)]
public class SetupTests
{
    static readonly string State = Environment.GetEnvironmentVariable("KP307_STATE")!;
    static readonly string PrinterLog = Path.Combine(State, "printer", "log.bin");
    static readonly string UsbFile = Path.Combine(State, "usb", "KP307-USB001");

    [Fact]
    public void LanSetupFindsThePrinterOnceItIsOnInstallsItAndTheSuccessPagePrintsTheTestReceipt()
    {
        World("reset");
        World("printer off");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("LAN / Ethernet");
        ui.Click("Next  →");
        // Broadcast, then the router subnet's directed broadcast, then fast discovery, then the message.
        ui.WaitFor("Retrying discovery on the printer network…", 15);
        ui.WaitFor("Using fast discovery for a moment…", 15);
        ui.WaitFor("PSF-307 printer was not found on this LAN.", 20);

        World("printer on");
        ui.Click("Scan Again");
        ui.WaitFor("PSF-307 is ready!", 45);
        // The one queue, on the driver already there (the vendor's installer not run) and an IP_ port.
        Assert.Equal("PSF-307|IP_192.168.77.20|POS80 Printer Driver|192.168.77.20", PowerShell("Get-Printer | ForEach-Object { " +
            "$_.Name + '|' + $_.PortName + '|' + $_.DriverName + '|' + (Get-PrinterPort -Name $_.PortName).PrinterHostAddress }"));

        // Job 16: the mode saved, the printer made default, the test receipt printed at once and again.
        ui.WaitFor("✓ Test receipt printed successfully");
        Assert.Contains("PSF-307|Lan", File.ReadAllLines(Path.Combine(State, "home/.local/share/DALDEVEX/PSF307/connections.txt")));
        Assert.Equal("PSF-307", PowerShell("(Get-CimInstance Win32_Printer -Filter 'Default=True').Name"));
        var printed = LogGrows(0);
        Assert.StartsWith("%!PS", Encoding.ASCII.GetString(File.ReadAllBytes(PrinterLog), 0, 4));
        ui.Answer("Test receipt sent to the printer successfully.", "OK");
        ui.Click("Print Again");
        LogGrows(printed);
    }

    [Fact]
    public void LanSetupOnAPcWithoutTheDriverGivesThePrintersIpToTheVendorsWizardWhichInstallsTheDriver()
    {
        World("reset");
        PowerShell("Remove-PrinterDriver -Name 'POS80 Printer Driver'");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("LAN / Ethernet");
        ui.Click("Next  →");
        ui.WaitFor("PSF-307 is ready!", 60);
        Assert.Contains("Set POS80 native IP control atomically to 192.168.77.20.", ui.OnUi(() => LogText()));
        Assert.Equal("PSF-307|IP_192.168.77.20|POS80 Printer Driver", PowerShell("Get-Printer | ForEach-Object { $_.Name + '|' + $_.PortName + '|' + $_.DriverName }"));
    }

    [Fact]
    public void ALanInstallThatFailsIsNotStartedAgainByItselfAndTheQueueScriptAddsItsQueue()
    {
        World("reset");
        // A port of the printer's name left on an old address: the new queue can't be verified by the printer's IP.
        PowerShell("Add-PrinterPort -Name 'IP_192.168.77.20' -PrinterHostAddress '192.168.77.99' -PortNumber 9100");
        using var ui = Ui.Start(() => new MainForm());
        ui.Answer("Windows did not verify the PSF-307 queue on 192.168.77.20.", "OK");
        ui.Click("Start Setup  →");
        ui.Click("LAN / Ethernet");
        ui.Click("Next  →");
        ui.WaitFor("Choose a printer and click Install Printer.", 60);
        ui.Stays("Choose a printer and click Install Printer.", TimeSpan.FromSeconds(5));
        Assert.Single(ui.Messages, m => m.Contains("LAN setup could not be completed"));

        // The queue script itself adds the queue on the printer's TCP/IP port.
        DriverInstaller.CreateTcpPortAndPrinterAsync("192.168.77.30", "KP307 WiFi").GetAwaiter().GetResult();
        Assert.Equal("IP_192.168.77.30", PowerShell("(Get-Printer -Name 'KP307 WiFi').PortName"));
    }

    [Fact]
    public void APrinterSavedInTheToolShowsItsCommentOpensTheToolAndIsInstalledForThePurposeChosen()
    {
        World("reset");
        PowerShell("Add-Printer -Name 'KP-307' -DriverName 'POS80 Printer Driver' -PortName 'COM3:'");
        var settings = Path.Combine(State, "home/.local/share/DALDEVEX/PSF307/settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, "{\"Printers\":[{\"Ip\":\"192.168.77.20\",\"Comment\":\"Front counter\"}]}");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("+ Add Another Printer");
        ui.Click("KOT");
        ui.Click("LAN / Ethernet");
        ui.Click("Next  →");
        // A lone printer not yet on this PC is installed half a second after its card shows.
        ui.WaitFor("Already in FENBEREL Tool • 192.168.77.20");
        ui.WaitFor("Front counter • ");
        ui.Click("Open FENBEREL Tool");
        ui.WaitFor("Close");
        Assert.Equal("192.168.77.20 Front counter", ui.OnUi(() =>
        {
            var tool = Application.OpenForms.Cast<Form>().Single(f => f.Text == "FENBEREL Tool");
            var row = tool.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
            return row.SubItems[0].Text + " " + row.SubItems[1].Text;
        }));

        ui.WaitFor("PSF-307 - KOT is ready!", 45);
        Assert.Equal("IP_192.168.77.20", PowerShell("(Get-Printer -Name 'PSF-307 - KOT').PortName"));
    }

    [Fact]
    public void UsbToWifiSendsTheWifiOverUsbWithDhcpAndThenAFixedIpAndInstallsThePrinter()
    {
        World("reset");
        World("pc cable");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("Next  →"); // Wi-Fi is preselected: the Internet check, then the cable -> USB to Wi-Fi
        ui.WaitFor("✓ Printer detected. You can continue.");
        Fill(ui, "Wi-Fi Name", "HomeNet-5G");
        ui.Answer("Please enter your Wi-Fi password.", "OK");
        ui.Click("Set Up Wi-Fi & Install");
        ui.WaitFor("✓ Printer detected. You can continue.");
        Assert.Contains(ui.Messages, m => m.Contains("Please enter your Wi-Fi password."));
        Assert.Empty(File.ReadAllBytes(UsbFile));

        Fill(ui, "Wi-Fi Name", "HomeNet-5G");
        Fill(ui, "Wi-Fi Password", "router-pass-123");
        ui.Click("Set Up Wi-Fi & Install");
        ui.WaitFor("PSF-307 is ready!", 45);
        var wifi = PrinterCommands.BuildWifiCredentials("HomeNet-5G", "router-pass-123");
        Assert.Equal(Latin1(wifi.Concat(PrinterCommands.BuildDhcpOnce(true, true))), Latin1(File.ReadAllBytes(UsbFile)));
        Assert.Equal("IP_192.168.77.20", PowerShell("(Get-Printer -Name 'PSF-307').PortName"));

        // Again for a second purpose, with the fixed IP the free-address search fills in.
        ui.Click("Add Another Printer");
        ui.Click("KOT");
        ui.Click("Next  →");
        ui.WaitFor("✓ Printer detected. You can continue.");
        Fill(ui, "Wi-Fi Name", "HomeNet-5G");
        Fill(ui, "Wi-Fi Password", "router-pass-123");
        ui.Click("Use fixed IP (Advanced)");
        var ip = ui.OnUi(() => Field("IP").Text);
        Assert.NotEqual("192.168.77.20", ip);
        ui.Click("Set Up Wi-Fi & Install");
        ui.WaitFor("PSF-307 - KOT is ready!", 45);
        var fixedIp = PrinterCommands.BuildNetworkInfo(true, true, IPAddress.Parse(ip), IPAddress.Parse("255.255.255.0"),
            IPAddress.Parse("192.168.77.1"), IPAddress.Parse("192.168.77.1"), IPAddress.Parse("8.8.8.8"));
        Assert.EndsWith(Latin1(wifi.Concat(fixedIp)), Latin1(File.ReadAllBytes(UsbFile)));
        Assert.Equal("IP_" + ip, PowerShell("(Get-Printer -Name 'PSF-307 - KOT').PortName"));
    }

    [Fact]
    public void UsbSetupSeesTheCablePluggedInAndPulledOutAndInstallsThePrinterThroughTheVendorsWizard()
    {
        World("reset");
        World("usb out");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("USB");
        ui.Click("Next  →");
        ui.WaitFor("Printer not detected. Check the USB cable and power.");
        World("usb in");
        ui.WaitFor("Printer found on USB: KP307-USB001", 10);
        ui.WaitFor("✓ Printer detected. Click Install Printer.");
        World("usb out");
        ui.WaitFor("The printer was unplugged. Connect the USB cable again.", 10);

        World("usb in");
        ui.WaitFor("✓ Printer detected. Click Install Printer.", 10);
        ui.Click("Install Printer");
        ui.WaitFor("PSF-307 is ready!", 90);
        Assert.Equal("PSF-307|USB001", PowerShell("Get-Printer | ForEach-Object { $_.Name + '|' + $_.PortName }"));
        // The test receipt went down the printer's USB cable.
        ui.WaitFor("✓ Test receipt printed successfully");
        LogGrows(0);
        Assert.StartsWith("%!PS", Encoding.ASCII.GetString(File.ReadAllBytes(UsbFile), 0, 4));
    }

    [Fact]
    public void UsbSetupDoesNotTakeAnOldVendorQueueOnAnotherPortForTheNewPrinter()
    {
        World("reset");
        // Left from an earlier install: the wizard can't add its queue beside it and stays on its page.
        PowerShell("Add-Printer -Name 'POS80 Printer' -DriverName 'POS80 Printer Driver' -PortName 'USB002'");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("USB");
        ui.Click("Next  →");
        ui.Click("Install Printer");
        ui.WaitFor("Setting up your KP307 printer...");
        ui.Stays("Setting up your KP307 printer...", TimeSpan.FromSeconds(30));
        Assert.Contains("Continuing USB driver installation...", ui.OnUi(() => LogText()));
        Assert.Equal("POS80 Printer|USB002", PowerShell("Get-Printer | ForEach-Object { $_.Name + '|' + $_.PortName }"));
        typeof(DriverInstaller).GetMethod("TryClosePos80Windows", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
    }

    static void World(string args) => Ui.Run(Path.Combine(Environment.GetEnvironmentVariable("KP307_ROOT")!, "stubs/world"), args);

    static string PowerShell(string command) => Ui.Run("powershell.exe", "-NoProfile -Command \"" + command + "\"").Trim();

    static string Latin1(IEnumerable<byte> bytes) => Encoding.GetEncoding(28591).GetString(bytes.ToArray());

    /// <summary>Waits (bounded) until the printer's log is longer than it was, and gives its new length.</summary>
    static long LogGrows(long before)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; Thread.Sleep(200))
            if (File.Exists(PrinterLog) && new FileInfo(PrinterLog).Length > before) return new FileInfo(PrinterLog).Length;
        throw new Xunit.Sdk.XunitException("Nothing more reached the printer's log.");
    }

    /// <summary>What the program wrote to its log (on the UI thread).</summary>
    static string LogText() => ((TextBox)typeof(MainForm).GetField("log", BindingFlags.NonPublic | BindingFlags.Instance)!
        .GetValue(Application.OpenForms.OfType<MainForm>().Single())).Text;

    /// <summary>The box beside a visible label of the page, e.g. "Wi-Fi Name" (on the UI thread).</summary>
    static Control Field(string label)
    {
        var tag = Application.OpenForms.Cast<Form>().SelectMany(All).First(c => c is Label && c.Text == label && c.Visible);
        return tag.Parent!.Controls[tag.Parent.Controls.GetChildIndex(tag) + 1];
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }

    static void Fill(Ui ui, string label, string text) => ui.OnUi(() => Field(label).Text = text);
}
