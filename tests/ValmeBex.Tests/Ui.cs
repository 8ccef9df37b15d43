using System.Diagnostics;
using System.Reflection;
using Xunit.Sdk;

namespace ValmeBex.Tests;

/// <summary>
/// The UI tests share this collection, so only one window and one message loop run at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UiCollection
{
    public const string Name = "UI";
}

/// <summary>
/// Runs a form as Program.Main does (visual styles, Application.Run) on its own STA thread and
/// drives it as a user would: it waits for texts, clicks what shows a text, and answers dialogs
/// (MessageBox and the program's own ShowDialog forms) by the rules a test gave with Answer.
/// Every dialog that shows is recorded in Messages. All waits are bounded.
/// </summary>
internal sealed class Ui : IDisposable
{
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    readonly List<(string Text, string Button)> answers = new();
    readonly List<string> messages = new();
    readonly List<string> errors = new();
    readonly HashSet<Form> seen = new();
    readonly Thread thread;
    Form? main;

    Ui(Func<Form> create)
    {
        var shown = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            ThreadExceptionEventHandler onError = (_, e) => Record(errors, e.Exception.ToString());
            var watch = new System.Windows.Forms.Timer { Interval = 100 };
            watch.Tick += (_, _) => AnswerDialogs();
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += onError;
                UseThisThreadForAwaits();
                ForgetPrinters();
                main = create();
                main.Shown += (_, _) => { watch.Start(); shown.Set(); };
                Application.Run(main);
            }
            catch (Exception e) { Record(errors, e.ToString()); }
            finally
            {
                watch.Dispose();
                Application.ThreadException -= onError;
                shown.Set();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        if (!shown.Wait(Patience) || !thread.IsAlive)
            throw new XunitException("The form did not show.\n" + string.Join("\n", Errors));
    }

    public static Ui Start(Func<Form> create) => new(create);

    /// <summary>The text of every dialog shown so far: its title, message and labels.</summary>
    public List<string> Messages { get { lock (messages) return messages.ToList(); } }

    public List<string> Errors { get { lock (errors) return errors.ToList(); } }

    /// <summary>When a dialog whose text contains <paramref name="text"/> shows, press <paramref name="button"/> (once).</summary>
    public void Answer(string text, string button)
    {
        lock (answers) answers.Add((text, button));
    }

    /// <summary>Waits until a visible control of any open window shows the text (exact match first, else a part).</summary>
    public void WaitFor(string text, double seconds = 30) => Until(() => Find(text) is not null, $"\"{text}\" to show", seconds);

    /// <summary>Fails if the text leaves the screen within the time, e.g. while a check runs in the background.</summary>
    public void Stays(string text, TimeSpan time)
    {
        for (var end = DateTime.UtcNow + time; DateTime.UtcNow < end; Thread.Sleep(100))
            if (Find(text) is null || Errors.Count > 0) Fail($"\"{text}\" did not stay {time.TotalSeconds}s.");
    }

    /// <summary>Waits until a visible, enabled control shows the text, then clicks it on the UI thread and returns at once.</summary>
    public void Click(string text)
    {
        Control? target = null;
        Until(() => (target = Find(text)) is { Enabled: true }, $"\"{text}\" to click");
        main!.BeginInvoke(new Action(() => Press(target!)));
    }

    /// <summary>The visible texts of every open window, newest first (dialogs before the main window).</summary>
    public List<string> Texts() => OnUi(() => Windows().SelectMany(f => Shown(f)).Select(c => c.Text).ToList());

    /// <summary>Runs on the UI thread and returns the result; a UI thread busy for long fails the test.</summary>
    public T OnUi<T>(Func<T> get)
    {
        var call = main!.BeginInvoke(get);
        if (!call.AsyncWaitHandle.WaitOne(Patience))
            throw new XunitException($"The UI thread did not answer for {Patience.TotalSeconds}s: busy or deadlocked.");
        return (T)main.EndInvoke(call)!;
    }

