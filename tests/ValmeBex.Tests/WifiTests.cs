using System.Text;
using System.Text.RegularExpressions;
using Xunit.Sdk;

namespace ValmeBex.Tests;

/// <summary>
/// Job 10, the Wi-Fi branch of the connection choice's Next (the Internet check, then the PC's own
/// connection), and job 13, Wi-Fi setup with the PC on Wi-Fi: the printer's setup network joined,
/// the router's Wi-Fi sent to the printer, the PC back on its router, the printer installed.
/// </summary>
[Collection(UiCollection.Name)]
public class WifiTests
{
    const string Choice = "How do you want to use your printer?";
    const string Search = "Prepare your FENBEREL printer";
    static readonly string State = Environment.GetEnvironmentVariable("KP307_STATE")!;

    static void World(string arguments) =>
        Ui.Run(Path.Combine(Environment.GetEnvironmentVariable("KP307_ROOT")!, "stubs/world"), arguments);

    static string ConnectedSsid() =>
        Regex.Match(Ui.Run("netsh", "wlan show interfaces"), @"^\s*SSID\s*:\s*(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();

    static void WaitForMessage(Ui ui, string text, double seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !ui.Messages.Any(m => m.Contains(text)); Thread.Sleep(100))
            if (DateTime.UtcNow > end || ui.Errors.Count > 0)
                throw new XunitException($"No message \"{text}\" in {seconds}s.\nSeen: {string.Join("\n", ui.Messages)}\n{string.Join("\n", ui.Errors)}");
    }

    [Fact]
    public void WifiNextChecksTheInternetThenGoesByThePcsConnection()
    {
        World("reset");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.WaitFor(Choice);

        // No Internet: the program's message, and the page stays.
        World("internet off");
        ui.Answer("not connected to the Internet", "OK");
        ui.Click("Next  →");
        WaitForMessage(ui, "not connected to the Internet");
        ui.Stays(Choice, TimeSpan.FromSeconds(1));
        World("internet on");

        // The PC on Wi-Fi: the printer search.
        ui.Click("Next  →");
        ui.WaitFor(Search);
        ui.Click("← Back");

        // The PC on a cable: the USB-to-Wi-Fi form.
        World("pc cable");
        ui.Click("Next  →");
        ui.WaitFor("Set Up Wi-Fi & Install");
        ui.WaitFor("Wi-Fi Password");
    }

    [Fact]
    public void WifiSetupJoinsThePrintersNetworkSendsItTheRoutersWifiAndInstallsIt()
    {
        World("reset");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("Next  →");
        // The printer answers on the router's network and has no queue here: it is offered first.
        ui.Answer("already connected to your router", "No");
        ui.Click("Find My Printer");
        WaitForMessage(ui, "already connected to your router");

        // Its setup network found and joined; the router page offers the PC's router and its saved password.
        ui.WaitFor("Printer network: KP307_A1B2C3", 60);
        Assert.Equal("KP307_A1B2C3", ConnectedSsid());
        ui.WaitFor("HomeNet-5G");
        ui.WaitFor("router-pass-123");
        ui.Click("Connect Printer");

        ui.WaitFor("PSF-307 is ready!", 120);
        var log = File.ReadAllBytes(Path.Combine(State, "printer", "log.bin"));
        Assert.Contains("HomeNet-5G\0router-pass-123\0", Encoding.UTF8.GetString(log));
        Assert.Equal("HomeNet-5G", ConnectedSsid());
        Assert.Equal("IP_192.168.77.20", Ui.Run("powershell.exe", "-NoProfile -Command \"(Get-Printer -Name PSF-307).PortName\"").Trim());
    }

    [Fact]
    public void TheChooserOfSetupNetworksMarksReadyAndPendingAndTakesOnlyAPendingOne()
    {
        World("reset");
        using var ui = Ui.Start(() => new MainForm());
        ui.Click("Start Setup  →");
        ui.Click("Next  →");
        ui.WaitFor(Search);
        // Now the printer at .20 gets a queue here (before the start, the startup check would open the
        // Printer Manager), and a second printer's setup network comes in range.
        Ui.Run("powershell.exe", "-NoProfile -Command \"Add-PrinterPort -Name IP_192.168.77.20 -PrinterHostAddress 192.168.77.20; Add-Printer -Name PSF-307 -DriverName 'POS80 Printer Driver' -PortName IP_192.168.77.20\"");
        File.AppendAllText(Path.Combine(State, "wifi", "networks.tsv"), "KP307_D4E5F6\tWPA2-Personal\t88888888\n");
        ui.Click("Find My Printer");
        ui.WaitFor("Select a printer marked PENDING", 60);

        ComboBox Combo() => Application.OpenForms.Cast<Form>().Single(f => f.Text == "Select FENBEREL Printer").Controls.OfType<ComboBox>().Single();
        var items = ui.OnUi(() => Combo().Items.Cast<object>().Select(i => i.ToString()!).ToList());
        var ready = items.FindIndex(i => i.StartsWith("KP307_A1B2C3") && i.Contains("READY"));
        var pending = items.FindIndex(i => i.StartsWith("KP307_D4E5F6") && i.Contains("PENDING"));
        Assert.True(ready >= 0 && pending >= 0, string.Join("\n", items));

        ui.Answer("already set up on this computer", "OK");
        ui.OnUi(() => Combo().SelectedIndex = ready);
        ui.Click("Connect");
        WaitForMessage(ui, "already set up on this computer");
        ui.WaitFor("Select a printer marked PENDING");

        ui.OnUi(() => Combo().SelectedIndex = pending);
        ui.Click("Connect");
        ui.WaitFor("Printer network: KP307_D4E5F6", 30);
        Assert.Equal("KP307_D4E5F6", ConnectedSsid());
    }
}
