// Stands in for the printer vendor's driver installer (POS80Setup.exe, embedded in the program): its
// wizard, whose windows are what the user32 stand-in (stubs/user32/user32.c) reads, one file a window in
// $KP307_STATE/windows, and whose messages arrive in windows/messages. "POS80 Printer Driver Install"
// asks for the connection (USB, Cable network, Serial port), then on the USB page SEARCH USB lists the
// USB ports of the printers plugged in ($KP307_STATE/usb/<printer>-USBnnn), the Serial page the COM ports
// and the Cable network page takes the printer's IP address. Next installs through Windows' print cmdlets
// (the PowerShell stand-in): the POS80 driver when it is missing and, for USB and Serial, the
// "POS80 Printer" queue on the chosen port; then the window "OK" says "Add Printer Successful".
// OK or WM_CLOSE ends the installer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

sealed class Window
{
    public int Handle, Parent, Selected = -1;
    public string Class = "", Text = "";
    public bool Visible = true;
    public List<string> Items = new();
}

static class Program
{
    const uint WM_SETTEXT = 0x000C, WM_CLOSE = 0x0010, WM_SHOWWINDOW = 0x0018, BM_CLICK = 0x00F5, CB_SETCURSEL = 0x014E,
        IPM_CLEARADDRESS = 0x0464, IPM_SETADDRESS = 0x0465;
    const string Driver = "POS80 Printer Driver";
    static readonly string State = Environment.GetEnvironmentVariable("KP307_STATE") ?? ".";
    static readonly string Dir = Path.Combine(State, "windows"), Inbox = Path.Combine(Dir, "messages");
    static readonly int Pid = Process.GetCurrentProcess().Id;
    static readonly List<Window> Windows = new();
    static Window main = null!, page = null!;
    static string mode = "", pageName = "";
    static Action? after;
    static bool running = true;
    static int created;

    [DllImport("libc")]
    static extern int rename(string from, string to);

    static int Main()
    {
        Directory.CreateDirectory(Inbox);
        main = Add(null, "#32770", "POS80 Printer Driver Install");
        Page("connection", p =>
        {
            Add(p, "Button", "USB (use USB cable)");
            Add(p, "Button", "Cable network");
            Add(p, "Button", "Serial port");
        });
        try
        {
            while (running)
            {
                foreach (var file in Directory.GetFiles(Inbox).Where(f => !Path.GetFileName(f).Contains('.')).OrderBy(f => f, StringComparer.Ordinal))
                    Receive(file);
                Thread.Sleep(50);
            }
        }
        finally
        {
            foreach (var w in Windows) File.Delete(PathOf(w));
            foreach (var file in Directory.GetFiles(Inbox).Where(f => Addressee(f) / 256 == Pid)) File.Delete(file);
        }
        return 0;
    }

    /// <summary>Handles a message to one of this wizard's windows, answers it when it was sent, then does what it started.</summary>
    static void Receive(string file)
    {
        long to = Addressee(file);
        if (to / 256 != Pid) return; // another installer's
        var lines = File.ReadAllLines(file);
        var head = lines[0].Split(' ');
        File.Delete(file);
        var target = Windows.FirstOrDefault(w => w.Handle == to);
        long answer = target is null ? 0 : Handle(target, uint.Parse(head[1]), long.Parse(head[2]), long.Parse(head[3]), lines.Length > 1 ? lines[1] : "");
        // A sent message waits for its answer; a posted one has no reader.
        if (head[4] == "1")
        {
            File.WriteAllText(file + ".tmp", answer.ToString());
            rename(file + ".tmp", file + ".done");
        }
        if (after is { } action) { after = null; action(); }
    }

    /// <summary>The window a message file is for (its first word), 0 when it can't be read.</summary>
    static long Addressee(string file)
    {
        try { return long.Parse(File.ReadAllText(file).Split(' ')[0]); } catch (Exception e) when (e is IOException or FormatException) { return 0; }
    }

    static long Handle(Window w, uint msg, long wParam, long lParam, string text)
    {
        switch (msg)
        {
            case WM_CLOSE: running = false; return 0;
            case WM_SHOWWINDOW: w.Visible = wParam != 0; break;
            case WM_SETTEXT: w.Text = text; break;
            case CB_SETCURSEL:
                w.Selected = wParam >= 0 && wParam < w.Items.Count ? (int)wParam : -1;
                Save(w);
                return w.Selected;
            case IPM_CLEARADDRESS: w.Text = "0.0.0.0"; break;
            case IPM_SETADDRESS: w.Text = $"{lParam >> 24 & 255}.{lParam >> 16 & 255}.{lParam >> 8 & 255}.{lParam & 255}"; break;
            case BM_CLICK: Click(w); return 0;
            default: return 0;
        }
        Save(w);
        return 1;
    }