    /// <summary>Runs a command in the test's world (its PATH and env) to arrange a test; fails unless it exits 0.</summary>
    public static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        if (!process.WaitForExit(60_000) || process.ExitCode != 0)
            throw new XunitException($"{file} {arguments} failed:\n{error}");
        return output.Result;
    }

    public void Dispose()
    {
        var end = DateTime.UtcNow + Patience;
        while (thread.IsAlive && DateTime.UtcNow < end)
        {
            // One window a round: open dialogs are cancelled first, so their modal loops unwind
            // before the main window closes.
            try { main?.BeginInvoke(new Action(CloseTopmost)); }
            catch (Exception) { }
            thread.Join(300);
        }
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts every await's continuation through one static
    /// control, made on the first UI thread of the process. Each test has a new UI thread, so that
    /// control is made anew on it; else continuations would go to an ended thread and never run.
    /// </summary>
    static void UseThisThreadForAwaits()
    {
        _ = WindowsFormsSynchronizationContext.AutoInstall;
        var marshal = new Control();
        marshal.CreateControl();
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, marshal);
    }

    /// <summary>
    /// Mono's System.Drawing keeps the printer list it first loads for the whole process and reloads it only
    /// while empty, so a queue made after an earlier test's print would be "not valid". Each test is a new
    /// start of the program: the list is emptied and loaded afresh when the program next asks for it.
    /// </summary>
    static void ForgetPrinters() =>
        (typeof(System.Drawing.Printing.PrinterSettings).Assembly.GetType("System.Drawing.Printing.PrintingServicesUnix")
            ?.GetField("installed_printers", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as System.Collections.Hashtable)?.Clear();

    void CloseTopmost()
    {
        var dialog = Windows().FirstOrDefault(f => f != main);
        if (dialog is null) main!.Close();
        else if (dialog.Modal) dialog.DialogResult = DialogResult.Cancel;
        else dialog.Close();
    }

    Control? Find(string text) => OnUi(() => Windows().SelectMany(f => Shown(f))
        .Where(c => c.Text.Contains(text)).OrderBy(c => c.Text.Trim() != text).FirstOrDefault());

    void Until(Func<bool> done, string what, double seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
            if (DateTime.UtcNow > end || !thread.IsAlive || Errors.Count > 0) Fail($"Waited {seconds}s for {what}.");
    }

    void Fail(string why) => throw new XunitException($"{why}\n" +
        $"On screen:\n  {string.Join("\n  ", thread.IsAlive ? OnUi(() => Windows().Select(Describe).ToList()) : new())}\n" +
        $"Dialogs seen:\n  {string.Join("\n  ", Messages)}\nErrors:\n  {string.Join("\n  ", Errors)}");

    /// <summary>Timer tick on the UI thread; it also ticks inside the modal loop of a dialog.</summary>
    void AnswerDialogs()
    {
        foreach (var dialog in Windows().Where(f => f != main).ToList())
        {
            var text = Describe(dialog);
            if (seen.Add(dialog)) Record(messages, text);
            (string Text, string Button) rule;
            lock (answers)
            {
                rule = answers.FirstOrDefault(a => text.Contains(a.Text));
                if (rule.Text is null) continue;
                answers.Remove(rule);
            }
            var button = Shown(dialog).FirstOrDefault(c => c is IButtonControl && c.Text.Replace("&", "") == rule.Button);
            if (button is null) Record(errors, $"No \"{rule.Button}\" button on the dialog {text}");
            else dialog.BeginInvoke(new Action(() => Press(button)));
        }
    }

    /// <summary>Mono keeps an exception thrown in a BeginInvoke callback to itself, so Press records it.</summary>
    void Press(Control control)
    {
        try
        {
            if (control is IButtonControl button) button.PerformClick();
            else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });
        }
        catch (Exception e) { Record(errors, $"Clicking \"{control.Text}\": {e}"); }
    }

    static IEnumerable<Form> Windows() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).Reverse();

    static IEnumerable<Control> Shown(Control parent) => parent.Controls.Cast<Control>().Where(c => c.Visible)
        .SelectMany(c => new[] { c }.Concat(Shown(c))).Where(c => !string.IsNullOrWhiteSpace(c.Text));

    /// <summary>A window's title, message (Mono's MessageBoxForm draws it from a private field) and texts.</summary>
    static string Describe(Form form) => string.Join(" | ", new[] { form.Text,
            form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? "" }
        .Concat(Shown(form).Select(c => c.Text)).Where(t => t != ""));

    static void Record(List<string> list, string text)
    {
        lock (list) list.Add(text);
    }
}
