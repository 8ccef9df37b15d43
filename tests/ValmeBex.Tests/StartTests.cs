namespace ValmeBex.Tests;

/// <summary>
/// Job 1, Start: with no printer installed the program opens on its welcome page and stays there
/// once the startup check is done; Start Setup leads to the connection choice, whose Back returns
/// to the welcome page.
/// </summary>
[Collection(UiCollection.Name)]
public class StartTests
{
    const string Welcome = "Welcome to KP307 Easy Setup";

    [Fact]
    public void OpensOnTheWelcomePageWhoseStartSetupLeadsToTheConnectionChoice()
    {
        Ui.Run("powershell.exe", "-NoProfile -Command \"Get-Printer | ForEach-Object { Remove-Printer -Name $_.Name }\"");
        using var ui = Ui.Start(() => new MainForm());
        ui.WaitFor(Welcome);
        // The startup check gives up on PowerShell after 3 seconds.
        ui.Stays(Welcome, TimeSpan.FromSeconds(4));

        ui.Click("Start Setup  →");
        ui.WaitFor("How do you want to use your printer?");
        ui.Click("← Back");
        ui.WaitFor(Welcome);
    }
}