    static void Click(Window button)
    {
        var combo = Windows.FirstOrDefault(w => w.Parent == page.Handle && w.Class == "ComboBox");
        switch (pageName, button.Text)
        {
            case (_, "OK"): running = false; break;
            case ("connection", "Next"):
                if (mode == "USB") Page("usb", p =>
                {
                    Add(p, "Static", "Please choose a USB port");
                    Add(p, "Button", "SEARCH USB");
                    Add(p, "ComboBox", "");
                });
                else if (mode == "Serial") after = () => Page("serial", p =>
                {
                    Add(p, "Static", "Please choose a COM port");
                    Add(p, "ComboBox", "", ComPorts());
                });
                else if (mode == "Network") Page("network", p =>
                {
                    Add(p, "Static", "Printer IP address");
                    Add(p, "SysIPAddress32", "0.0.0.0");
                });
                break;
            case ("connection", _):
                mode = button.Text.StartsWith("USB") ? "USB" : button.Text.StartsWith("Serial") ? "Serial" : "Network";
                break;
            case ("usb", "SEARCH USB"):
                combo!.Items = Directory.GetFiles(Path.Combine(State, "usb"))
                    .Select(f => Regex.Match(Path.GetFileName(f), @"-(USB\d+)$").Groups[1].Value).Where(p => p != "").OrderBy(p => p).ToList();
                combo.Selected = combo.Items.Count > 0 ? 0 : -1;
                Save(combo);
                break;
            case ("usb" or "serial", "Next") when combo!.Selected >= 0:
                var port = combo.Items[combo.Selected] + (pageName == "serial" ? ":" : "");
                pageName = "installing";
                after = () => Install(port);
                break;
            case ("network", "Next") when Windows.Any(w => w.Class == "SysIPAddress32" && w.Text != "0.0.0.0"):
                pageName = "installing";
                after = () => Install(null);
                break;
        }
    }

    /// <summary>The driver when missing and, with a port, the vendor's queue on it; then the OK window.</summary>
    static void Install(string? port)
    {
        var script = $"$ErrorActionPreference='Stop'; if (-not (Get-PrinterDriver -Name '{Driver}' -ErrorAction SilentlyContinue)) {{ Add-PrinterDriver -Name '{Driver}' }}";
        if (port is not null)
            script += $"; if ('{port}' -like 'COM*' -and -not (Get-PrinterPort -Name '{port}' -ErrorAction SilentlyContinue)) {{ Add-PrinterPort -Name '{port}' }}" +
                $"; Add-Printer -Name 'POS80 Printer' -DriverName '{Driver}' -PortName '{port}'";
        var output = PowerShell(script, out int exitCode);
        if (exitCode != 0)
        {
            Console.Error.WriteLine("POS80Setup: installation failed: " + output);
            return;
        }
        var ok = Add(null, "#32770", "OK");
        Add(ok, "Static", "Add Printer Successful");
        Add(ok, "Button", "OK");
    }

    /// <summary>The spooler's COM ports and the serial ports Windows lists (Bluetooth's among them), by number.</summary>
    static IEnumerable<string> ComPorts() =>
        PowerShell("Get-PrinterPort | Where-Object Name -match '^COM[0-9]+:$' | ForEach-Object { $_.Name.TrimEnd(':') }; " +
                   "Get-CimInstance Win32_SerialPort | ForEach-Object { $_.DeviceID }", out _)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim())
            .Where(p => Regex.IsMatch(p, @"^COM\d+$")).Distinct().OrderBy(p => int.Parse(p.Substring(3)));

    static string PowerShell(string script, out int exitCode)
    {
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        exitCode = p.ExitCode;
        return exitCode == 0 ? output : error.Result + output;
    }

    /// <summary>Shows a page of the main window: its controls and Next, in place of the page before.</summary>
    static void Page(string name, Action<Window> fill)
    {
        foreach (var w in Windows.Where(w => page is not null && (w == page || w.Parent == page.Handle)).ToList())
        {
            Windows.Remove(w);
            File.Delete(PathOf(w));
        }
        pageName = name;
        page = Add(main, "#32770", "");
        fill(page);
        Add(page, "Button", "Next");
    }

    static Window Add(Window? parent, string cls, string text, IEnumerable<string>? items = null)
    {
        var w = new Window { Handle = Pid * 256 + ++created, Parent = parent?.Handle ?? 0, Class = cls, Text = text, Items = items?.ToList() ?? new() };
        Windows.Add(w);
        Save(w);
        return w;
    }

    static string PathOf(Window w) => Path.Combine(Dir, w.Handle.ToString());

    static void Save(Window w)
    {
        int row = Windows.IndexOf(w);
        var lines = new List<string> { "pid " + Pid, "parent " + w.Parent, "class " + w.Class, "text " + w.Text, "visible " + (w.Visible ? 1 : 0),
            w.Parent == 0 ? "rect 340 200 940 650" : $"rect 360 {230 + 30 * row} 920 {255 + 30 * row}", "sel " + w.Selected };
        lines.AddRange(w.Items.Select(i => "item " + i));
        File.WriteAllLines(PathOf(w) + ".tmp", lines);
        rename(PathOf(w) + ".tmp", PathOf(w));
    }
}
