// Stands in for the printer vendor's driver installer (POS80Setup.exe, embedded in the program):
// installs the POS80 driver when it is missing and creates the vendor's "POS80 Printer" queue on
// COM1:, through Windows' print cmdlets (the PowerShell stand-in), then exits.
using System.Diagnostics;

static class Program
{
    static int Main()
    {
        const string script =
            "if (-not (Get-PrinterDriver -Name 'POS80 Printer Driver' -ErrorAction SilentlyContinue)) { Add-PrinterDriver -Name 'POS80 Printer Driver' -ErrorAction Stop }; " +
            "if (-not (Get-PrinterPort -Name 'COM1:' -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name 'COM1:' -ErrorAction Stop }; " +
            "if (-not (Get-Printer -Name 'POS80 Printer' -ErrorAction SilentlyContinue)) { Add-Printer -Name 'POS80 Printer' -DriverName 'POS80 Printer Driver' -PortName 'COM1:' -ErrorAction Stop }";
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi);
        p.WaitForExit();
        return p.ExitCode;
    }
}
