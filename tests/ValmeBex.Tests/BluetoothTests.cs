namespace ValmeBex.Tests;

/// <summary>
/// Job 15, Bluetooth setup: Find My Printer finds the KP307, pairs it with PIN 0000, enables its
/// serial port service, runs the vendor's installer and puts the queue KP-307 on the COM port Windows
/// gave that printer; the success page prints the test receipt there. Then the branches it rests on:
/// no radio, the chooser that keeps a configured printer from being picked, a PIN other than 0000.
/// </summary>
[Collection(UiCollection.Name)]
public class BluetoothTests
{
    static readonly string World = Path.Combine(Environment.GetEnvironmentVariable("KP307_ROOT")!, "stubs/world");
    static readonly string State = Environment.GetEnvironmentVariable("KP307_STATE")!;

    static Ui OpenBluetoothPage()
    {
        var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("Bluetooth");
        ui.Click("Next  →");
        return ui;
    }

    static string Queues() => Ui.Run("powershell.exe", "-NoProfile -Command \"Get-Printer | ForEach-Object { $_.Name + '@' + $_.PortName }\"");

    [Fact]
    public void FindMyPrinterInstallsKp307OnThePrintersOwnComPort()
    {
        Ui.Run(World, "reset");
        using var ui = OpenBluetoothPage();
        ui.WaitFor("Ready to search for your printer.");
        ui.Click("Find My Printer");
        ui.WaitFor("KP-307 is ready!", 120);
        ui.WaitFor("✓ Test receipt printed successfully");

        // The port Windows made for the printer's serial port service, where the installer's wizard put its queue.
        var port = File.ReadAllText(Path.Combine(State, "bt/comports.tsv")).Split('\t')[0];
        Assert.Equal("COM3", port);
        Assert.Equal("KP-307@COM3:", Queues().Trim());
        var receipt = Path.Combine(State, "ports", port);
        for (var end = DateTime.UtcNow.AddSeconds(20); !(File.Exists(receipt) && new FileInfo(receipt).Length > 0); Thread.Sleep(200))
            Assert.True(DateTime.UtcNow < end, "No test receipt reached " + receipt);
    }

    [Fact]
    public void NoRadioIsSaidAConfiguredPrinterCannotBeChosenAndAnotherPinStaysUnpaired()
    {
        Ui.Run(World, "reset");
        Ui.Run(World, "bt radio off");
        // A printer set up before (paired, its serial port COM3, the queue KP-307 on it) and one whose PIN is not 0000.
        Ui.Run(World, "bt add KP307_OLD DC:0D:30:00:00:01 0000 COM3");
        Ui.Run(World, "bt add KP307_PIN DC:0D:30:00:00:02 1234");
        using var ui = OpenBluetoothPage();
        ui.WaitFor("Bluetooth is OFF or unavailable. Turn Bluetooth ON, then click Find My Printer.");
        // The startup check (3 s at most) is over before a queue is made below.
        ui.Stays("Bluetooth is OFF or unavailable.", TimeSpan.FromSeconds(4));
        ui.Click("Find My Printer");
        ui.WaitFor("Bluetooth is OFF. Please turn Bluetooth ON and click Find My Printer again.");

        Ui.Run("powershell.exe", "-NoProfile -Command \"Add-Printer -Name 'KP-307' -DriverName 'POS80 Printer Driver' -PortName 'COM3:'\"");
        Ui.Run(World, "bt radio on");
        ui.Click("Find My Printer");
        ui.WaitFor("Select the NEW KP307 printer");
        var rows = ui.OnUi(() => Chooser().Items.Cast<string>().ToList());
        Assert.Equal(new[] { "KP307_A1B2C4   Available", "KP307_OLD   ✓ Already configured (COM3)", "KP307_PIN   Available" }, rows);
        Assert.False(ui.OnUi(() => Pick(1)));
        Assert.True(ui.OnUi(() => Pick(2)));
        ui.Click("Use This Printer");

        // About 16 s of pairing tries, then Windows' own pairing is asked for.
        ui.WaitFor("Automatic pairing needs Windows confirmation. Select KP307_PIN in the Bluetooth window", 60);
        Assert.DoesNotContain("DC0D30000002", File.ReadAllText(Path.Combine(State, "bt/comports.tsv")));
        Assert.Equal("KP-307@COM3:", Queues().Trim());
    }

    static ListBox Chooser() => Application.OpenForms.Cast<Form>().Single(f => f.Text == "Select Bluetooth Printer").Controls.OfType<ListBox>().Single();

    /// <summary>Selects a row of the chooser; whether "Use This Printer" can then be pressed.</summary>
    static bool Pick(int row)
    {
        var list = Chooser();
        list.SelectedIndex = row;
        return list.Parent.Controls.OfType<Button>().Single(b => b.Text == "Use This Printer").Enabled;
    }
}
