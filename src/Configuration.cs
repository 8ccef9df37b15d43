using System.IO;
using System.Text.Json;

namespace ValmeBex.Configuration;

/// <summary>
/// The FENBEREL tool's saved printers, read from its JSON settings file beside connections.txt.
/// </summary>
internal sealed class ToolSettings
{
    public List<SavedPrinter> Printers { get; set; } = new();

    internal static string SettingsPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DALDEVEX", "PSF307", "settings.json");

    /// <summary>
    /// A missing file gives no printers; a file that cannot be read or parsed gives none too.
    /// </summary>
    internal static ToolSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new();
            return JsonSerializer.Deserialize<ToolSettings>(File.ReadAllText(SettingsPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch
        {
            return new();
        }
    }
}

internal sealed class SavedPrinter
{
    public string Ip { get; set; } = "";
    public string Comment { get; set; } = "";
}
