using System.IO;
using System.Text;
using Xunit.Sdk;

namespace ValmeBex.Tests;

/// <summary>
/// Jobs 1-9: the Printer Manager that the startup check opens over installed queues, and each action
/// of its cards. Queues are made as the program's scripts make them: Add-PrinterPort IP_a.b.c.d, then
/// Add-Printer with the POS80 driver, through powershell.exe.
/// </summary>
[Collection(UiCollection.Name)]
public class ManagerTests
{
    const string Manager = "PSF-307 Printer Manager", Ip = "192.168.77.20";
    static readonly string State = Environment.GetEnvironmentVariable("KP307_STATE")!;
    static readonly string Connections = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "DALDEVEX", "PSF307", "connections.txt");

    [Fact]
    public void StartupOpensTheManagerWithACardPerPrinterShowingItsConnection()
    {
        World(("PSF-307", Ip), ("PSF-307 - KOT", Ip));
        Ps("Add-Printer -Name 'KP-307 Bar' -DriverName 'POS80 Printer Driver' -PortName 'COM3:'; Add-Printer -Name 'POS80 Printer' -DriverName 'POS80 Printer Driver' -PortName 'COM1:'");
        Ps("Get-CimInstance Win32_Printer | Where-Object Name -eq 'PSF-307' | Invoke-CimMethod -MethodName SetDefaultPrinter");
        Connect("PSF-307|Lan");

        using var ui = Ui.Start(() => new MainForm());
        ui.WaitFor(Manager);
        var texts = ui.Texts();
        Assert.Contains("3 printers connected. View port/IP, print queue, repair, or uninstall each printer.", texts);
        Assert.Contains("✓  PSF-307   • Default", texts);
        Assert.Contains("LAN  •  IP: " + Ip + "  •  Ready", texts);
        Assert.Contains("✓  PSF-307 - KOT", texts);
        Assert.Contains("LAN / Wi-Fi  •  IP: " + Ip + "  •  Ready", texts);
        Assert.Contains("✓  KP-307 Bar", texts);
        Assert.Contains("Bluetooth  •  Port: COM3:  •  Ready", texts);
        Assert.DoesNotContain(texts, t => t.Contains("POS80 Printer"));
    }

    [Fact]
    public void PrintTestSendsAReceiptToThePrinter()
    {
        using var ui = ManagerOf(("PSF-307", Ip));
        int before = PrinterLog().Length;
        ui.Answer("Test receipt sent to the printer", "OK");
        ui.Click("Print Test");
        Until(() => PrinterLog().Length > before, "the test receipt at the printer");
        Until(() => ui.Messages.Any(m => m.Contains("Test receipt sent to the printer successfully.")), "the message");
    }

    [Fact]
    public void PrintQueueListsThePausedQueuesJobsAndCancelsTheSelectedOne()
    {
        World(("PSF-307", Ip));
        // A paused queue keeps its jobs (the world's spooler is cupsd).
        Ui.Run("cupsdisable", "PSF-307");
        RawPrinterHelper.Send("PSF-307", Encoding.ASCII.GetBytes("one\n"), "Receipt A");
        RawPrinterHelper.Send("PSF-307", Encoding.ASCII.GetBytes("two\n"), "Receipt B");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Print Queue");
        ui.WaitFor("Cancel Selected");
        Assert.Equal(new[] { "Receipt A", "Receipt B" }, Jobs(ui));

        ui.OnUi(() => List().Items[0].Selected = true);
        ui.Click("Cancel Selected");
        Until(() => Jobs(ui).SequenceEqual(new[] { "Receipt B" }), "Receipt A to leave the list");
        Assert.DoesNotContain("Receipt A", Ps("Get-PrintJob -PrinterName 'PSF-307' | ForEach-Object DocumentName"));
        Assert.Contains("Receipt B", Ps("Get-PrintJob -PrinterName 'PSF-307' | ForEach-Object DocumentName"));

        // A job that left the queue meanwhile: Windows' error is shown and the list is read again.
        Ps("Get-PrintJob -PrinterName 'PSF-307' | Remove-PrintJob");
        ui.OnUi(() => List().Items[0].Selected = true);
        ui.Answer("The specified print job was not found", "OK");
        ui.Click("Cancel Selected");
        Until(() => Jobs(ui).Count == 0, "the list to be read again");
        Assert.Contains(ui.Messages, m => m.Contains("The specified print job was not found"));
    }

    [Fact]
    public void RepairPutsTheQueueBackOnItsPortAndPrintsAgain()
    {
        using var ui = ManagerOf(("PSF-307", Ip));
        // Meanwhile the queue was moved off its port and stopped.
        Ps("Set-Printer -Name 'PSF-307' -PortName 'COM1:'");
        Ui.Run("cupsdisable", "PSF-307");
        int before = PrinterLog().Length;
        ui.Click("Repair");
        ui.WaitFor("PSF-307 is ready!");
        Assert.Equal("IP_" + Ip, Ps("(Get-Printer -Name 'PSF-307').PortName").Trim());
        ui.WaitFor("✓ Test receipt printed successfully");
        Until(() => PrinterLog().Length > before, "the repaired queue's test receipt at the printer");
    }

    [Fact]
    public void UninstallRemovesTheQueueItsUnusedPortAndItsConnectionLine()
    {
        World(("PSF-307", Ip));
        Connect("PSF-307|Lan", "PSF-307 - Bar|Wifi");
        using var ui = Ui.Start(() => new MainForm());
        ui.WaitFor(Manager);
        ui.Answer("This will remove only PSF-307", "Yes");
        ui.Answer("Uninstall complete", "OK");
        ui.Click("Uninstall");
        ui.WaitFor("Welcome to KP307 Easy Setup");
        Assert.Contains("PSF-307 has been removed.", string.Join("\n", ui.Messages));
        Assert.Equal("", Ps("Get-Printer | ForEach-Object Name").Trim());
        Assert.DoesNotContain("IP_" + Ip, Ps("Get-PrinterPort | ForEach-Object Name"));
        Assert.Equal(new[] { "PSF-307 - Bar|Wifi" }, File.ReadAllLines(Connections));
    }

    [Fact]
    public void SetDefaultMakesThePrinterWindowsDefaultAndMovesTheBadge()
    {
        World(("PSF-307", Ip), ("PSF-307 - KOT", Ip));
        Ps("Get-CimInstance Win32_Printer | Where-Object Name -eq 'PSF-307' | Invoke-CimMethod -MethodName SetDefaultPrinter");
        using var ui = Ui.Start(() => new MainForm());
        ui.WaitFor("✓  PSF-307   • Default");
        ui.Click("Set Default");
        ui.WaitFor("✓  PSF-307 - KOT   • Default");
        Assert.Contains("✓  PSF-307", ui.Texts());
        Assert.Equal("PSF-307 - KOT", Ps("Get-CimInstance Win32_Printer -Filter 'Default=True' | ForEach-Object Name").Trim());
    }

    [Fact]
    public void ApplyAndTestSendsTheDensityLevelThenTheSampleReceipt()
    {
        using var ui = ManagerOf(("PSF-307", Ip));
        ui.OnUi(() => Find<ComboBox>(Application.OpenForms[0])!.SelectedItem = "Extra Dark");
        int before = PrinterLog().Length;
        ui.Answer("Print Darkness Test", "OK");
        ui.Click("Apply + Test");
        var density = Encoding.ASCII.GetString(new byte[] { 0x1D, 0x28, 0x45, 3, 0, 5, 5, 15 });
        Until(() => Encoding.ASCII.GetString(PrinterLog().Skip(before).ToArray()) is var got && got.IndexOf(density, StringComparison.Ordinal) is >= 0 and var at
            && got.IndexOf("Preset: Extra Dark", at, StringComparison.Ordinal) > at, "the density command, then the sample");
        Until(() => ui.Messages.Any(m => m.Contains("Extra Dark density level 15/15 applied and test receipt sent to PSF-307.")), "the message");
    }

    [Fact]
    public void AddAnotherPrinterTakesACustomPurposeButIgnoresABlankOne()
    {
        using var ui = ManagerOf(("PSF-307", Ip));
        ui.Click("+ Add Another Printer");
        ui.WaitFor("Add another KP307 printer");
        var box = ui.OnUi(() => Find<TextBox>(Application.OpenForms[0]))!;
        ui.OnUi(() => box.Text = "   ");
        ui.Click("Continue");
        ui.Stays("Add another KP307 printer", TimeSpan.FromSeconds(1));

        ui.OnUi(() => box.Text = "Kitchen 2");
        ui.Click("Continue");
        ui.WaitFor("How do you want to use your printer?");
        // Back goes to the manager only while a purpose is pending (else to the welcome page).
        ui.Click("← Back");
        ui.WaitFor(Manager);
    }

    /// <summary>The world as new with these network queues, made as the program makes them (TCP/IP port IP_a.b.c.d, POS80 driver).</summary>
    static void World(params (string Name, string Ip)[] queues)
    {
        Ui.Run(Path.Combine(Environment.GetEnvironmentVariable("KP307_ROOT")!, "stubs/world"), "reset");
        foreach (var (name, ip) in queues)
            Ps($"if (-not (Get-PrinterPort -Name 'IP_{ip}' -ErrorAction SilentlyContinue)) {{ Add-PrinterPort -Name 'IP_{ip}' -PrinterHostAddress '{ip}' -PortNumber 9100 }}\n" +
                $"Add-Printer -Name '{name}' -DriverName 'POS80 Printer Driver' -PortName 'IP_{ip}'");
    }

    static Ui ManagerOf(params (string Name, string Ip)[] queues)
    {
        World(queues);
        var ui = Ui.Start(() => new MainForm());
        try { ui.WaitFor(Manager); }
        catch { ui.Dispose(); throw; }
        return ui;
    }

    static void Connect(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Connections)!);
        File.WriteAllLines(Connections, lines);
    }

    static string Ps(string script) => Ui.Run("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));

    static byte[] PrinterLog() => File.Exists(Path.Combine(State, "printer/log.bin")) ? File.ReadAllBytes(Path.Combine(State, "printer/log.bin")) : new byte[0];

    static T? Find<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().Select(c => c as T ?? Find<T>(c)).FirstOrDefault(c => c is not null);

    static ListView List() => Find<ListView>(Application.OpenForms.Cast<Form>().First(f => f.Text == "PSF-307 - Print Queue"))!;

    static List<string> Jobs(Ui ui) => ui.OnUi(() => List().Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList());

    static void Until(Func<bool> done, string what, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(200))
            if (DateTime.UtcNow > end) throw new XunitException($"Waited {seconds}s for {what}.");
    }
}
