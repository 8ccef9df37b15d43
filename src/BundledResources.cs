using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ValmeBex;

internal static class BundledResources
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "DALDEVEX", "PSF307");

    internal static Stream? Open(string suffix)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Matches the first resource whose manifest name ends with the suffix, ignoring case; if
        // several share that ending, enumeration order decides which one wins.
        var name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        return name != null ? asm.GetManifestResourceStream(name) : null;
    }

    internal static string Extract(string suffix, string fileName)
    {
        Directory.CreateDirectory(Root);
        var dest = Path.Combine(Root, fileName);
        // Throws before the destination file is opened, so a missing resource leaves no empty file
        // behind.
        using var src = Open(suffix) ?? throw new FileNotFoundException($"Bundled resource '{suffix}' was not found inside the application.");
        // FileMode.Create overwrites any earlier copy in the shared folder.
        using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read);
        src.CopyTo(dst);
        return dest;
    }

    internal static string ExtractUnique(string suffix, string fileName)
    {
        var dir = Path.Combine(Root, "runs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, fileName);
        using var src = Open(suffix) ?? throw new FileNotFoundException($"Bundled resource '{suffix}' was not found inside the application.");
        // CreateNew throws if the file already exists; the fresh GUID folder makes that only
        // possible on a reused name.
        using var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        src.CopyTo(dst);
        return dest;
    }
}
